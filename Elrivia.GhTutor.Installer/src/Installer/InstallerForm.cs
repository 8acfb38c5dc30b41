/*
 * Builds the fixed-layout installer window for a Rhino 8 plug-in and checks the machine before any
 * install or uninstall can start. The constructor places every control at absolute coordinates
 * under one docked header, then hooks Shown to begin work only once the window is visible. On
 * Shown, preview mode (set by an environment variable) fills in sample text. Otherwise
 * DetectEnvironment first recovers an interrupted package transaction, but only when Rhino and Yak
 * are both confirmed stopped, and then reads Rhino, the installed package and any conflicting
 * localization files to decide which buttons to enable. Closing is refused while _busy is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;
using Microsoft.Win32;

namespace Elrivia.GhTutor.Installer
{
    internal sealed partial class InstallerForm : Form
    {
        private const string InstallerRegistryLogFileName = "installer-registry-diagnostics.log";
        /// <summary>
        /// The values are milliseconds: 120000 is two minutes, and the next two are five seconds
        /// each.
        /// </summary>
        private const int YakOperationTimeoutMilliseconds = 120000;
        private const int YakKillGraceMilliseconds = 5000;
        private const int YakStreamDrainMilliseconds = 5000;
        private const string RollbackManifestFileName = ".__elrivia-rollback-manifest";
        private const string RollbackCompleteFileName = ".__elrivia-rollback-complete";
        private const string TransactionReadyFileName = "ready";
        private const string TransactionCommittedFileName = "committed";
        private const string TransactionStagingPrefix = ".staging-";
        private const string TransactionCleanupPrefix = ".cleanup-";
        private const string LegacyRhiReadyFileName = "legacy-rhi-ready";
        private const string LegacyRhiRollbackDirectoryName = "legacy-rhi-root";
        private const string LegacyRhiRegistryReadyFileName = "legacy-rhi-registry-ready";
        private const string LegacyRhiRegistrySnapshotFileName = "legacy-rhi-registry-snapshot";
        /// <summary>
        /// The registry path, the plug-in folder name and the key prefixes below all embed the same
        /// GUID as LegacyRhiPluginGuid, so a change to it must be made in every one of them.
        /// </summary>
        private const string LegacyRhiRegistryRelativePath = @"Software\McNeel\Rhinoceros\8.0\Plug-ins\C624618F-B39E-4A76-957C-90ED4021F072";
        private const string LegacyRhiPluginDirectoryName = @"Elrivia.GhTutor.RhiBootstrap (c624618f-b39e-4a76-957c-90ed4021f072)";
        private const string LegacyRhiPluginGuid = "C624618F-B39E-4A76-957C-90ED4021F072";
        /// <summary>
        /// The quarantine and archive prefixes start with the plug-in GUID and add a distinct
        /// suffix, so the two kinds of renamed keys cannot collide with each other or with the
        /// original key name.
        /// </summary>
        private const string LegacyRhiRegistryQuarantinePrefix = "C624618F-B39E-4A76-957C-90ED4021F072.ELRIVIA-TXN-";
        private const string LegacyRhiRegistryArchivePrefix = "C624618F-B39E-4A76-957C-90ED4021F072.ELRIVIA-COMMITTED-";
        private const string LegacyRhiBootstrapAssemblyName = "Elrivia.GhTutor.RhiBootstrap";
        private const string TutorAssemblyName = "Elrivia.GhTutor";
        private readonly RichTextBox _token;
        private readonly RichTextBox _log;
        private readonly Button _install;
        private readonly Button _uninstall;
        private readonly Label _environment;
        private readonly Label _versionInfo;
        private readonly Label _stage;
        private readonly ProgressBar _progress;
        private readonly string _bundledCatalogVersion;
        /// <summary>
        /// Set once by the constructor; when true, Shown starts uninstalling on its own instead of
        /// waiting for a click.
        /// </summary>
        private readonly bool _uninstallRequested;
        /// <summary>
        /// Starts as an empty list so its Count can be read safely before DetectEnvironment
        /// replaces it.
        /// </summary>
        private List<string> _localizationConflicts = new List<string>();
        /// <summary>
        /// Null whenever FindRhino8 finds no Rhino 8 installation.
        /// </summary>
        private string _yakPath;
        private RhinoEnvironmentInfo _rhinoEnvironment;
        /// <summary>
        /// Starts as Empty rather than null, so reads of HasTargetVersion before detection do not
        /// fail.
        /// </summary>
        private InstalledPackageState _installedState = InstalledPackageState.Empty;
        /// <summary>
        /// While true, the FormClosing handler cancels every attempt to close the window.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Binds to the exact advapi32 export name; like other registry APIs it returns a Win32
        /// error code, with zero meaning success.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        private static extern int RegRenameKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey, string lpSubKeyName, string lpNewKeyName);

        /// <summary>
        /// RegFlushKey writes the key's pending changes to disk before it returns, instead of
        /// leaving them to the system's lazy flush.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", ExactSpelling = true)]
        private static extern int RegFlushKey(Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey);

        /// <summary>
        /// The parameterless form opens in normal install mode.
        /// </summary>
        public InstallerForm() : this(false)
        {
        }

        public InstallerForm(bool uninstallRequested)
        {
            _uninstallRequested = uninstallRequested;
            Text = "lannera 犀牛GH 双语教学助手 · Rhino 8 安装器";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            // DPI scaling keeps nested positions and control metrics in the
            // same coordinate space.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            // The design is 910 pixels tall; setting this minimum makes a vertical scrollbar
            // appear whenever the client area is shorter.
            AutoScrollMinSize = new Size(0, 910);
            // Keep the installer-only Rhino control UI visible on smaller displays, while preserving the full design whenever there is enough height.
            int availableHeight = Screen.PrimaryScreen == null ? 910 : Math.Max(620, Screen.PrimaryScreen.WorkingArea.Height - 90);
            ClientSize = new Size(820, Math.Min(910, availableHeight));
            BackColor = Color.FromArgb(248, 246, 239);
            Font = new Font("Microsoft YaHei UI", 9.5F);
            // When the bundled catalog version cannot be read, a fixed label is shown in its
            // place, so the field is never null.
            _bundledCatalogVersion = ReadBundledCatalogVersion() ?? "随安装包";

            // The header is the only docked control; the large right padding keeps its docked
            // title clear of the right side of the header.
            Panel header = new Panel { Dock = DockStyle.Top, Width = ClientSize.Width, Height = 126, BackColor = Color.FromArgb(38, 40, 44), Padding = new Padding(26, 13, 200, 10) };
            // 更稳健的文字区域：把"欢迎安装"与"作者/官网"分成两行，
            // 上下各留更多空间，避免在 DPI/比例放大后视觉上发生视觉重叠。
            header.Controls.Add(new Label { Dock = DockStyle.Top, Height = 54, Text = "欢迎安装 · lannera 犀牛GH 双语教学助手", Font = new Font("Microsoft YaHei UI", 21F, FontStyle.Bold), ForeColor = Color.FromArgb(255, 220, 145), TextAlign = ContentAlignment.MiddleLeft });
            header.Controls.Add(new Label { Left = 26, Top = 68, Width = 594, Height = 24, Text = "lannera · 打造高质量铝单板设计师【微信号：tutor-wx-demo】", Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold), ForeColor = Color.WhiteSmoke, TextAlign = ContentAlignment.MiddleLeft });
            // 官网文本为可点击链接。
            LinkLabel websiteLink = new LinkLabel
            {
                Left = 26,
                Top = 94,
                Width = 594,
                Height = 30,
                Text = "官方网站：tutor-site.example  ·  【更多软件插件下载与更新】",
                Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold),
                LinkBehavior = LinkBehavior.AlwaysUnderline,
                Cursor = Cursors.Hand,
                LinkColor = Color.FromArgb(255, 220, 145),
                ActiveLinkColor = Color.White,
                VisitedLinkColor = Color.FromArgb(255, 220, 145),
                TextAlign = ContentAlignment.MiddleLeft,
                AccessibleName = "官方网站 tutor-site.example，更多软件插件下载与更新"
            };
            // UseShellExecute hands the URL to the shell's default handler; any failure is caught
            // and the user is shown the address to open by hand.
            websiteLink.LinkClicked += delegate
            {
                try
                {
                    Process.Start(new ProcessStartInfo(ReleaseInfo.WebsiteUrl) { UseShellExecute = true });
                }
                catch
                {
                    MessageBox.Show(this, "无法打开浏览器，请手动访问官网：https://tutor-site.example/", "打开官网", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            header.Controls.Add(websiteLink);
            AddTeacherQrCode(header);

            _environment = new Label { Left = 26, Top = 139, Width = 768, Height = 43, Text = "正在检测 Rhino 8…", ForeColor = Color.FromArgb(58, 68, 75) };
            Panel versionPanel = new Panel { Left = 26, Top = 190, Width = 768, Height = 59, BackColor = Color.FromArgb(238, 233, 221), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12, 7, 12, 5) };
            _versionInfo = new Label { Dock = DockStyle.Fill, Text = "正在读取安装包与已安装版本…", ForeColor = Color.FromArgb(83, 62, 30), Font = new Font("Microsoft YaHei UI", 9.2F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            versionPanel.Controls.Add(_versionInfo);
            Label compatibility = new Label { Left = 26, Top = 258, Width = 768, Height = 47, Text = "已校验组件使用 GH 原生中文标签，随画布缩放且不与英文叠加。\r\n绘制后恢复原名；新版本或第三方组件保留英文，不修改第三方插件。" };

            // The card sits at 714, below the log box, which ends at 609 + 91 = 700; every control
            // is positioned by hand, so moving one means checking its neighbours.
            Panel nameCard = new Panel { Left = 26, Top = 714, Width = 768, Height = 140, BackColor = Color.FromArgb(244, 239, 227), BorderStyle = BorderStyle.FixedSingle };
            nameCard.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Color.FromArgb(199, 137, 32) });
            nameCard.Controls.Add(new Label { Left = 18, Top = 9, Width = 730, Height = 24, Text = "【万准教育科技】负责人｜《铝单板设计系列课程》作者", Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(115, 72, 12), TextAlign = ContentAlignment.MiddleLeft });
            nameCard.Controls.Add(new Label { Left = 18, Top = 35, Width = 730, Height = 98, Text = "专注幕墙铝单板设计职业成长\r\n市场不缺设计师，缺的是高质量设计师\r\n零基础｜转行｜在职提升｜企业技术内训\r\n软件只是工具，框架思维决定职业价值\r\n不仅培养会画图的人，而是培养能够改变职业命运的人", Font = new Font("Microsoft YaHei UI", 8.8F), ForeColor = Color.FromArgb(65, 66, 68), TextAlign = ContentAlignment.TopLeft });

            Label requestLabel = new Label { Left = 26, Top = 312, Width = 768, Height = 22, Text = "本机申请码（发给阿准老师确认）" };
            // Preview mode shows a placeholder instead of computing the machine request code.
            TextBox request = new TextBox { Left = 26, Top = 337, Width = 588, Height = 30, ReadOnly = true, Text = IsPreviewMode() ? "AZH8-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX" : ActivationService.GetMachineRequestCode(), Font = new Font("Consolas", 10.5F, FontStyle.Bold) };
            Button copyRequest = new Button { Left = 626, Top = 335, Width = 168, Height = 34, Text = "复制申请码" };
            // A clipboard failure is logged rather than thrown; on success the button text changes
            // to confirm the copy.
            copyRequest.Click += delegate { try { Clipboard.SetText(request.Text); copyRequest.Text = "已复制，可发送"; } catch { AppendLog("无法访问剪贴板，请手动复制申请码。"); } };

            Label tokenLabel = new Label { Left = 26, Top = 382, Width = 768, Height = 22, Text = "授权码（必须由阿准老师签发，安装和运行时都会验证）" };
            _token = new RichTextBox { Left = 26, Top = 407, Width = 768, Height = 91, DetectUrls = false, Font = new Font("Consolas", 8.5F) };
            Button paste = new Button { Left = 26, Top = 508, Width = 138, Height = 34, Text = "粘贴授权码" };
            paste.Click += delegate
            {
                // Reading the clipboard can fail, for example when another process holds it, so
                // the error is logged instead of crashing the form.
                try { _token.Text = Clipboard.GetText(); }
                catch { AppendLog("无法读取剪贴板，请手动粘贴。"); }
            };
            Button load = new Button { Left = 174, Top = 508, Width = 142, Height = 34, Text = "读取授权文件" };
            load.Click += LoadLicenseFile;
            _install = new Button
            {
                Left = 508,
                Top = 506,
                Width = 142,
                Height = 38,
                Text = "验证并安装",
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                BackColor = Color.FromArgb(199, 137, 32),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _install.FlatAppearance.BorderSize = 0;
            _install.Click += InstallClick;
            _uninstall = new Button { Left = 660, Top = 506, Width = 134, Height = 38, Text = "卸载插件" };
            _uninstall.Click += UninstallClick;
            _stage = new Label { Left = 26, Top = 557, Width = 768, Height = 22, Text = "准备就绪", ForeColor = Color.FromArgb(58, 68, 75) };
            _progress = new ProgressBar { Left = 26, Top = 581, Width = 768, Height = 17, Minimum = 0, Maximum = 100, Style = ProgressBarStyle.Continuous };
            _log = new RichTextBox { Left = 26, Top = 609, Width = 768, Height = 91, ReadOnly = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 9F) };
            Label footer = new Label { Left = 26, Top = 866, Width = 768, Height = 32, Text = "lannera · 打造高质量铝单板设计师【微信号：tutor-wx-demo】   ·   Rhino 8 专用版 0.2.23", ForeColor = Color.FromArgb(115, 72, 12), Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };

            Controls.Add(header);
            Controls.Add(_environment);
            Controls.Add(versionPanel);
            Controls.Add(compatibility);
            Controls.Add(nameCard);
            Controls.Add(requestLabel); Controls.Add(request); Controls.Add(copyRequest);
            Controls.Add(tokenLabel); Controls.Add(_token); Controls.Add(paste); Controls.Add(load); Controls.Add(_install); Controls.Add(_uninstall);
            Controls.Add(_stage); Controls.Add(_progress); Controls.Add(_log); Controls.Add(footer);
            // The work is deferred to Shown so that log lines and progress updates appear in a
            // window the user can already see.
            Shown += delegate
            {
                if (IsPreviewMode())
                {
                    PreparePreview();
                }
                else
                {
                    DetectEnvironment();
                    // The uninstall button is enabled only when detection found a package root and
                    // nothing blocks it, so it serves as the gate for the automatic uninstall.
                    if (_uninstallRequested && _uninstall.Enabled)
                    {
                        // BeginInvoke queues the uninstall to run after the Shown handler returns,
                        // rather than running it inside the event.
                        BeginInvoke(new Action(() => UninstallClick(this, EventArgs.Empty)));
                    }
                    else if (_uninstallRequested && !Directory.Exists(GetPackageRoot()))
                    {
                        // The package root is already gone; still clean the
                        // per-user uninstall entries, then close the form.
                        string directoryLessError;
                        if (TryUnregisterPerUserUninstaller(out directoryLessError))
                        {
                            AppendLog("未检测到插件文件；已验证清理 Windows 当前用户卸载入口的 64/32 位视图。");
                            MessageBox.Show("未检测到已安装的插件文件，Windows 卸载入口已清理并通过双视图验证。", "lannera 犀牛GH 双语教学助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            AppendLog("Windows 卸载入口清理失败：" + directoryLessError);
                            MessageBox.Show("未检测到插件文件，但 Windows 卸载入口清理失败：\r\n" + directoryLessError + "\r\n\r\n诊断日志：" + GetInstallerDiagnosticLogPath(), "卸载入口清理失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        // Closing is queued behind the current message so the window shuts down
                        // after the dialog and the handler have finished.
                        BeginInvoke(new Action(Close));
                    }
                }
            };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (_busy)
                {
                    // Cancelling the close keeps the window, and any operation it is running,
                    // alive until _busy is cleared.
                    e.Cancel = true;
                    MessageBox.Show("安装操作尚未结束，请稍候。", "lannera 犀牛GH 双语教学助手", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
        }

        /// <summary>
        /// Fills the window with fixed sample text and enables both buttons without checking Rhino,
        /// Yak, the license or the package folder.
        /// </summary>
        private void PreparePreview()
        {
            _environment.Text = "安装时自动检测 Rhino 8 的任意正式小版本，并确认 Rhino 已完全退出。";
            _environment.ForeColor = Color.FromArgb(58, 68, 75);
            _versionInfo.Text = "将安装版本：0.2.23    |    检测到的已安装版本：学员电脑自动检测\r\n安装包词库：" + _bundledCatalogVersion + "    |    已安装词库：学员电脑自动检测";
            _token.Text = "请在这里粘贴由阿准老师签发的授权码，或读取 .azhlic 授权文件。";
            _stage.Text = "准备就绪 · 当前用户安装，无需管理员权限";
            _progress.Value = 8;
            _log.Text = "安装、升级、修复和卸载均带自动回滚保护。\r\nlannera · 打造高质量铝单板设计师【微信号：tutor-wx-demo】";
            _install.Enabled = true;
            _uninstall.Enabled = true;
        }

        private static bool IsPreviewMode()
        {
            // Only the exact value "1" turns preview on; any other value, or no value, counts as
            // off.
            return string.Equals(Environment.GetEnvironmentVariable("ELRIVIA_GH_TUTOR_INSTALLER_PREVIEW"), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Recovery runs before FindRhino8 and DetectInstalledPackageState, so the version display
        /// and button states reflect the package as restored rather than as it was left by the
        /// interruption.
        /// </summary>
        private void DetectEnvironment()
        {
            SetProgress(4, "正在检测 Rhino 8 与现有安装…");
            // Sampled once; the same value gates recovery, the status text and both buttons below.
            bool rhinoRunning = IsRhinoRunning();
            // Treat unknown Yak state as busy as well; a recovery attempt must
            // not move the package while another Yak process could still mutate it.
            bool yakRunning = IsYakRunningOrUnknown();
            // A previous transaction can only be recovered when no Yak process survived the
            // crash. Otherwise its rollback copy must remain untouched until Yak is gone.
            try
            {
                // With Rhino running or Yak possibly active, the interrupted transaction is only
                // reported; its files and markers are left for a later run.
                if (HasInterruptedPackageTransaction())
                {
                    if (rhinoRunning)
                    {
                        AppendLog("检测到上次中断安装的回滚副本。请先完全退出 Rhino，再重新运行安装器以自动恢复。");
                    }
                    else if (yakRunning)
                    {
                        AppendLog("检测到上次中断事务，但 Yak 进程仍在运行或无法确认状态。安装器不会触碰插件目录、回滚副本或事务标记；请等待 Yak 退出后重新运行安装器。 ");
                    }
                    else
                    {
                        // True means the package was rolled back to its earlier state; false means
                        // only leftover markers from an already committed operation were removed.
                        bool restored = RecoverInterruptedPackageTransaction();
                        AppendLog(restored ? "已自动恢复上次中断前的插件状态。" : "已清理上次已提交操作遗留的回滚标记。");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is reported instead of rethrown, so detection continues and the
                // window still shows the environment.
                AppendLog("自动恢复未完成：" + ex.Message);
                // Keep Install/Uninstall disabled below while the interrupted
                // transaction is still present.
                SetProgress(0, "自动恢复未完成：已保护恢复现场，请关闭安装器后按日志处理");
            }

            _rhinoEnvironment = FindRhino8();
            _yakPath = _rhinoEnvironment == null ? null : _rhinoEnvironment.YakPath;
            _installedState = DetectInstalledPackageState();
            _localizationConflicts = FindLocalizationConflicts();
            UpdateVersionDisplay();
            // Without Rhino 8, install is always off, while uninstall depends only on whether the
            // package folder exists.
            if (_rhinoEnvironment == null)
            {
                _environment.Text = "未找到 Rhino 8。安装功能不可用；如检测到旧插件，仍可执行卸载。";
                _environment.ForeColor = Color.FromArgb(155, 48, 35);
                _install.Enabled = false;
                _uninstall.Enabled = Directory.Exists(GetPackageRoot());
                SetProgress(0, "环境检查未通过：未找到 Rhino 8");
                return;
            }

            // IsSupported chooses between the two summary texts, and also sets the text colour and
            // whether installing is allowed.
            string supportSummary = _rhinoEnvironment.IsSupported
                ? "版本符合当前安装包要求（支持 Rhino 8 全部正式小版本）"
                : "当前安装包仅支持 Rhino 8，不支持 Rhino 7、Rhino 9 或无法识别的版本";
            _environment.Text = "已检测到 Rhino " + _rhinoEnvironment.DisplayVersion + "：" + _rhinoEnvironment.RhinoPath + "\r\n" +
                (rhinoRunning ? "Rhino 正在运行，请完全退出后再安装、修复或卸载。" : supportSummary + "；支持 .NET Framework / .NET Core 模式。");
            _environment.ForeColor = _rhinoEnvironment.IsSupported ? Color.FromArgb(58, 68, 75) : Color.FromArgb(155, 48, 35);
            // HasInterruptedPackageTransaction is checked again instead of reusing the earlier
            // result, because recovery may have just cleared the transaction, or a failed recovery
            // may have left it in place.
            _install.Enabled = _rhinoEnvironment.IsSupported && !rhinoRunning && !yakRunning && !HasInterruptedPackageTransaction();
            _uninstall.Enabled = Directory.Exists(GetPackageRoot()) && !rhinoRunning && !yakRunning && !HasInterruptedPackageTransaction();
            // The install button is already off here through IsSupported; this only changes the
            // stage text and resets the progress to zero.
            if (!_rhinoEnvironment.IsSupported)
            {
                SetProgress(0, "环境检查未通过：需要 Rhino 8 的正式版本");
            }

            // 兼容性：提示检测到的其他 GH 汉化/全局补丁文件；
            // 安装器不会删除、改名或移动这些文件。
            if (_localizationConflicts.Count > 0)
            {
                AppendLog("兼容提醒：检测到 " + _localizationConflicts.Count + " 项其他 GH 汉化/全局补丁文件。");
                foreach (string evidence in _localizationConflicts)
                {
                    AppendLog("  • " + evidence);
                }
                AppendLog("安装器只提示并暂停确认，不会删除、改名或移动这些文件。");
            }

            if (File.Exists(ActivationService.LicensePath))
            {
                // The saved license is read as UTF-8 and copied into the token box only if
                // InspectToken accepts it, so a damaged file leaves the box as it was.
                string existing = File.ReadAllText(ActivationService.LicensePath, Encoding.UTF8);
                if (ActivationService.InspectToken(existing).IsValid)
                {
                    _token.Text = existing;
                    // HasTargetVersion decides whether the message describes a repair of the
                    // current version or an upgrade from an older license.
                    AppendLog(_installedState.HasTargetVersion
                        ? "检测到当前电脑已有授权；安装时将联网确认有效期。"
                        : "检测到旧版授权；升级时将联网确认有效期并初始化时间保护。");
                }
            }
            // Progress moves to 8 only when every install condition holds; otherwise it stays at
            // the 4 or 0 set earlier, along with that stage text.
            if (_rhinoEnvironment.IsSupported && !rhinoRunning && !yakRunning && !HasInterruptedPackageTransaction())
            {
                SetProgress(8, _installedState.HasTargetVersion
                    ? "检测完成：可验证授权并修复当前版本"
                    : "检测完成：等待授权验证与安装");
            }
        }
    }
}
