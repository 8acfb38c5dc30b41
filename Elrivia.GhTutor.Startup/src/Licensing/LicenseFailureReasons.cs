/*
 * Lists the reasons a license check can fail, with None for success, plus a smaller internal
 * classification of how a trusted-time lookup failed.
 */
namespace Elrivia.GhTutor.Licensing
{
    public enum LicenseFailureReason
    {
        None,
        Missing,
        Malformed,
        SignatureInvalid,
        WrongProduct,
        WrongMachine,
        InvalidIssuedTime,
        InvalidExpirationTime,
        NotYetValid,
        Expired,
        ClockRollback,
        ClockStateMissing,
        ClockStateCorrupt,
        ClockStateUnavailable,
        TrustedTimeUnavailable,
        TrustedTimeInconsistent
    }

    internal enum TrustedTimeFailureKind
    {
        None,
        Unavailable,
        Inconsistent
    }
}
