/*
 * Tests that drive the installer form's private install, uninstall and recovery steps against a
 * laid-out host folder and the package embedded in the installer assembly. Each test works inside
 * a TestHome, copies the host programs in with LayOutRhino8, and then either runs the form's
 * message loop through RunUntil or calls private members directly through Call and Field. Outcomes
 * are checked through the per-user package folder from PackageRoot, the per-user uninstall
 * registry key, and the form's labels, buttons and log text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;
using Microsoft.Win32;
using Xunit;

namespace Elrivia.GhTutor.Installer.Tests
{
    /// <summary>
    /// Install and uninstall through the installer's own steps, on the stand-in Rhino 8 that the build
    /// lays out in build/Rhino 8 (host stand-in and stand-in Yak.exe), with the package the build embeds.
    /// </summary>
    public class InstallFlowTests
    {
        /// <summary>
        /// Per-user uninstall entry. Tests create it to stand for an earlier install, and they
        /// assert that it exists or is gone after each flow.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElriviaGhTutorRhino8";

        /// <summary>
        /// Found once, from the compile-time path of this source, so LayOutRhino8 can copy the host
        /// programs from build/ whatever the working directory is.
        /// </summary>
        private static readonly string RepoRoot = FindRepoRoot();

        [Fact]
        public void DetectsStandInRhino8AndShowsBundledVersionsBeforeInstall()
        {
            using (var home = new TestHome())
            {
                string system = LayOutRhino8(home);
                using (var form = new InstallerForm())
                {
                    // A condition that is always true closes the form on the first timer tick
                    // after Shown. The labels read below therefore hold what the form's start-up
                    // detection wrote.
                    RunUntil(form, () => true);
                    string environment = Field<Label>(form, "_environment").Text;
                    Assert.StartsWith("已检测到 Rhino 8.", environment);
                    Assert.Contains(Path.Combine(system, "Rhino.exe"), environment);
                    Assert.Equal("将安装版本：0.2.23    |    检测到的已安装版本：未安装\r\n安装包词库：" + BundledCatalogVersion() + "    |    已安装词库：未检测到",
                        Field<Label>(form, "_versionInfo").Text);
                    Assert.True(Field<Button>(form, "_install").Enabled);
                }
            }
        }

        [Fact]
        public void InstallWithForeignSignedCodeStopsAtLicenceCheck()
        {
            using (var home = new TestHome())
            {
                LayOutRhino8(home);
                using (var form = new InstallerForm())
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    // The token is bound to this machine's request code but signed with a freshly
                    // generated 2048-bit key rather than the installer's. Only the signature check
                    // can reject it.
                    Field<RichTextBox>(form, "_token").Text = ActivationService.CreateSignedToken(
                        new LicensePayload { LicenseId = "T-1", Customer = "test", Machine = ActivationService.GetMachineRequestCode(), IssuedUtc = "2024-01-01T00:00:00Z" },
                        rsa.ExportParameters(true));
                    bool clicked = false;
                    RunUntil(form, () =>
                    {
                        // The first tick queues the click through BeginInvoke, so the click runs
                        // inside the message loop. Later ticks keep the loop going until _busy
                        // drops back to false.
                        if (!clicked) { clicked = true; form.BeginInvoke(new Action(Field<Button>(form, "_install").PerformClick)); return false; }
                        return !Field<bool>(form, "_busy");
                    });
                    Assert.Contains("授权验证失败：授权签名无效", Field<RichTextBox>(form, "_log").Text);
                }
                // A rejected licence must leave nothing behind: no package folder and no uninstall
                // entry.
                Assert.False(Directory.Exists(PackageRoot()));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            }
        }

        [Fact]
        public void InstallBehindLicenceCheckInstallsVerifiesAndRegisters()
        {
            using (var home = new TestHome())
            {
                LayOutRhino8(home);
                using (var form = new InstallerForm())
                {
                    // Calls the install steps directly and skips the licence check.
                    // DetectEnvironment comes first, presumably so that InstallPackage has the
                    // detected environment to install into.
                    Call(form, "DetectEnvironment");
                    string result;
                    // The transaction lock stays held for the whole of InstallPackage and is
                    // released when the using block ends.
                    using (var operationLock = (FileStream)Call(null, "AcquireTransactionFileLock"))
                    {
                        result = (string)Call(form, "InstallPackage", false, operationLock, Call(null, "CreateLegacyRhiCleanupPlan"));
                    }
                    // Because this is already an object[], it is passed to Invoke as the argument
                    // array itself. Invoke writes the out parameter back into slot 0, and that
                    // value becomes the assertion message if registration fails.
                    var registration = new object[] { null };
                    Assert.True((bool)Call(null, "TryRegisterPerUserUninstaller", registration), (string)registration[0]);
                    // Sets the installed state and refreshes the display by hand, so the stage
                    // label and the button text reflect the install just done.
                    typeof(InstallerForm).GetField("_installedState", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, Call(null, "DetectInstalledPackageState"));
                    Call(form, "UpdateVersionDisplay");

                    Assert.StartsWith("全新安装已完成；Yak 返回：", result);
                    Assert.Equal("第 5/5 步：已校验 14 个精确文件", Field<Label>(form, "_stage").Text);
                    Assert.Equal("验证并修复", Field<Button>(form, "_install").Text);
                }
                Assert.True(File.Exists(Path.Combine(PackageRoot(), "0.2.23", "net7.0", "Elrivia.GhTutor.gha")));
                using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(UninstallKey))
                {
                    Assert.Equal("0.2.23", entry.GetValue("DisplayVersion"));
                    Assert.EndsWith("ElriviaGhTutorRhino8Installer.exe\" /uninstall", (string)entry.GetValue("UninstallString"));
                }
            }
        }

        [Fact]
        public void FailingYakRollsThePackageFolderBack()
        {
            using (var home = new TestHome())
            {
                // A Yak that fails to install.
                string system = LayOutRhino8(home);
                // The replacement program prints an error and exits 1 when its first argument is
                // "install". Otherwise it prints that the package is not installed and also exits
                // 1.
                File.WriteAllText(Path.Combine(system, "Yak.exe"),
                    "#!/bin/sh\nif [ \"$1\" = install ]; then echo 'Error: disk full' >&2; else echo \"$2 is not installed.\"; fi\nexit 1\n");
                Process.Start("chmod", "+x \"" + Path.Combine(system, "Yak.exe") + "\"").WaitForExit();
                // An existing 0.2.22 install with a known manifest, so the rollback can be checked
                // byte for byte.
                string previous = Directory.CreateDirectory(Path.Combine(PackageRoot(), "0.2.22")).FullName;
                File.WriteAllText(Path.Combine(previous, "manifest.yml"), "name: elrivia-gh-tutor\nversion: 0.2.22\n");

                using (var form = new InstallerForm())
                {
                    Call(form, "DetectEnvironment");
                    using (var operationLock = (FileStream)Call(null, "AcquireTransactionFileLock"))
                    {
                        var error = Assert.Throws<InvalidOperationException>(() =>
                            Call(form, "InstallPackage", false, operationLock, Call(null, "CreateLegacyRhiCleanupPlan")));
                        Assert.Contains("Yak 安装失败（1）：", error.Message);
                        Assert.Contains("已自动恢复安装前的插件版本。", error.Message);
                    }
                }
                // After the failure, only the 0.2.22 folder remains, with its manifest unchanged,
                // and no interrupted transaction is left for the next start to recover.
                Assert.Equal(new[] { "0.2.22" }, Directory.GetDirectories(PackageRoot()).Select(Path.GetFileName));
                Assert.Equal("name: elrivia-gh-tutor\nversion: 0.2.22\n", File.ReadAllText(Path.Combine(previous, "manifest.yml")));
                Assert.False((bool)Call(null, "HasInterruptedPackageTransaction"));
            }
        }

        [Fact]
        public void UninstallCommandRemovesInstalledPackageAndEntry()
        {
            using (var home = new TestHome())
            {
                LayOutRhino8(home);
                // Puts the embedded package's files under 0.2.23 and adds an empty uninstall key,
                // which together look like a finished install.
                using (ZipArchive package = BundledPackage())
                {
                    package.ExtractToDirectory(Path.Combine(PackageRoot(), "0.2.23"));
                }
                Registry.CurrentUser.CreateSubKey(UninstallKey).Dispose();

                // The true argument starts the form in uninstall mode, which runs on its own once
                // shown. The loop waits until the form is no longer busy and the stage text begins
                // with the completion message.
                using (var form = new InstallerForm(true))
                {
                    RunUntil(form, () => !Field<bool>(form, "_busy") && Field<Label>(form, "_stage").Text.StartsWith("卸载完成"));
                    Assert.Contains("插件文件已通过 Yak 安全卸载并完成目录复核。", Field<RichTextBox>(form, "_log").Text);
                }
                Assert.False(Directory.Exists(PackageRoot()));
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            }
        }

        [Fact]
        public void UninstallCommandWithNothingInstalledCleansEntryAndCloses()
        {
            using (var home = new TestHome())
            {
                Registry.CurrentUser.CreateSubKey(UninstallKey).Dispose();
                using (var form = new InstallerForm(true))
                {
                    // A condition that never holds means that only the form closing itself ends
                    // the loop. RunUntil's deadline assertion then proves it closed within a
                    // minute.
                    RunUntil(form, () => false);
                    Assert.True(form.IsDisposed);
                    Assert.Contains("未检测到插件文件；已验证清理 Windows 当前用户卸载入口的 64/32 位视图。", Field<RichTextBox>(form, "_log").Text);
                }
                Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            }
        }

        [Fact]
        public void PreviewModeShowsPlaceholderRequestCode()
        {
            using (var home = new TestHome())
            {
                // Preview mode is switched on through the environment before the form is built.
                // The finally block clears it so that later tests in the same process see it
                // unset.
                Environment.SetEnvironmentVariable("ELRIVIA_GH_TUTOR_INSTALLER_PREVIEW", "1");
                try
                {
                    using (var form = new InstallerForm())
                    {
                        // Only top-level controls are searched for the placeholder request code.
                        Assert.Contains(form.Controls.OfType<TextBox>(), box => box.Text == "AZH8-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX");
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("ELRIVIA_GH_TUTOR_INSTALLER_PREVIEW", null);
                }
            }
        }

        [Theory]
        [InlineData("extra", "内置安装包包含未批准文件：net48/extra.dll")]
        [InlineData("missing", "内置安装包不完整，缺少：net7.0/0Harmony.dll")]
        [InlineData("name", "内置安装包名称不匹配：other-package。")]
        [InlineData("version", "安装器版本与 Yak 清单不一致：界面 0.2.23，安装包 0.2.22。")]
        [InlineData("catalog", "内置安装包的 net48 与 net7.0 词库版本不一致。")]
        public void PackageRulesRefuseWrongPackages(string fault, string message)
        {
            using (var home = new TestHome())
            {
                string path = Path.Combine(home.Root, "test.yak");
                using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
                {
                    // Builds a package that passes every rule except the one named by fault. Every
                    // file's content is simply its own name, except the manifest and the catalogs.
                    Add(archive, "manifest.yml", "name: " + (fault == "name" ? "other-package" : "elrivia-gh-tutor") +
                        "\nversion: " + (fault == "version" ? "0.2.22" : "0.2.23") + "\nplatform: win\n");
                    Add(archive, "README.txt", "readme");
                    foreach (string runtime in new[] { "net48", "net7.0" })
                    {
                        foreach (string file in new[] { "Elrivia.GhTutor.gha", "Elrivia.GhTutor.Startup.rhp", "Elrivia.GhTutor.Prompts.dll", "0Harmony.dll", "LICENSE-Harmony.txt" })
                        {
                            // Leaves out exactly net7.0/0Harmony.dll in the "missing" case. That
                            // is the first absent file the expected message names.
                            if (fault != "missing" || runtime + "/" + file != "net7.0/0Harmony.dll") Add(archive, runtime + "/" + file, file);
                        }
                        // The catalogs carry version "1", except that net7.0 carries "2" in the
                        // "catalog" case, so the two runtimes disagree.
                        Add(archive, runtime + "/translations.zh-CN.json", "{ \"version\": \"" + (fault == "catalog" && runtime == "net7.0" ? "2" : "1") + "\" }");
                    }
                    if (fault == "extra") Add(archive, "net48/extra.dll", "extra");
                }
                // ReadAndValidatePayload is static, so it is called with a null target. Call
                // unwraps the invocation exception, so Assert.Throws sees the validator's own
                // InvalidOperationException.
                var error = Assert.Throws<InvalidOperationException>(() => Call(null, "ReadAndValidatePayload", path));
                Assert.Equal(message, error.Message);
            }
        }

        [Fact]
        public void InterruptedTransactionIsRecoveredAtNextStart()
        {
            using (var home = new TestHome())
            {
                LayOutRhino8(home);
                string previous = Directory.CreateDirectory(Path.Combine(PackageRoot(), "0.2.22")).FullName;
                File.WriteAllText(Path.Combine(previous, "manifest.yml"), "name: elrivia-gh-tutor\nversion: 0.2.22\n");
                // An install that stopped after it had removed the old version and begun unpacking the new one.
                using (var operationLock = (FileStream)Call(null, "AcquireTransactionFileLock"))
                {
                    // Records a transaction while 0.2.22 is still present. The next lines then
                    // remove that version and leave a partial 0.2.23 holding only net48 and a
                    // manifest, as an install cut off partway would.
                    Call(null, "CreatePackageTransaction", PackageRoot(), true, operationLock, Call(null, "CreateEmptyLegacyRhiCleanupPlan"));
                }
                Directory.Delete(previous, true);
                string partial = Directory.CreateDirectory(Path.Combine(PackageRoot(), "0.2.23", "net48")).Parent.FullName;
                File.WriteAllText(Path.Combine(partial, "manifest.yml"), "name: elrivia-gh-tutor\nversion: 0.2.23\n");

                using (var form = new InstallerForm())
                {
                    // Recovery happens in DetectEnvironment. The assertions below show the partial
                    // 0.2.23 is gone, 0.2.22 is back, and the transaction is cleared.
                    Call(form, "DetectEnvironment");
                    Assert.Contains("已自动恢复上次中断前的插件状态。", Field<RichTextBox>(form, "_log").Text);
                    Assert.True(Field<Button>(form, "_install").Enabled);
                }
                Assert.Equal(new[] { "0.2.22" }, Directory.GetDirectories(PackageRoot()).Select(Path.GetFileName));
                Assert.False((bool)Call(null, "HasInterruptedPackageTransaction"));
            }
        }

        /// <summary>
        /// Lays the stand-in Rhino 8 of the build out as "Rhino 8" under the test's working directory, where the
        /// installer looks as under Program Files (the README's start does the same from build/).
        /// </summary>
        private static string LayOutRhino8(TestHome home)
        {
            // Creates "Rhino 8/System" under the test's root and returns its full path. File.Copy
            // throws if either program is already there, so each test lays it out only once.
            string system = Directory.CreateDirectory(Path.Combine(home.Root, "Rhino 8", "System")).FullName;
            foreach (string program in new[] { "Rhino.exe", "Yak.exe" })
            {
                File.Copy(Path.Combine(RepoRoot, "build", "Rhino 8", "System", program), Path.Combine(system, program));
            }
            return system;
        }

        private static string PackageRoot()
        {
            // The per-user package folder under roaming application data where the installer
            // writes, for example .../packages/8.0/elrivia-gh-tutor/0.2.23.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", "8.0", "elrivia-gh-tutor");
        }

        private static ZipArchive BundledPackage()
        {
            // Reads the package embedded as a manifest resource of the installer assembly.
            // Disposing the returned archive also closes the resource stream it was opened on.
            return new ZipArchive(typeof(InstallerForm).Assembly.GetManifestResourceStream("Elrivia.GhTutor.Installer.elrivia-gh-tutor-rh8.yak"));
        }

        private static string BundledCatalogVersion()
        {
            using (ZipArchive package = BundledPackage())
            using (var reader = new StreamReader(package.GetEntry("net48/translations.zh-CN.json").Open()))
            {
                // Captures the quoted value after "version". For example, { "version": "1" } gives
                // "1", which the first test expects in the version label.
                return Regex.Match(reader.ReadToEnd(), "\"version\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            }
        }

        /// <summary>
        /// Runs the form's message loop (so it is shown and its Shown work runs), answers every message box
        /// with Yes/OK, and, once the form's own Shown work is done, closes it when done() holds; a form
        /// that closes itself ends the loop too, and one still open after a minute is disposed.
        /// </summary>
        private static void RunUntil(Form form, Func<bool> done)
        {
            // The loop has one minute in all. The timer polls every 100 ms.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            bool shown = false;
            form.Shown += delegate { shown = true; };
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    // Any other open form, such as a confirmation box, is given Yes so that it
                    // closes and the installer goes on unattended.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                    {
                        box.DialogResult = DialogResult.Yes;
                    }
                    // On timeout the form is disposed, which ends Application.Run. The assertion
                    // after the loop then reports the timeout.
                    if (DateTime.UtcNow > deadline)
                    {
                        timer.Stop();
                        form.Dispose();
                    }
                    else if (shown && !form.IsDisposed && done())
                    {
                        timer.Stop();
                        form.Close();
                    }
                };
                timer.Start();
                // The installer's awaits resume through this thread's message loop, as in the program.
                SynchronizationContext previous = SynchronizationContext.Current;
                // The previous context is restored after the loop, so later code on this thread is
                // not left with a context whose loop has ended.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run(form);
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            Assert.True(DateTime.UtcNow <= deadline, "the installer did not finish within a minute");
        }

        private static object Call(object target, string name, params object[] arguments)
        {
            // Finds private instance or static methods. Static ones are called with a null target.
            MethodInfo method = typeof(InstallerForm).GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception so that tests can assert the method's own exception
                // type and message.
                throw ex.InnerException;
            }
        }

        private static T Field<T>(InstallerForm form, string name)
        {
            // Reads only private instance fields and casts their value to T. A wrong T throws
            // InvalidCastException.
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static void Add(ZipArchive archive, string name, string text)
        {
            // Writes UTF-8 without a byte order mark, so each entry starts directly with its text.
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
            {
                writer.Write(text);
            }
        }

        /// <summary>The repository this file was compiled from (tests/Installer.Tests/ under it).</summary>
        private static string FindRepoRoot([CallerFilePath] string source = "")
        {
            // Two levels up from this file's folder. A source at
            // <root>/tests/Installer.Tests/InstallFlowTests.cs gives <root>.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", ".."));
        }
    }
}
