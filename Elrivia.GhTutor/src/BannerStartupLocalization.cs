using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.GUI;
using Elrivia.GhTutor.Licensing;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Marks Grasshopper's splash banner and loading window with the product line through the
    /// prompt helper's StartupBannerHooks. The start-up plug-in calls PrepareEarly with its licence
    /// task as soon as Grasshopper loads; PriorityLoad calls Begin, which prepares with a task of
    /// its own when the start-up plug-in did not. The banner changes only once the task has
    /// answered true, and Restore takes the hooks and the marks off again.
    /// </summary>
    internal static class BannerStartupLocalization
    {
        private const string MarkName = "ElriviaGhTutorBannerMark";
        private static readonly object SyncRoot = new object();
        private static readonly List<Control> Marked = new List<Control>();
        private static Func<Assembly, Action<object>, Action<object>, bool> _install;
        private static Action _restore;
        private static Task<bool> _licensed;
        private static bool _prepared;

        public static void Begin()
        {
            lock (SyncRoot)
            {
                if (_prepared) return;
            }
            PrepareEarly(Task.Run(() => ActivationService.LoadInstalledLicense().IsValid));
        }

        /// <summary>
        /// Called by the start-up plug-in by reflection. The task is kept and never waited on.
        /// </summary>
        internal static void PrepareEarly(Task<bool> licensed)
        {
            lock (SyncRoot)
            {
                _licensed = licensed;
                _prepared = true;
                try
                {
                    if (_install == null)
                    {
                        Type hooks = CommandPromptBridge.LoadModule().GetType(
                            "Elrivia.GhTutor.Prompts.StartupBannerHooks", true);
                        _restore = (Action)Delegate.CreateDelegate(typeof(Action), hooks.GetMethod("Restore"));
                        _install = (Func<Assembly, Action<object>, Action<object>, bool>)Delegate.CreateDelegate(
                            typeof(Func<Assembly, Action<object>, Action<object>, bool>), hooks.GetMethod("Install"));
                    }
                    // The hooks decline a Grasshopper that is not the official one, and the
                    // banner then stays as it is.
                    if (!_install(typeof(GH_DocumentEditor).Assembly, OnBannerLoaded, OnLoadingUiCreated))
                        LocalizationRuntime.SafeLog("启动画面保持原版");
                }
                catch (Exception exception)
                {
                    LocalizationRuntime.SafeLog("启动画面保持原版", exception);
                }
            }
        }

        /// <summary>
        /// Called by the start-up plug-in by reflection when its session ends.
        /// </summary>
        internal static void RestoreEarly()
        {
            Restore();
        }

        /// <summary>
        /// Safe at any time and more than once: the hooks come off, the marks are removed, and a
        /// licence answer arriving later changes nothing.
        /// </summary>
        public static void Restore()
        {
            Control[] marked;
            lock (SyncRoot)
            {
                _licensed = null;
                marked = Marked.ToArray();
                Marked.Clear();
                try { if (_restore != null) _restore(); }
                catch (Exception exception) { LocalizationRuntime.SafeLog("启动画面恢复未完成", exception); }
            }
            foreach (Control banner in marked) OnUiThread(banner, () => RemoveMark(banner));
        }

        private static void OnBannerLoaded(object banner)
        {
            Mark(banner as Control);
        }

        private static void OnLoadingUiCreated(object server)
        {
            // The loading window's banner is the server's _banner field.
            FieldInfo field = server == null ? null : server.GetType().GetField(
                "_banner", BindingFlags.Instance | BindingFlags.NonPublic);
            Mark(field == null ? null : field.GetValue(server) as Control);
        }

        private static void Mark(Control banner)
        {
            Task<bool> licensed;
            lock (SyncRoot) licensed = _licensed;
            if (banner == null || licensed == null) return;
            licensed.ContinueWith(task =>
            {
                if (task.Status != TaskStatus.RanToCompletion || !task.Result) return;
                OnUiThread(banner, () =>
                {
                    lock (SyncRoot)
                    {
                        // A Restore in the meantime cleared the task: the original stays.
                        if (!ReferenceEquals(_licensed, licensed) || banner.Controls[MarkName] != null) return;
                        Marked.Add(banner);
                    }
                    var mark = new Label
                    {
                        Name = MarkName,
                        Text = Branding.CompactSlogan,
                        Dock = DockStyle.Bottom,
                        AutoSize = false,
                        Height = 22,
                        TextAlign = ContentAlignment.MiddleCenter,
                        ForeColor = Color.White,
                        BackColor = Color.FromArgb(20, 125, 82),
                        UseMnemonic = false
                    };
                    banner.Controls.Add(mark);
                    mark.BringToFront();
                });
            }, TaskScheduler.Default);
        }

        private static void RemoveMark(Control banner)
        {
            Control mark = banner.Controls[MarkName];
            if (mark == null) return;
            banner.Controls.Remove(mark);
            mark.Dispose();
        }

        private static void OnUiThread(Control control, Action action)
        {
            try
            {
                if (control.IsDisposed) return;
                if (control.IsHandleCreated && control.InvokeRequired) control.BeginInvoke(action);
                else action();
            }
            catch (Exception exception)
            {
                LocalizationRuntime.SafeLog("启动画面更新未完成", exception);
            }
        }
    }
}
