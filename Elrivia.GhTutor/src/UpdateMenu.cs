/*
 * Adds update items to a parent menu and runs version checks from a WinForms timer on the UI
 * thread. Attach creates the items and calls Schedule, which starts one shared timer: the first
 * tick comes after 15 seconds, then every 30 minutes. Check fetches the manifest through
 * UpdateService, compares it with Branding.Version and offers to open the download page. Automatic
 * checks run at most once a day, only while enabled, and announce each version once; manual checks
 * always report a result. _busy prevents overlapping checks, and every setting change is persisted
 * immediately.
 */
using Grasshopper;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    internal static class UpdateMenu
    {
        private const string EnabledKey = "Elrivia.GhTutor.AutoCheckUpdates";
        private const string LastCheckKey = "Elrivia.GhTutor.LastUpdateCheckUtc";
        private const string NotifiedKey = "Elrivia.GhTutor.NotifiedUpdateVersion";
        private static bool _busy;
        private static System.Windows.Forms.Timer _timer;

        internal static void Attach(ToolStripMenuItem parent)
        {
            parent.DropDownItems.Add(new ToolStripSeparator());
            var manual = new ToolStripMenuItem("检查更新…");
            manual.Click += delegate { Check(true); };
            parent.DropDownItems.Add(manual);
            var automatic = new ToolStripMenuItem("自动提醒新版本")
            {
                Checked = Instances.Settings.GetValue(EnabledKey, true), CheckOnClick = true,
                ToolTipText = "每天最多检查一次官网版本信息，不发送模型、申请码或授权码。"
            };
            // Enabling starts the timer if it isn't running. Disabling leaves the timer running,
            // and Check then returns early.
            automatic.Click += delegate { Save(EnabledKey, automatic.Checked); if (automatic.Checked) { Schedule(); } };
            parent.DropDownItems.Add(automatic);
            var download = new ToolStripMenuItem("官网下载与授权说明 · tutor-downloads.example");
            download.Click += delegate { OpenPage(UpdateService.DownloadPage); };
            parent.DropDownItems.Add(download);
            Schedule();
        }

        private static void Schedule()
        {
            if (_timer != null) { return; }
            _timer = new System.Windows.Forms.Timer { Interval = 15000 };
            // Most 30-minute ticks return early, because Check(false) enforces the one-day gap.
            _timer.Tick += delegate { _timer.Interval = 30 * 60 * 1000; Check(false); };
            _timer.Start();
        }

        private static async void Check(bool manual)
        {
            if (_busy) { return; }
            if (!manual)
            {
                DateTime last;
                if (!Instances.Settings.GetValue(EnabledKey, true)) { return; }
                // A missing or unparsable timestamp does not block the check.
                if (DateTime.TryParse(Instances.Settings.GetValue(LastCheckKey, string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last) &&
                    DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromDays(1)) { return; }
            }
            _busy = true;
            try
            {
                // Saved before the request, so a failed fetch still counts toward the one-day
                // limit.
                Save(LastCheckKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                UpdateManifest manifest;
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    manifest = await UpdateService.FetchAsync(client, timeout.Token);
                }
                // The setting may have been turned off while the request was awaited.
                if (!manual && !Instances.Settings.GetValue(EnabledKey, true)) { return; }
                if (!UpdateService.IsNewer(manifest, Branding.Version))
                {
                    if (manual) { MessageBox.Show("当前版本 " + Branding.Version + " 已是官网发布的最新版本。", "检查更新"); }
                    return;
                }
                // Manual checks show the dialog even for a version that was already announced.
                if (!manual && Instances.Settings.GetValue(NotifiedKey, string.Empty) == manifest.Version) { return; }
                Save(NotifiedKey, manifest.Version);
                var answer = MessageBox.Show("官网已有新版本 " + manifest.Version + "（当前 " + Branding.Version + "）。\n\n" + manifest.Notes + "\n\n更新后仍需有效授权。是否打开官网下载页？", "李老师 · 新版本提醒", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer == DialogResult.Yes) { OpenPage(manifest.DownloadPage); }
            }
            catch
            {
                // Errors, including invalid version text, stay silent for automatic checks.
                if (manual) { MessageBox.Show("暂时无法读取官网版本信息，请稍后重试。当前插件仍可正常使用。", "检查更新"); }
            }
            finally
            {
                _busy = false;
            }
        }

        internal static void OpenPage(string url)
        {
            // URLs that fail IsOfficialUrl are ignored without any message.
            if (!UpdateService.IsOfficialUrl(url)) { return; }
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("无法打开浏览器，请手动访问 https://tutor-downloads.example", "官网下载"); }
        }

        private static void Save(string key, string value)
        {
            Instances.Settings.SetValue(key, value);
            try { Instances.Settings.WritePersistentSettings(); } catch { }
        }
        private static void Save(string key, bool value)
        {
            Instances.Settings.SetValue(key, value);
            try { Instances.Settings.WritePersistentSettings(); } catch { }
        }
    }
}
