/*
 * Tests the installer window and the activation service, each inside a TestHome so no licence file
 * or registry value from another test leaks in. The window must show this machine's request code
 * in a read-only box, and three token checks must fail for different reasons: a malformed token, a
 * token signed by an unrelated RSA key, and no installed licence at all. All walks the form's
 * control tree so the request box is found however deeply it is nested.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Elrivia.GhTutor.Installer;
using Elrivia.GhTutor.Licensing;
using Xunit;

public class InstallerWindowTests
{
    /// <summary>
    /// Anchored, so "AZH8" plus exactly six "-XXXX" groups of uppercase letters or digits, 4 + 6×5
    /// = 34 characters, with nothing before or after.
    /// </summary>
    private static readonly Regex RequestCode = new Regex("^AZH8(-[0-9A-Z]{4}){6}$");

    [Fact]
    public void WindowOpensWithThisMachinesRequestCode()
    {
        using (new TestHome())
        using (var form = new InstallerForm(false))
        {
            form.Show();
            Application.DoEvents();
            // Single throws on zero or several matches, so exactly one read-only box may start
            // with "AZH8-".
            TextBox request = All(form).OfType<TextBox>().Single(box => box.ReadOnly && box.Text.StartsWith("AZH8-"));
            Assert.Matches(RequestCode, request.Text);
            // A second call must give the same text, so the code has to be stable for this
            // machine.
            Assert.Equal(ActivationService.GetMachineRequestCode(), request.Text);
            form.Close();
        }
    }

    [Fact]
    public void MalformedTokenIsRefusedWithItsMessage()
    {
        using (new TestHome())
        {
            LicenseCheckResult check = ActivationService.InspectToken("AZH1.not-a-token");
            Assert.False(check.IsValid);
            Assert.Equal(LicenseFailureReason.Malformed, check.FailureReason);
            Assert.False(string.IsNullOrWhiteSpace(check.Message));
        }
    }

    [Fact]
    public void TokenSignedByAnotherKeyIsRefusedAtInstall()
    {
        using (new TestHome())
        using (RSA otherKey = RSA.Create())
        {
            otherKey.KeySize = 2048;
            // The payload is well formed and bound to this machine, so the test expects the only
            // failure to come from the foreign signature.
            var payload = new LicensePayload { LicenseId = "test", Customer = "test", Machine = ActivationService.GetMachineRequestCode(), IssuedUtc = "2026-01-01T00:00:00Z" };
            string token = ActivationService.CreateSignedToken(payload, otherKey.ExportParameters(true));
            LicenseCheckResult check = ActivationService.VerifyToken(token);
            Assert.False(check.IsValid);
            Assert.Equal(LicenseFailureReason.SignatureInvalid, check.FailureReason);
        }
    }

    [Fact]
    public void NoLicenceFileAnswersMissing()
    {
        using (new TestHome())
        {
            Assert.Equal(LicenseFailureReason.Missing, ActivationService.LoadInstalledLicense().FailureReason);
        }
    }

    /// <summary>
    /// Depth-first and lazy: each child comes before its own descendants, and the parent itself is
    /// never yielded.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control inner in All(child)) yield return inner;
        }
    }
}
