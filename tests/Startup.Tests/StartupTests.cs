/*
 * Tests the startup plug-in and the licence clock guard. Loaded outside Rhino, the plug-in must
 * report AtStartup, still return Success, print its refusal line to the console, and then shut
 * down without printing anything more. The clock test signs a token with a fresh key and passes
 * ValidateInstalledLicense a series of clock readings, expecting readings that move forward to
 * pass and an earlier one to be refused.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Elrivia.GhTutor.Licensing;
using Elrivia.GhTutor.Startup;
using Rhino.PlugIns;
using Xunit;

public class StartupTests
{
    [Fact]
    public void OnLoadOutsideRhinoRefusesAndLogsThenShutdownIsQuiet()
    {
        using (new TestHome())
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is captured here and restored in finally, so a failed assertion does
            // not leave later tests writing into this buffer.
            Console.SetOut(output);
            try
            {
                var plugIn = new ElriviaGhTutorStartupPlugIn();
                string error = null;
                Assert.Equal(PlugInLoadTime.AtStartup, plugIn.LoadTime);
                Assert.Equal(LoadReturnCode.Success, plugIn.Load(ref error));
                Assert.Contains("课程助手：启动引导未启用：启动显示只支持 Rhino 进程。", output.ToString());
                // The captured length is saved so that any text written by Shutdown would show up
                // as growth.
                int logged = output.ToString().Length;
                plugIn.Shutdown();
                Assert.Equal(logged, output.ToString().Length);
            }
            finally { Console.SetOut(console); }
        }
    }

    [Fact]
    public void ClockGuardPassesForwardTimeAndRefusesRollback()
    {
        using (new TestHome())
        using (RSA key = RSA.Create())
        {
            key.KeySize = 2048;
            // All three readings are offsets of this one instant, and each falls inside the window
            // from 10 days before to 30 days after it.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            var payload = new LicensePayload
            {
                LicenseId = "clock",
                Customer = "test",
                Machine = ActivationService.GetMachineRequestCode(),
                IssuedUtc = now.AddDays(-10).ToString("O"),
                ExpiresUtc = now.AddDays(30).ToString("O")
            };
            string token = ActivationService.CreateSignedToken(payload, key.ExportParameters(true));
            Assert.Equal(LicenseFailureReason.None, LicenseClockGuard.ValidateInstalledLicense(token, payload, now, true, true).FailureReason);
            Assert.Equal(LicenseFailureReason.None, LicenseClockGuard.ValidateInstalledLicense(token, payload, now.AddDays(1), false, true).FailureReason);
            // Now + 1 hour is later than the first reading but earlier than the now + 1 day
            // reading before it, so the test expects the guard to compare against the latest time
            // it has seen.
            Assert.Equal(LicenseFailureReason.ClockRollback, LicenseClockGuard.ValidateInstalledLicense(token, payload, now.AddHours(1), false, true).FailureReason);
        }
    }
}
