/*
 * Lists the outcomes a license check can report and the failure kinds for obtaining trusted time;
 * None is first in each, so it is the default value.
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
