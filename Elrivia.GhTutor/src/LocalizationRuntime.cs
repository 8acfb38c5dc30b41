/*
 * Runs a Chinese or bilingual display layer over the Grasshopper canvas and menus, and turns it on
 * only after a license check passes. Initialize loads the translation catalog and hooks canvas
 * creation and destruction; if it fails, it rolls back and retries on Rhino's Idle event, for at
 * most three attempts in total. Attaching a canvas first shows an activation-only menu and checks
 * the license on a thread-pool thread, then hands the result back to the UI thread. Only a valid
 * result with no legacy localization plugin subscribes the paint, mouse and tooltip handlers,
 * builds the full menu, installs search aliases and starts a periodic recheck timer. A shared
 * generation counter discards stale license results, and every detach, invalid-license or conflict
 * path runs the same best-effort cleanup that restores the original English text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Elrivia.GhTutor.Licensing;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// All state is static. The initialization flags are guarded by SyncRoot, and the license
    /// counters use Interlocked and Volatile because thread-pool callbacks read them. Everything
    /// else is read and written from UI-thread handlers and menu clicks.
    /// </summary>
    internal static class LocalizationRuntime
    {
        /// <summary>
        /// Keys for Instances.Settings. LoadSettings reads each boolean key with a default of true
        /// and the mode key with a default of Chinese, and every toggle writes its key back and
        /// flushes at once.
        /// </summary>
        private const string ModeSettingKey = "Elrivia.GhTutor.Mode";
        private const string EnglishTitleInChineseSettingKey =
            "Elrivia.GhTutor.ShowEnglishTitleInChineseMode";
        private const string BrandSettingKey = "Elrivia.GhTutor.ShowBrandBadge";
        private const string RightClickSettingKey = "Elrivia.GhTutor.RightClickHelp";
        private const string ContextMenuSettingKey =
            "Elrivia.GhTutor.LocalizeContextMenus";
        private const string RibbonFlyoutSettingKey =
            "Elrivia.GhTutor.LocalizeRibbonFlyouts";
        /// <summary>
        /// Marker key. While it is absent or false, LoadSettings forces Mode to Chinese once and
        /// then sets it, so from the next load on the stored mode is honoured.
        /// </summary>
        private const string ChineseDefault025SettingKey =
            "Elrivia.GhTutor.ChineseDefaultApplied.0.2.5";
        /// <summary>
        /// Used as the ToolStripItem Name, so each Ensure*Menu method can find the single root item
        /// through Items[MenuName] and reuse or replace it. Only one of the three root menu
        /// variants is in the strip at any time.
        /// </summary>
        private const string MenuName = "ElriviaGhTutorMenu";
        /// <summary>
        /// Attempts are counted in Initialize and checked in ScheduleInitializationRetry. For
        /// example, the third failure leaves the counter at 3, so no further Idle retry is queued
        /// and the session keeps the original English text.
        /// </summary>
        private const int MaxAutomaticInitializationAttempts = 3;
        /// <summary>
        /// Serves as both the periodic recheck interval while authorized and the retry delay after
        /// a transient trusted-time failure, because both use the same timer.
        /// </summary>
        private const int LicenseRecheckIntervalMilliseconds = 60000;

        private const string TitleText = "林老师 犀牛GH 双语教学助手";
        private const string DisplayName = "林老师 · 犀牛GH双语助手";
        private const string MenuCredit =
            "林老师 · 打造高质量铝单板设计师【微信号：demo-teacher】";
        private const string LogPrefix = "[林老师 犀牛GH 双语助手] ";

        /// <summary>
        /// _initialized and _initializing are read and written only under SyncRoot. _initializing
        /// makes a second Initialize call return at once while one is still running, for example
        /// when an Idle retry fires during a slow load.
        /// </summary>
        private static bool _initialized;
        private static bool _initializing;
        private static bool _retryScheduled;
        private static int _initializationAttempts;
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// The single canvas this runtime is attached to. Background license callbacks and detach
        /// handlers compare against it, so work queued for a canvas that has since been replaced or
        /// destroyed is dropped.
        /// </summary>
        private static GH_Canvas _canvas;
        /// <summary>
        /// Points at whichever root menu variant is installed. Its Tag of "Authorized",
        /// "ActivationOnly" or "ConflictOnly" tells the Ensure*Menu methods whether the existing
        /// item can be reused.
        /// </summary>
        private static ToolStripMenuItem _rootMenu;
        private static ToolStripMenuItem _englishMenu;
        private static ToolStripMenuItem _chineseMenu;
        private static ToolStripMenuItem _bilingualMenu;
        private static ToolStripMenuItem _englishTitleInChineseMenu;
        private static ToolStripMenuItem _brandBadgeMenu;
        private static ToolStripMenuItem _rightClickHelpMenu;
        private static ToolStripMenuItem _contextMenuLocalizationMenu;
        private static ToolStripMenuItem _ribbonFlyoutMenu;
        private static bool _legacyLocalizationConflict;
        private static HelpForm _helpForm;
        private static ActivationForm _activationForm;
        private static LicenseCheckResult _license;
        /// <summary>
        /// _lastContextObject is updated on every mouse-down over an object and feeds the "current
        /// component help" menu item. _pendingContextObject is set only for right-button presses
        /// and is consumed by the next mouse-up.
        /// </summary>
        private static IGH_DocumentObject _lastContextObject;
        private static IGH_DocumentObject _pendingContextObject;
        /// <summary>
        /// _aliasesInstalled stops InstallSearchAliases from running twice. _aliasServer and
        /// OwnedSearchAliases record exactly which alias keys this runtime added, and to which
        /// server, so RestoreSearchAliases can remove only those keys.
        /// </summary>
        private static bool _aliasesInstalled;
        private static GH_ComponentServer _aliasServer;
        private static readonly Dictionary<Guid, HashSet<string>> OwnedSearchAliases =
            new Dictionary<Guid, HashSet<string>>();
        private static System.Windows.Forms.Timer _licenseRecheckTimer;
        /// <summary>
        /// _licenseInvalidNoticeShown limits the warning box to one per authorized session.
        /// _licenseRecheckInProgress is a 0/1 flag set with Interlocked.Exchange.
        /// _licenseRecheckGeneration is incremented on every timer start or stop, so any background
        /// check holding an older value is discarded.
        /// </summary>
        private static bool _licenseInvalidNoticeShown;
        private static int _licenseRecheckInProgress;
        private static int _licenseRecheckGeneration;
        private static bool _authorizedCanvasAttached;

        /// <summary>
        /// True only between a successful attach transaction for the current canvas and the next
        /// cleanup of that canvas. Delegates handed to other helpers read this value live rather
        /// than a captured copy.
        /// </summary>
        internal static bool IsCanvasAuthorized => _authorizedCanvasAttached;

        /// <summary>
        /// These defaults hold until LoadSettings runs, and LoadSettings runs only when an
        /// authorized canvas is attached.
        /// </summary>
        public static LocalizationMode Mode { get; private set; } = LocalizationMode.Chinese;
        public static TranslationCatalog Catalog { get; private set; }
        public static bool ShowEnglishTitleInChineseMode { get; private set; } = true;
        public static bool ShowBrandBadge { get; private set; } = true;
        public static bool ShowHelpOnRightClick { get; private set; } = true;
        public static bool LocalizeContextMenus { get; private set; } = true;
        public static bool LocalizeRibbonFlyouts { get; private set; } = true;

        /// <summary>
        /// Loads the catalog and hooks canvas events once. On failure it restores the startup
        /// banner, unhooks events, detaches any canvas, clears Catalog, and queues an Idle retry
        /// while attempts remain.
        /// </summary>
        public static void Initialize()
        {
            lock (SyncRoot)
            {
                // The counter is incremented inside the same lock that sets _initializing, so
                // concurrent callers cannot both pass and each count an attempt.
                if (_initialized || _initializing) return;
                _initializing = true;
                _initializationAttempts++;
            }

            bool completed = false;
            try
            {
                Catalog = TranslationCatalog.Load();

                // Handlers are removed before they are added, so a retry after a partial earlier
                // run never leaves duplicate CanvasCreated or CanvasDestroyed subscriptions.
                Instances.CanvasCreated -= OnCanvasCreated;
                Instances.CanvasDestroyed -= OnCanvasDestroyed;
                Instances.CanvasCreated += OnCanvasCreated;
                Instances.CanvasDestroyed += OnCanvasDestroyed;

                // A canvas may already exist before this runs, and CanvasCreated would not fire
                // for it, so it is attached directly.
                if (Instances.ActiveCanvas != null) AttachCanvas(Instances.ActiveCanvas);
                completed = true;
            }
            catch (Exception exception)
            {
                // 启动阶段的上下文尚不完整；先确保主窗口原貌被还原，再安排
                // 有限次数的安全重试。重试不会再次包装已持有的文本引用。
                RunBestEffort(
                    () => BannerStartupLocalization.Restore());
                // Rollback is best effort, so an exception while unhooking is swallowed and cannot
                // replace the original exception that is logged below.
                try
                {
                    Instances.CanvasCreated -= OnCanvasCreated;
                    Instances.CanvasDestroyed -= OnCanvasDestroyed;
                    if (_canvas != null) DetachCanvas(_canvas);
                }
                catch { }
                // With Catalog null, ShowHelp and InstallSearchAliases do nothing and
                // ShowCatalogStatus reports the catalog as not loaded.
                Catalog = null;
                int attempts;
                lock (SyncRoot)
                {
                    attempts = _initializationAttempts;
                }
                // The message depends on the attempt count. After attempt 1 or 2 it announces a
                // retry, and after attempt 3 it reports the display layer disabled for the
                // session.
                SafeLog(attempts < MaxAutomaticInitializationAttempts
                            ? "初始化暂时失败，已保留原始英文并准备安全重试"
                            : "初始化连续失败，本次会话停用显示层并保留原始英文",
                        exception);
            }
            finally
            {
                lock (SyncRoot)
                {
                    // A failed run leaves _initialized false so a later call can try again. A
                    // successful run resets the counter, so any later failures get a fresh budget
                    // of three attempts.
                    _initialized = completed;
                    _initializing = false;
                    if (completed) _initializationAttempts = 0;
                }
            }

            // Scheduling happens after the finally block has cleared _initializing, because
            // ScheduleInitializationRetry refuses to queue while _initializing is true.
            if (!completed) ScheduleInitializationRetry();
        }

        private static void ScheduleInitializationRetry()
        {
            lock (SyncRoot)
            {
                // Nothing is queued if initialization is done or running, a retry is already
                // pending, or the attempt budget is used up.
                if (_initialized || _initializing || _retryScheduled
                    || _initializationAttempts >= MaxAutomaticInitializationAttempts)
                {
                    return;
                }

                // The flag is set inside the lock before subscribing, so two racing callers cannot
                // both add the Idle handler.
                _retryScheduled = true;
            }

            try
            {
                // Removing before adding keeps exactly one Idle subscription even if a previous
                // one was never removed.
                RhinoApp.Idle -= RetryInitializeOnIdle;
                RhinoApp.Idle += RetryInitializeOnIdle;
            }
            catch (Exception exception)
            {
                // If subscribing fails, the flag is cleared so a later failure can try to schedule
                // again.
                lock (SyncRoot)
                {
                    _retryScheduled = false;
                }
                SafeLog("无法安排初始化重试，Grasshopper 将继续使用原始英文", exception);
            }
        }

        /// <summary>
        /// A one-shot Idle handler. It unsubscribes itself first, so it runs once per scheduled
        /// retry even though Idle fires repeatedly.
        /// </summary>
        private static void RetryInitializeOnIdle(object sender, EventArgs e)
        {
            try { RhinoApp.Idle -= RetryInitializeOnIdle; }
            catch { }

            lock (SyncRoot)
            {
                // Cleared before Initialize runs, so if this attempt fails too, Initialize's
                // failure path can queue the next retry.
                _retryScheduled = false;
            }

            // 在 Rhino 的 Idle 回合中重建资源和挂钩，避免在启动加载过程中
            // 进行部分初始化。Initialize 会保留现有的上限和回滚行为。
            Initialize();
        }

        private static void OnCanvasCreated(GH_Canvas canvas)
        {
            AttachCanvas(canvas);
        }

        /// <summary>
        /// Only the tracked canvas is detached; destruction of some other canvas is ignored.
        /// </summary>
        private static void OnCanvasDestroyed(GH_Canvas canvas)
        {
            if (_canvas == canvas) DetachCanvas(canvas);
        }

        /// <summary>
        /// Puts a canvas into the pending-license state: English UI, activation-only menu, no
        /// overlay handlers. It then starts the background license check. Any exception is logged
        /// and Grasshopper runs unmodified.
        /// </summary>
        private static void AttachCanvas(GH_Canvas canvas)
        {
            if (canvas == null) return;
            try
            {
                // When switching canvases, the previous canvas's handlers are removed and its
                // recheck timer is stopped.
                if (_canvas != null && _canvas != canvas) DetachCanvas(_canvas);
                // Clears anything left from an earlier attach of this same canvas, for example
                // when LicenseAccepted reattaches after activation, so handlers are never doubled.
                CleanupCanvasSubscriptions(canvas, restoreLabels: true);
                _canvas = canvas;
                _authorizedCanvasAttached = false;

                // Forces English on the editor's menus and toolbars while the license is still
                // unknown.
                var editor = Instances.DocumentEditor;
                if (editor != null)
                    UiTextTranslator.Apply(editor, LocalizationMode.English, false);

                EnsureActivationMenu();
                canvas.Invalidate();

                // 授权检查必须在后台线程完成，之后通过 Rhino UI 回调挂接 Canvas
                // 事件。画布创建早于插件完成启动的情况下，绝不允许同步等待 HTTPS。
                BeginInitialLicenseValidation(canvas);
            }
            catch (Exception exception)
            {
                SafeLog("画布挂接失败，Grasshopper 功能不受影响", exception);
            }
        }

        /// <summary>
        /// Loads the installed license off the UI thread. StopLicenseRecheckTimer bumps the
        /// generation first, invalidating any recheck already in flight. The snapshot is compared
        /// again both on the worker and inside the UI callback. For example, if the canvas is
        /// destroyed while the check runs, DetachCanvas stops the timer, the generation moves from
        /// 5 to 6, and the result is dropped.
        /// </summary>
        private static void BeginInitialLicenseValidation(GH_Canvas canvas)
        {
            StopLicenseRecheckTimer();
            int generation = Volatile.Read(ref _licenseRecheckGeneration);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LicenseCheckResult current =
                    ActivationService.LoadInstalledLicense();
                if (generation !=
                        Volatile.Read(ref _licenseRecheckGeneration)
                    || _canvas != canvas)
                {
                    return;
                }
                // If the hand-back to the UI thread fails, the failure is only logged and nothing
                // schedules another check from here. The canvas stays in the pending state.
                try
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        if (generation !=
                                Volatile.Read(ref _licenseRecheckGeneration)
                            || _canvas != canvas)
                        {
                            return;
                        }
                        ApplyInitialLicenseResult(canvas, current);
                    }));
                }
                catch (Exception exception)
                {
                    SafeLog("授权联网校时结果无法回到 Grasshopper 界面", exception);
                }
            });
        }

        /// <summary>
        /// Applies the first license result on the UI thread. A valid result goes on to the
        /// authorized attach. An invalid one restores English and either starts a quiet retry or
        /// opens the activation form.
        /// </summary>
        private static void ApplyInitialLicenseResult(
            GH_Canvas canvas,
            LicenseCheckResult current)
        {
            _license = current;
            if (!current.IsValid)
            {
                RunBestEffort(
                    () => BannerStartupLocalization.Restore());
                CleanupCanvasSubscriptions(canvas, restoreLabels: true);
                EnsureActivationMenu();
                canvas.Invalidate();
                // Trusted-time failures only start the retry timer and show a notice. The
                // activation form is not opened, because the stored license may still be valid.
                if (IsTransientTrustedTimeFailure(current))
                {
                    // 授权本身可能有效，只是本次无法得到足够的可信时间。
                    // 不自动弹出输入授权码窗口；短间隔后台重试会在临时网络
                    // 问题解除后恢复显示，不需要重启 Rhino。
                    ScheduleLicenseRetryTimer();
                    ShowLicenseInvalidNotice(
                        current,
                        "授权联网校时暂不可用");
                    return;
                }
                // Any other failure reason opens the activation form. Accepting a license there
                // reruns AttachCanvas.
                ShowActivation();
                return;
            }

            AttachAuthorizedCanvas(canvas);
        }

        /// <summary>
        /// Installs the full display layer on the tracked canvas. It is called after the first
        /// valid result and again when a recheck turns valid after an earlier failure.
        /// </summary>
        internal static void AttachAuthorizedCanvas(GH_Canvas canvas)
        {
            // A stale callback for a replaced or disposed canvas does nothing.
            if (canvas == null || _canvas != canvas || canvas.IsDisposed) return;

            // The conflict scan runs on every authorized attach, covering both loaded assemblies
            // and files on disk.
            _legacyLocalizationConflict = HasLegacyLocalizationConflict();
            if (_legacyLocalizationConflict)
            {
                RunBestEffort(
                    () => BannerStartupLocalization.Restore());
                // While a conflict exists, no recheck runs and the display layer stays paused for
                // the rest of the session.
                StopLicenseRecheckTimer();
                EnsureConflictMenu();
                canvas.Invalidate();
                SafeLog("检测到旧汉化插件；为避免双重修改，本助手显示层已暂停。请停用旧插件并重启 Rhino");
                return;
            }

            // Removes existing handlers before subscribing, so reattaching after a recheck never
            // doubles the paint or mouse handlers.
            CleanupCanvasSubscriptions(canvas, restoreLabels: true);
            // Settings are read only here, so before authorization the property defaults apply.
            LoadSettings();

            // If any step throws, the rollback clears the flag, stops the timer and unhooks
            // everything, and the exception is then rethrown to the caller.
            RunCanvasAttachTransaction(() =>
            {
                // Labels are changed before groups are painted and restored both after the overlay
                // and at paint end, so the original names come back within each paint pass.
                canvas.CanvasPrePaintGroups += NativeLabelRenderer.ApplyBeforePaint;
                canvas.CanvasPostPaintObjects += CanvasOverlayRenderer.DrawTranslations;
                canvas.CanvasPostPaintOverlay += NativeLabelRenderer.RestoreAfterPaint;
                canvas.CanvasPaintEnd += NativeLabelRenderer.RestoreAfterPaint;
                canvas.CanvasPostPaintWidgets += CanvasOverlayRenderer.DrawBrandBadge;
                canvas.DocumentObjectMouseDown += OnDocumentObjectMouseDown;
                canvas.MouseUp += OnCanvasMouseUp;

                // The tooltip component is found through reflection and may be null. In that case
                // tooltips are simply not translated.
                var tooltip = ResolveCanvasTooltip(canvas);
                if (tooltip != null)
                    tooltip.PopulateTooltip += OnPopulateTooltip;

                EnsureMenu();
                InstallSearchAliases();
                canvas.Invalidate();
                // Set before the helpers below receive a delegate that reads it, so they see the
                // authorized state at once and see it go false after cleanup.
                _authorizedCanvasAttached = true;
                LearningLibraryMenu.Attach(
                    _rootMenu,
                    () => LearningLibraryMenu.GetCurrentPublicName(canvas, Catalog),
                    () => _authorizedCanvasAttached);
                DialogUiTranslator.Update(Mode);
                CommandPromptBridge.Update(
                    Mode,
                    () => _authorizedCanvasAttached);
                // Starting the timer bumps the generation, which invalidates any initial-check
                // callback still queued for this canvas.
                StartLicenseRecheckTimer();
            }, () =>
            {
                _authorizedCanvasAttached = false;
                StopLicenseRecheckTimer();
                CleanupCanvasSubscriptions(canvas, restoreLabels: true);
            });
        }

        /// <summary>
        /// Restores the banner and unhooks any canvas it is given. The timer and _canvas are reset
        /// only when that canvas is the tracked one.
        /// </summary>
        private static void DetachCanvas(GH_Canvas canvas)
        {
            if (canvas == null) return;
            RunBestEffort(() => BannerStartupLocalization.Restore());
            CleanupCanvasSubscriptions(canvas, restoreLabels: true);
            if (_canvas == canvas)
            {
                StopLicenseRecheckTimer();
                _canvas = null;
            }
        }

        /// <summary>
        /// Bumps the generation, resets the once-per-session notice flag, and restarts the interval
        /// from zero by calling Stop and then Start.
        /// </summary>
        private static void StartLicenseRecheckTimer()
        {
            Interlocked.Increment(ref _licenseRecheckGeneration);
            EnsureLicenseRecheckTimer();
            _licenseInvalidNoticeShown = false;
            _licenseRecheckTimer.Stop();
            _licenseRecheckTimer.Start();
        }

        /// <summary>
        /// Unlike StartLicenseRecheckTimer, this neither bumps the generation nor resets the notice
        /// flag. That keeps a single warning across repeated transient retries.
        /// </summary>
        private static void ScheduleLicenseRetryTimer()
        {
            EnsureLicenseRecheckTimer();
            _licenseRecheckTimer.Stop();
            _licenseRecheckTimer.Start();
        }

        /// <summary>
        /// Created lazily once. The Tick handler is added only at creation, so repeated calls never
        /// attach it twice.
        /// </summary>
        private static void EnsureLicenseRecheckTimer()
        {
            if (_licenseRecheckTimer != null) return;

            _licenseRecheckTimer = new System.Windows.Forms.Timer
            {
                Interval = LicenseRecheckIntervalMilliseconds
            };
            _licenseRecheckTimer.Tick += OnLicenseRecheckTick;
        }

        /// <summary>
        /// The generation is bumped even when no timer exists, so any in-flight initial check is
        /// invalidated as well.
        /// </summary>
        private static void StopLicenseRecheckTimer()
        {
            Interlocked.Increment(ref _licenseRecheckGeneration);
            if (_licenseRecheckTimer != null) _licenseRecheckTimer.Stop();
        }

        /// <summary>
        /// Runs one recheck per tick. The timer stays stopped until ApplyLicenseRecheckResult
        /// decides whether to start it again.
        /// </summary>
        private static void OnLicenseRecheckTick(object sender, EventArgs e)
        {
            // 在后台 HTTPS 校时期间先停止计时器，避免异常或极慢响应导致多次
            // 请求堆积。任一分支都必须在 UI 回调中重新启动计时器。
            StopLicenseRecheckTimer();
            // Exchange returns the previous value. A non-zero value means a check is still
            // running, and that check's result decides whether the timer restarts.
            if (Interlocked.Exchange(ref _licenseRecheckInProgress, 1) != 0)
            {
                return;
            }

            // Read after the Stop increment, so only a later start or stop can make this snapshot
            // stale.
            int generation = Volatile.Read(ref _licenseRecheckGeneration);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LicenseCheckResult current =
                    ActivationService.LoadInstalledLicense();
                // A stale result is dropped on the worker thread, and the in-progress flag must be
                // released here because ApplyLicenseRecheckResult will not run.
                if (generation !=
                    Volatile.Read(ref _licenseRecheckGeneration))
                {
                    Interlocked.Exchange(ref _licenseRecheckInProgress, 0);
                    return;
                }
                try
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        if (generation ==
                            Volatile.Read(ref _licenseRecheckGeneration))
                        {
                            ApplyLicenseRecheckResult(current);
                        }
                        else
                        {
                            Interlocked.Exchange(
                                ref _licenseRecheckInProgress,
                                0);
                        }
                    }));
                }
                catch
                {
                    // If the UI hand-back fails, the flag is released and the timer remains
                    // stopped.
                    Interlocked.Exchange(
                        ref _licenseRecheckInProgress,
                        0);
                }
            });
        }

        /// <summary>
        /// Applies a recheck result on the UI thread. The finally block releases the in-progress
        /// flag on every path, including exceptions.
        /// </summary>
        private static void ApplyLicenseRecheckResult(
            LicenseCheckResult current)
        {
            try
            {
                _license = current;
                if (current.IsValid)
                {
                    GH_Canvas canvas = _canvas;
                    // Valid but not attached, as after an earlier transient failure: the full
                    // attach runs, and it starts the timer itself.
                    if (canvas != null && !_authorizedCanvasAttached)
                    {
                        AttachAuthorizedCanvas(canvas);
                    }
                    else if (canvas != null && _licenseRecheckTimer != null)
                    {
                        _licenseRecheckTimer.Start();
                    }
                    return;
                }

                // An invalid result undoes every visible change: banner, canvas handlers, editor
                // text and the help window.
                RunBestEffort(
                    () => BannerStartupLocalization.Restore());

                GH_Canvas currentCanvas = _canvas;
                if (currentCanvas != null)
                {
                    CleanupCanvasSubscriptions(
                        currentCanvas,
                        restoreLabels: true);
                }

                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor != null)
                {
                    UiTextTranslator.Apply(
                        editor,
                        LocalizationMode.English,
                        false);
                }

                if (_helpForm != null && !_helpForm.IsDisposed)
                {
                    _helpForm.Close();
                    _helpForm = null;
                }

                EnsureActivationMenu();
                if (currentCanvas != null) currentCanvas.Invalidate();

                // The warning appears at most once until StartLicenseRecheckTimer resets the flag
                // on the next authorized attach.
                if (!_licenseInvalidNoticeShown)
                {
                    ShowLicenseInvalidNotice(
                        current,
                        IsTransientTrustedTimeFailure(current)
                            ? "授权联网校时暂不可用"
                            : "授权已暂停");
                }

                // Only trusted-time failures keep polling. Other reasons leave the timer stopped
                // until a license is accepted through the activation form.
                if (IsTransientTrustedTimeFailure(current))
                {
                    ScheduleLicenseRetryTimer();
                }

                SafeLog("运行中授权复检未通过，已恢复 Grasshopper 原始英文："
                        + current.Message);
            }
            catch (Exception exception)
            {
                SafeLog("授权复检结果清理未完整执行，Grasshopper 计算不受影响",
                        exception);
            }
            finally
            {
                Interlocked.Exchange(ref _licenseRecheckInProgress, 0);
            }
        }

        /// <summary>
        /// True only for the two trusted-time failure reasons. A null result counts as not
        /// transient.
        /// </summary>
        private static bool IsTransientTrustedTimeFailure(
            LicenseCheckResult current)
        {
            return current != null
                   && (current.FailureReason ==
                       LicenseFailureReason.TrustedTimeUnavailable
                       || current.FailureReason ==
                          LicenseFailureReason.TrustedTimeInconsistent);
        }

        /// <summary>
        /// Shows a modal warning at most once per reset of the flag, and skips a null result.
        /// MessageBox blocks the UI thread until dismissed.
        /// </summary>
        private static void ShowLicenseInvalidNotice(
            LicenseCheckResult current,
            string title)
        {
            if (_licenseInvalidNoticeShown || current == null) return;

            _licenseInvalidNoticeShown = true;
            MessageBox.Show(
                current.Message,
                TitleText + " · " + title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Collects every undo step and runs each independently, so one failing step cannot skip
        /// the rest. Translators and aliases are restored first, then label layout, then handlers.
        /// It also removes pre-paint and post-paint pairings that AttachAuthorizedCanvas does not
        /// add, so cleanup covers either set.
        /// </summary>
        private static void CleanupCanvasSubscriptions(
            GH_Canvas canvas,
            bool restoreLabels)
        {
            if (canvas == null) return;

            var cleanupSteps = new List<Action>();
            cleanupSteps.Add(RestoreSearchAliases);
            cleanupSteps.Add(LearningLibraryMenu.Restore);
            cleanupSteps.Add(DialogUiTranslator.Restore);
            cleanupSteps.Add(PodToolbarTranslator.Restore);
            cleanupSteps.Add(SnappingGeckoMenuTranslator.Restore);
            cleanupSteps.Add(
                    UiTextTranslator.RestoreRibbonDropdownTooltips);
            cleanupSteps.Add(() => CommandPromptBridge.Restore());
            if (restoreLabels)
            {
                cleanupSteps.Add(() =>
                    NativeLabelRenderer.RestoreAndResetLayout(canvas));
            }
            cleanupSteps.Add(() =>
                canvas.CanvasPrePaintGroups -=
                    NativeLabelRenderer.ApplyBeforePaint);
            cleanupSteps.Add(() =>
                canvas.CanvasPrePaintObjects -=
                    NativeLabelRenderer.ApplyBeforePaint);
            cleanupSteps.Add(() =>
                canvas.CanvasPostPaintObjects -=
                    NativeLabelRenderer.RestoreAfterPaint);
            cleanupSteps.Add(() =>
                canvas.CanvasPostPaintOverlay -=
                    NativeLabelRenderer.RestoreAfterPaint);
            cleanupSteps.Add(() =>
                canvas.CanvasPaintEnd -=
                    NativeLabelRenderer.RestoreAfterPaint);
            cleanupSteps.Add(() =>
                canvas.CanvasPostPaintObjects -=
                    CanvasOverlayRenderer.DrawTranslations);
            cleanupSteps.Add(() =>
                canvas.CanvasPostPaintWidgets -=
                    CanvasOverlayRenderer.DrawBrandBadge);
            cleanupSteps.Add(() =>
                canvas.DocumentObjectMouseDown -=
                    OnDocumentObjectMouseDown);
            cleanupSteps.Add(() =>
            {
                canvas.MouseUp -= OnCanvasMouseUp;
                // The pending right-click target is cleared together with the MouseUp handler, so
                // a stale target cannot be delivered after reattaching.
                _pendingContextObject = null;
            });
            cleanupSteps.Add(() =>
                ContextMenuTranslator.Detach(canvas));
            cleanupSteps.Add(() =>
            {
                GH_TooltipComponent tooltip =
                    ResolveCanvasTooltip(canvas);
                if (tooltip != null)
                    tooltip.PopulateTooltip -= OnPopulateTooltip;
            });

            RunBestEffort(cleanupSteps.ToArray());
            // The authorized flag belongs to the tracked canvas, so cleaning up some other canvas
            // leaves it alone.
            if (_canvas == canvas) _authorizedCanvasAttached = false;
        }

        /// <summary>
        /// Runs attach, and on any exception runs the rollback best effort and then rethrows the
        /// original exception with its stack intact.
        /// </summary>
        private static void RunCanvasAttachTransaction(
            Action attach,
            Action rollback)
        {
            try
            {
                attach();
            }
            catch
            {
                RunBestEffort(rollback);
                throw;
            }
        }

        /// <summary>
        /// Skips a null array and null entries, and swallows each action's exception individually,
        /// so later actions still run.
        /// </summary>
        private static void RunBestEffort(params Action[] actions)
        {
            if (actions == null) return;
            foreach (Action action in actions)
            {
                if (action == null) continue;
                try { action(); } catch { }
            }
        }

        private static void OnDocumentObjectMouseDown(
            object sender,
            GH_CanvasObjectMouseDownEventArgs e)
        {
            try
            {
                if (e == null || e.Object == null) return;
                // Records the top-level document object that owns the clicked attributes. This
                // happens for any button, which is what the current-help menu item uses.
                _lastContextObject = e.Object.TopLevelObject;
                // 记录右键按下目标，但不要在 MouseDown 阶段创建 WinForms 菜单。
                // Grasshopper 仍在处理原生右键状态；同步弹菜单/模态说明窗口会
                // 导致后续出现异常。这里只保存目标，由 MouseUp 再安全派发。
                if (Control.MouseButtons == MouseButtons.Right)
                    _pendingContextObject = _lastContextObject;
            }
            catch (Exception exception)
            {
                SafeLog("右键对象识别失败", exception);
            }
        }

        private static void OnCanvasMouseUp(object sender, MouseEventArgs e)
        {
            // The pending target is taken and cleared before the button check, so a non-right
            // release also discards it.
            IGH_DocumentObject target = _pendingContextObject;
            _pendingContextObject = null;
            if (e == null || e.Button != MouseButtons.Right) return;

            var canvas = sender as GH_Canvas;
            try
            {
                // Posts the work to run after Grasshopper finishes its own mouse-up handling. If
                // the canvas has no handle yet, it runs inline.
                BeginInvoke(canvas, () =>
                {
                    // No pending target means the right-click landed on empty canvas.
                    if (target == null)
                    {
                        ContextMenuTranslator.RequestBlankCanvas(
                            canvas,
                            Mode,
                            LocalizeContextMenus);
                        return;
                    }

                    // The supplied callback opens help with activation. The automatic help below
                    // does not activate, so focus stays on the canvas.
                    ContextMenuTranslator.Request(
                        canvas,
                        target,
                        Mode,
                        LocalizeContextMenus,
                        () => ShowHelp(target, true));
                    if (ShowHelpOnRightClick) ShowHelp(target, false);
                });
            }
            catch (Exception exception)
            {
                SafeLog("右键菜单或中文说明未能显示", exception);
            }
        }

        private static void OnPopulateTooltip(
            object sender,
            GH_TooltipDisplayEventArgs e)
        {
            // Uses the tracked canvas rather than the sender, and does nothing once no canvas is
            // tracked.
            GH_Canvas canvas = _canvas;
            if (canvas != null)
                CanvasOverlayRenderer.TranslateTooltip(canvas, e);
        }

        /// <summary>
        /// Builds or refreshes the full authorized menu. An existing authorized item is reused and
        /// only its check marks are refreshed. A restricted variant is removed and disposed first.
        /// </summary>
        private static void EnsureMenu()
        {
            var editor = Instances.DocumentEditor;
            if (editor == null || editor.MainMenuStrip == null) return;

            var existing = editor.MainMenuStrip.Items[MenuName];
            if (existing != null)
            {
                _rootMenu = existing as ToolStripMenuItem;
                string tag = _rootMenu == null ? null : _rootMenu.Tag as string;
                // 授权/冲突两种受限菜单都不包含语言、图例和词库功能。如果
                // 旧实例因资源异常残留下来，先移除再构建完整菜单；禁止直接刷新
                // 旧控件或回退根菜单，否则授权校验完成后仍可能停留在旧状态。
                if (_rootMenu != null
                    && (string.Equals(tag, "ActivationOnly", StringComparison.Ordinal)
                        || string.Equals(tag, "ConflictOnly", StringComparison.Ordinal)))
                {
                    editor.MainMenuStrip.Items.Remove(_rootMenu);
                    _rootMenu.Dispose();
                    _rootMenu = null;
                }
                else
                {
                    UpdateMenuChecks();
                    return;
                }
            }

            // The Tag "Authorized" marks this variant so later calls reuse it instead of
            // rebuilding it.
            _rootMenu = new ToolStripMenuItem
            {
                Name = MenuName,
                Text = DisplayName,
                Tag = "Authorized"
            };

            _rootMenu.DropDownItems.Add(new ToolStripMenuItem(MenuCredit)
            {
                Enabled = false
            });

            // 冲突状态仍必须让用户看到授权归属和下一步指引。停用旧插件后重启，
            // 会消除这个提示并改为挂接新版双语助手。
            if (HasLegacyLocalizationConflict())
            {
                _rootMenu.DropDownItems.Add(new ToolStripMenuItem(
                        "⚠ 检测到旧汉化插件；请停用它以免影响新版或第三方插件")
                {
                    Enabled = false
                });
                SafeLog("检测到旧汉化插件；本助手不会修改它，建议退出 Rhino 后手动停用");
            }
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());

            _chineseMenu = AddMenuItem(_rootMenu, "中文优先", () => SetMode(LocalizationMode.Chinese));
            _bilingualMenu = AddMenuItem(_rootMenu, "中英双语（推荐）",
                () => SetMode(LocalizationMode.Bilingual));
            _englishMenu = AddMenuItem(_rootMenu, "英文原版", () => SetMode(LocalizationMode.English));
            _englishTitleInChineseMenu = AddMenuItem(_rootMenu,
                "中文优先时标题同时显示英文",
                ToggleEnglishTitleInChineseMode);
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(_rootMenu, "当前电池中文说明", () => ShowCurrentHelp());
            // Clears the installed flag so aliases are recomputed. AddAliasIfMissing skips keys
            // already targeting a component, so a refresh adds only the missing ones.
            AddMenuItem(_rootMenu, "刷新中文搜索", () =>
            {
                _aliasesInstalled = false;
                InstallSearchAliases();
                MessageBox.Show("中文搜索别名已刷新。", TitleText,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            AddMenuItem(_rootMenu, "词库状态（本地安全）", ShowCatalogStatus);
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            // Uses the editor captured when the menu was built.
            AddMenuItem(_rootMenu, "重启 GH 界面（保留文档）", () =>
                GrasshopperUiRestarter.Restart(editor));
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            _rightClickHelpMenu = AddMenuItem(_rootMenu, "右键自动显示中文说明", ToggleRightClickHelp);
            _contextMenuLocalizationMenu = AddMenuItem(_rootMenu,
                "汉化电池右键菜单与帮助",
                ToggleContextMenus);
            _ribbonFlyoutMenu = AddMenuItem(_rootMenu,
                "汉化工具栏展开面板",
                ToggleRibbonFlyouts);
            _brandBadgeMenu = AddMenuItem(_rootMenu, "显示画布品牌角标", ToggleBrandBadge);
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(_rootMenu, "兼容性诊断", ShowDiagnostics);
            AddMenuItem(_rootMenu, "关于林老师", ShowAbout);
            UpdateMenu.Attach(_rootMenu);

            InsertRootMenu(editor, _rootMenu);
            UpdateMenuChecks();
            // Applies the loaded mode to the editor's own text right after the menu is built,
            // replacing the English forced during the pending state.
            UiTextTranslator.Apply(
                editor,
                Mode,
                LocalizeRibbonFlyouts);
        }

        /// <summary>
        /// Shows the restricted activation menu. It first removes learning-library entries, reuses
        /// an existing activation-only item, and removes and disposes any other variant.
        /// </summary>
        private static void EnsureActivationMenu()
        {
            LearningLibraryMenu.Restore();
            var editor = Instances.DocumentEditor;
            if (editor == null || editor.MainMenuStrip == null) return;

            var existingItem = editor.MainMenuStrip.Items[MenuName];
            if (existingItem != null)
            {
                _rootMenu = existingItem as ToolStripMenuItem;
                if (_rootMenu != null
                    && string.Equals(_rootMenu.Tag as string,
                        "ActivationOnly", StringComparison.Ordinal))
                {
                    return;
                }

                editor.MainMenuStrip.Items.Remove(existingItem);
                existingItem.Dispose();
                _rootMenu = null;
            }

            _rootMenu = new ToolStripMenuItem
            {
                Name = MenuName,
                Text = DisplayName + "（待授权）",
                Tag = "ActivationOnly"
            };
            _rootMenu.DropDownItems.Add(new ToolStripMenuItem(MenuCredit)
            {
                Enabled = false
            });
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(_rootMenu, "输入授权码…", ShowActivation);
            // Copies the machine request code to the clipboard. If the clipboard throws, the code
            // is shown in a message box instead.
            AddMenuItem(_rootMenu, "复制本机申请码", () =>
            {
                try
                {
                    Clipboard.SetText(ActivationService.GetMachineRequestCode());
                    MessageBox.Show("本机申请码已复制。", TitleText,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    MessageBox.Show(ActivationService.GetMachineRequestCode(), "本机申请码",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
            AddMenuItem(_rootMenu, "关于林老师", ShowAbout);
            UpdateMenu.Attach(_rootMenu);
            InsertRootMenu(editor, _rootMenu);
        }

        /// <summary>
        /// Same replace-or-reuse logic as EnsureActivationMenu, keyed on the "ConflictOnly" tag,
        /// with disabled guidance items instead of actions.
        /// </summary>
        private static void EnsureConflictMenu()
        {
            LearningLibraryMenu.Restore();
            var editor = Instances.DocumentEditor;
            if (editor == null || editor.MainMenuStrip == null) return;

            var existingItem = editor.MainMenuStrip.Items[MenuName];
            if (existingItem != null)
            {
                _rootMenu = existingItem as ToolStripMenuItem;
                if (_rootMenu != null
                    && string.Equals(_rootMenu.Tag as string,
                        "ConflictOnly", StringComparison.Ordinal))
                {
                    return;
                }

                editor.MainMenuStrip.Items.Remove(existingItem);
                existingItem.Dispose();
                _rootMenu = null;
            }

            _rootMenu = new ToolStripMenuItem
            {
                Name = MenuName,
                Text = DisplayName + "（旧插件冲突）",
                Tag = "ConflictOnly"
            };
            _rootMenu.DropDownItems.Add(new ToolStripMenuItem(MenuCredit)
            {
                Enabled = false
            });
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            _rootMenu.DropDownItems.Add(new ToolStripMenuItem(
                    "检测到 Glasses/MultilingualGH；为保护新版组件，本助手已暂停叠加")
            {
                Enabled = false
            });
            _rootMenu.DropDownItems.Add(new ToolStripMenuItem(
                    "请退出 Rhino，将旧 GHA 移出 Grasshopper Libraries 后再启动")
            {
                Enabled = false
            });
            _rootMenu.DropDownItems.Add(new ToolStripSeparator());
            AddMenuItem(_rootMenu, "兼容性诊断", ShowDiagnostics);
            AddMenuItem(_rootMenu, "关于林老师", ShowAbout);
            UpdateMenu.Attach(_rootMenu);
            InsertRootMenu(editor, _rootMenu);
        }

        private static void InsertRootMenu(GH_DocumentEditor editor, ToolStripMenuItem menu)
        {
            // The default position is index 6, or the end of a shorter strip. For example, with 4
            // items the menu goes at index 4.
            int insertAt = Math.Min(6, editor.MainMenuStrip.Items.Count);
            try
            {
                // Looks up the editor's help menu item by reflection. If it is found at index 5,
                // the menu goes at 6, just after it. Any reflection failure keeps the default
                // position.
                var helpProp = editor.GetType().GetProperty(
                    "mnuHelp",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic);
                var helpItem = helpProp == null
                    ? null
                    : helpProp.GetValue(editor, null) as ToolStripItem;
                int helpIndex = helpItem == null
                    ? -1
                    : editor.MainMenuStrip.Items.IndexOf(helpItem);
                if (helpIndex >= 0) insertAt = helpIndex + 1;
            }
            catch { }

            editor.MainMenuStrip.Items.Insert(insertAt, menu);
        }

        /// <summary>
        /// Wraps each click so an exception is logged instead of escaping the WinForms click
        /// handler.
        /// </summary>
        private static ToolStripMenuItem AddMenuItem(
            ToolStripMenuItem parent,
            string text,
            Action action)
        {
            var item = new ToolStripMenuItem(text);
            item.Click += (s, e) =>
            {
                try { action(); }
                catch (Exception exception) { SafeLog("菜单操作失败", exception); }
            };
            parent.DropDownItems.Add(item);
            return item;
        }

        /// <summary>
        /// Switches the display mode. Entering English restores the banner. Label layout is reset
        /// so sizes are recomputed, the choice is persisted, and editor text is reapplied. Dialogs
        /// and the command prompt are updated only while authorized, and the canvas is redrawn.
        /// </summary>
        private static void SetMode(LocalizationMode mode)
        {
            Mode = mode;
            if (mode == LocalizationMode.English)
                RunBestEffort(() => BannerStartupLocalization.Restore());
            NativeLabelRenderer.RestoreAndResetLayout(_canvas ?? Instances.ActiveCanvas);
            Instances.Settings.SetValue(ModeSettingKey, (int)mode);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
            UiTextTranslator.Apply(
                Instances.DocumentEditor,
                Mode,
                LocalizeRibbonFlyouts);
            if (_authorizedCanvasAttached)
            {
                DialogUiTranslator.Update(Mode);
                CommandPromptBridge.Update(
                    Mode,
                    () => _authorizedCanvasAttached);
            }
            Instances.RedrawCanvas();
        }

        /// <summary>
        /// Each toggle flips its property, persists it at once, and refreshes the check marks. The
        /// ribbon toggle also reapplies editor text so the change shows without a restart.
        /// </summary>
        private static void ToggleRibbonFlyouts()
        {
            LocalizeRibbonFlyouts = !LocalizeRibbonFlyouts;
            Instances.Settings.SetValue(
                RibbonFlyoutSettingKey,
                LocalizeRibbonFlyouts);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
            UiTextTranslator.Apply(
                Instances.DocumentEditor,
                Mode,
                LocalizeRibbonFlyouts);
        }

        private static void ToggleEnglishTitleInChineseMode()
        {
            ShowEnglishTitleInChineseMode = !ShowEnglishTitleInChineseMode;
            Instances.Settings.SetValue(
                EnglishTitleInChineseSettingKey,
                ShowEnglishTitleInChineseMode);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
            Instances.RedrawCanvas();
        }

        private static void ToggleContextMenus()
        {
            LocalizeContextMenus = !LocalizeContextMenus;
            Instances.Settings.SetValue(ContextMenuSettingKey, LocalizeContextMenus);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
            // Turning context-menu localization off detaches the translator at once. Turning it on
            // takes effect on the next right-click request.
            if (!LocalizeContextMenus)
                ContextMenuTranslator.Detach(_canvas ?? Instances.ActiveCanvas);
        }

        private static void ToggleBrandBadge()
        {
            ShowBrandBadge = !ShowBrandBadge;
            Instances.Settings.SetValue(BrandSettingKey, ShowBrandBadge);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
            Instances.RedrawCanvas();
        }

        /// <summary>
        /// Only the flag changes here; OnCanvasMouseUp reads it on the next right-click.
        /// </summary>
        private static void ToggleRightClickHelp()
        {
            ShowHelpOnRightClick = !ShowHelpOnRightClick;
            Instances.Settings.SetValue(RightClickSettingKey, ShowHelpOnRightClick);
            Instances.Settings.WritePersistentSettings();
            UpdateMenuChecks();
        }

        /// <summary>
        /// Reads all display settings. Until the marker key is true, the stored mode is overwritten
        /// with Chinese and the marker is set. Later loads honour whatever mode is stored.
        /// </summary>
        private static void LoadSettings()
        {
            // 0.2.5 起将英文优先改为中文优先。为避免升级后立即覆盖用户此前
            // 在 Rhino 设置中保存的英文偏好，只在首次应用该默认值时覆盖一次。
            bool chineseDefaultApplied = Instances.Settings.GetValue(
                ChineseDefault025SettingKey, false);
            if (!chineseDefaultApplied)
            {
                Mode = LocalizationMode.Chinese;
                try
                {
                    Instances.Settings.SetValue(ModeSettingKey, (int)Mode);
                    Instances.Settings.SetValue(ChineseDefault025SettingKey, true);
                    Instances.Settings.WritePersistentSettings();
                }
                catch (Exception exception)
                {
                    // If persisting fails, the marker stays false, so the next authorized attach
                    // forces Chinese again and retries the write.
                    SafeLog("Could not persist the 0.2.5 Chinese-first default; continuing with Chinese for this session.", exception);
                }
            }
            else
            {
                int mode = Instances.Settings.GetValue(
                    ModeSettingKey,
                    (int)LocalizationMode.Chinese);
                // An integer that is not a defined LocalizationMode, for example one written by
                // hand into the settings, falls back to Chinese.
                Mode = Enum.IsDefined(typeof(LocalizationMode), mode)
                    ? (LocalizationMode)mode
                    : LocalizationMode.Chinese;
            }
            ShowBrandBadge = Instances.Settings.GetValue(BrandSettingKey, true);
            ShowEnglishTitleInChineseMode = Instances.Settings.GetValue(
                EnglishTitleInChineseSettingKey, true);
            ShowHelpOnRightClick = Instances.Settings.GetValue(RightClickSettingKey, true);
            LocalizeContextMenus = Instances.Settings.GetValue(ContextMenuSettingKey, true);
            LocalizeRibbonFlyouts = Instances.Settings.GetValue(RibbonFlyoutSettingKey, true);
        }

        /// <summary>
        /// The menu fields may be null before the full menu is built, so each is checked. The
        /// English-title option is enabled only in Chinese mode.
        /// </summary>
        private static void UpdateMenuChecks()
        {
            if (_englishMenu != null) _englishMenu.Checked = Mode == LocalizationMode.English;
            if (_chineseMenu != null) _chineseMenu.Checked = Mode == LocalizationMode.Chinese;
            if (_bilingualMenu != null) _bilingualMenu.Checked = Mode == LocalizationMode.Bilingual;
            if (_englishTitleInChineseMenu != null)
            {
                _englishTitleInChineseMenu.Checked = ShowEnglishTitleInChineseMode;
                _englishTitleInChineseMenu.Enabled = Mode == LocalizationMode.Chinese;
            }
            if (_brandBadgeMenu != null) _brandBadgeMenu.Checked = ShowBrandBadge;
            if (_rightClickHelpMenu != null) _rightClickHelpMenu.Checked = ShowHelpOnRightClick;
            if (_contextMenuLocalizationMenu != null)
                _contextMenuLocalizationMenu.Checked = LocalizeContextMenus;
            if (_ribbonFlyoutMenu != null)
                _ribbonFlyoutMenu.Checked = LocalizeRibbonFlyouts;
        }

        /// <summary>
        /// Registers Chinese names and aliases from the catalog as component search aliases, once
        /// per install. Each proxy is wrapped separately so one failure does not stop the rest. The
        /// count covers only keys actually added, and the installed flag is set even when it is
        /// zero.
        /// </summary>
        private static void InstallSearchAliases()
        {
            if (_aliasesInstalled || Catalog == null) return;
            if (!Instances.IsComponentServer) return;
            int added = 0;
            var server = Instances.ComponentServer;
            foreach (var proxy in server.ObjectProxies)
            {
                try
                {
                    var translation = Catalog.Resolve(proxy);
                    if (translation == null || string.IsNullOrWhiteSpace(translation.ChineseName))
                        continue;

                    added += AddAliasIfMissing(server, translation.ChineseName, proxy.Guid);
                    if (translation.ChineseAliases != null)
                    {
                        foreach (var alias in translation.ChineseAliases)
                            added += AddAliasIfMissing(server, alias, proxy.Guid);
                    }
                }
                catch { }
            }
            _aliasesInstalled = true;
            SafeLog("已添加 " + added.ToString() + " 个中文搜索别名。");
        }

        /// <summary>
        /// Returns how many alias keys were added. When the server instance changes, the previous
        /// server's keys are removed first, and if any remain this call adds nothing. For example,
        /// if the alias splits into keys A and B and A already targets the component, only B is
        /// added and recorded, returning 1.
        /// </summary>
        private static int AddAliasIfMissing(GH_ComponentServer server, string alias, Guid target)
        {
            if (server == null || string.IsNullOrWhiteSpace(alias)) return 0;

            if (!ReferenceEquals(_aliasServer, server))
            {
                // GH_ComponentServer.SetAlias 会替换目标组件的全部独立
                // 别名。安装新中文别名前，先精确撤销本插件之前加入
                // 的键；其他 Grasshopper 加载项或 Rhino 自身的搜索
                // 别名不会被移除。若恢复未能安全完成，则拒绝叠加新
                // 别名，避免留下一半状态。
                RestoreSearchAliases();
                if (OwnedSearchAliases.Count != 0) return 0;
                _aliasServer = server;
            }

            int count = 0;
            foreach (var key in GH_Alias.StringToAlias(alias) ?? new string[0])
            {
                if (!server.AliasTargets(key).Contains(target))
                {
                    server.AddAlias(key, target);
                    HashSet<string> owned;
                    if (!OwnedSearchAliases.TryGetValue(target, out owned))
                    {
                        owned = new HashSet<string>(StringComparer.Ordinal);
                        OwnedSearchAliases.Add(target, owned);
                    }
                    owned.Add(key);
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Rebuilds each component's alias string without the keys recorded as added here, leaving
        /// other aliases in place. Entries that fail stay recorded for the next cleanup, and the
        /// server reference is released only once every entry is restored.
        /// </summary>
        private static void RestoreSearchAliases()
        {
            _aliasesInstalled = false;
            if (_aliasServer == null) return;

            foreach (var entry in OwnedSearchAliases.ToArray())
            {
                try
                {
                    var aliases = new List<string>(
                        GH_Alias.StringToAlias(
                            _aliasServer.GetAlias(entry.Key))
                        ?? new string[0]);
                    foreach (string owned in entry.Value) aliases.Remove(owned);
                    _aliasServer.SetAlias(
                        GH_Alias.AliasToString(aliases),
                        entry.Key);
                    OwnedSearchAliases.Remove(entry.Key);
                }
                catch (Exception exception)
                {
                    SafeLog("中文搜索别名恢复未完成，将在下次清理时重试", exception);
                }
            }

            if (OwnedSearchAliases.Count == 0) _aliasServer = null;
        }

        /// <summary>
        /// Prefers the object from the last mouse-down, then the first selected object. If neither
        /// exists, it asks the user to select a component.
        /// </summary>
        private static void ShowCurrentHelp()
        {
            IGH_DocumentObject target = _lastContextObject;
            if (target == null && _canvas != null && _canvas.Document != null)
                target = _canvas.Document.SelectedObjects().FirstOrDefault();
            if (target == null)
            {
                MessageBox.Show("请先选中或右键一个电池。", TitleText,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ShowHelp(target, true);
        }

        /// <summary>
        /// Reuses one help window and recreates it only after disposal. It is positioned only on
        /// first show, so a window the user moved keeps its place. activate decides whether it
        /// takes focus. Nothing happens without a catalog.
        /// </summary>
        internal static void ShowHelp(IGH_DocumentObject target, bool activate)
        {
            if (target == null || Catalog == null) return;
            if (_helpForm == null || _helpForm.IsDisposed) _helpForm = new HelpForm();
            _helpForm.UpdateTarget(target, Catalog, Mode);

            var editor = Instances.DocumentEditor;
            if (!_helpForm.Visible)
            {
                _helpForm.Show(editor);
                PositionHelpForm(editor, _helpForm);
            }
            if (activate)
            {
                _helpForm.BringToFront();
                _helpForm.Activate();
            }
        }

        /// <summary>
        /// Places the child near the owner's right edge and vertically centred, at least 60 pixels
        /// below the top. For example, owner Right 1600, child width 400 gives x 1176; owner Top
        /// 100, height 900, child height 500 gives y 100 + max(60, 200) = 300. Both values are
        /// clamped at 0.
        /// </summary>
        private static void PositionHelpForm(Form owner, Form child)
        {
            if (owner == null || child == null) return;
            int x = owner.Right - child.Width - 24;
            int y = owner.Top + Math.Max(60, (owner.Height - child.Height) / 2);
            child.Location = new System.Drawing.Point(Math.Max(0, x), Math.Max(0, y));
        }

        /// <summary>
        /// Builds a plain-text report of versions, settings, license and catalog counts. License
        /// details appear only for a valid license with a payload, and an empty expiry shows as
        /// permanent.
        /// </summary>
        private static void ShowDiagnostics()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(TitleText + " " + Branding.Version);
            builder.AppendLine(MenuCredit);
            builder.AppendLine();
            builder.AppendLine("Rhino: " + RhinoApp.Version);
            builder.AppendLine("Grasshopper: " + typeof(GH_Component).Assembly.GetName().Version);
            builder.AppendLine("运行时: " + Environment.Version);
            builder.AppendLine("显示模式: " + Mode.ToString());
            builder.AppendLine("中文优先标题附带英文: "
                               + (ShowEnglishTitleInChineseMode ? "开启" : "关闭"));
            builder.AppendLine("电池右键菜单与中文帮助: "
                               + (LocalizeContextMenus ? "开启" : "关闭"));
            builder.AppendLine("工具栏展开面板汉化: "
                               + (LocalizeRibbonFlyouts ? "开启" : "关闭"));
            builder.AppendLine("GH 界面重启状态: " + GrasshopperUiRestarter.LastStatus);
            builder.AppendLine("授权状态: " + (_license != null && _license.IsValid ? "有效" : "无效"));
            if (_license != null && _license.IsValid && _license.Payload != null)
            {
                builder.AppendLine("授权对象: " + _license.Payload.Customer);
                builder.AppendLine("授权编号: " + _license.Payload.LicenseId);
                builder.AppendLine("到期时间: " +
                                   (string.IsNullOrWhiteSpace(_license.Payload.ExpiresUtc)
                                        ? "永久"
                                        : _license.Payload.ExpiresUtc));
            }
            builder.AppendLine("词库版本: " + (Catalog == null ? "未加载" : Catalog.PackVersion));
            builder.AppendLine("词库条目: " + (Catalog == null ? 0 : Catalog.EntryCount));
            builder.AppendLine("总受控对象档案: " + (Catalog == null ? 0 : Catalog.ControlledObjectProfileCount));
            builder.AppendLine("批准插件程序集档案: " + (Catalog == null ? 0 : Catalog.ApprovedExtensionProfileCount));
            builder.AppendLine("哈希锁定 UserObject（已激活/词库）: " +
                               (Catalog == null
                                    ? "0/0"
                                    : Catalog.ActiveApprovedUserObjectCount + "/" +
                                      Catalog.ApprovedUserObjectProfileCount) +
                               "；端口: " +
                               (Catalog == null ? 0 : Catalog.ApprovedUserObjectTranslatedPortCount));
            builder.AppendLine("组件代理: " + (Instances.IsComponentServer
                ? Instances.ComponentServer.ObjectProxies.Count : 0));
            builder.AppendLine("组件加载异常: " + (Instances.IsComponentServer
                ? Instances.ComponentServer.LoadingExceptions.Count : 0));
            builder.AppendLine("旧汉化插件冲突: " + (HasLegacyLocalizationConflict()
                ? "已检测到（建议停用）" : "未检测到"));
            builder.AppendLine();
            builder.AppendLine("兼容策略：标准电池使用 GH 原生自适应显示并在绘制后恢复原名；"
                               + "不替换 GH 核心 DLL；不修改第三方 GHA、DLL 或 UserObject；"
                               + "不写入中文名称、数据或连接关系。");
            MessageBox.Show(builder.ToString(), "兼容性诊断",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Counts installed component proxies the catalog resolves, wrapping each one separately,
        /// and reports that count next to the catalog's own totals.
        /// </summary>
        private static void ShowCatalogStatus()
        {
            if (Catalog == null)
            {
                MessageBox.Show("词库尚未加载。Grasshopper 将继续使用英文界面。", "词库状态",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int matchingInstalled = 0;
            if (Instances.IsComponentServer)
            {
                foreach (var proxy in Instances.ComponentServer.ObjectProxies)
                {
                    try { if (Catalog.Resolve(proxy) != null) matchingInstalled++; }
                    catch { }
                }
            }

            var builder = new System.Text.StringBuilder();
            builder.AppendLine("词库版本：" + Catalog.PackVersion);
            builder.AppendLine("词库来源：" + Catalog.SourceDescription);
            builder.AppendLine("词条总数：" + Catalog.EntryCount);
            builder.AppendLine("总受控对象档案：" + Catalog.ControlledObjectProfileCount);
            builder.AppendLine("Rhino 8.25 官方精确身份：" + Catalog.OfficialVerifiedEntryCount);
            builder.AppendLine("批准扩展精确身份（含 OpenNest）："
                               + Catalog.ApprovedExtensionEntryCount);
            builder.AppendLine("批准扩展程序集档案：" + Catalog.ApprovedExtensionProfileCount);
            builder.AppendLine("哈希锁定 UserObject（已激活/词库）："
                               + Catalog.ActiveApprovedUserObjectCount + "/"
                               + Catalog.ApprovedUserObjectProfileCount
                               + "；端口 " + Catalog.ApprovedUserObjectTranslatedPortCount);
            builder.AppendLine("普通组件精确身份合计：" + Catalog.VerifiedEntryCount);
            builder.AppendLine("当前版本精确匹配：" + matchingInstalled);
            builder.AppendLine("无稳定身份、保持英文：" + Catalog.FailOpenEntryCount);
            builder.AppendLine();
            builder.AppendLine(
                "同步状态：本地词库；限时授权仅做三源 HTTPS 校时，永久授权不联网；"
                + "不连接账号、不修改 hosts/防火墙、不自动下载代码或词库。");
            builder.AppendLine(
                "已收录且身份完全匹配的第三方插件使用中文显示；未知、已更新或身份不符的组件"
                + "自动保留原始英文。更新词库请使用林老师发布的安装包。");
            MessageBox.Show(builder.ToString(), "词库状态（本地安全）",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A modal dialog owned by the editor, disposed by the using block when it closes.
        /// </summary>
        private static void ShowAbout()
        {
            using (var dialog = new AboutForm())
            {
                dialog.ShowDialog(Instances.DocumentEditor);
            }
        }

        /// <summary>
        /// Keeps a single modeless activation window. On LicenseAccepted it reruns AttachCanvas, so
        /// the new license goes through the normal background validation instead of being applied
        /// directly.
        /// </summary>
        private static void ShowActivation()
        {
            if (_activationForm != null && !_activationForm.IsDisposed)
            {
                if (!_activationForm.Visible)
                    _activationForm.Show(Instances.DocumentEditor);
                _activationForm.Activate();
                return;
            }

            _activationForm = new ActivationForm();
            _activationForm.LicenseAccepted += (s, e) =>
            {
                var canvas = _canvas ?? Instances.ActiveCanvas;
                if (canvas != null) AttachCanvas(canvas);
            };
            _activationForm.Show(Instances.DocumentEditor);
        }

        /// <summary>
        /// Drops the action for a null or disposed control, posts it when a handle exists, and
        /// otherwise runs it synchronously.
        /// </summary>
        private static void BeginInvoke(Control control, Action action)
        {
            if (control == null || control.IsDisposed) return;
            if (control.IsHandleCreated) control.BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// Reflection is used only on an exact GH_Canvas, so subclasses return null. It tries a
        /// "Tooltip" property and then a "_Tooltip" field, each required to be declared on
        /// GH_Canvas with exactly type GH_TooltipComponent. Any reflection error also returns null.
        /// </summary>
        private static GH_TooltipComponent ResolveCanvasTooltip(GH_Canvas canvas)
        {
            if (canvas == null || canvas.GetType() != typeof(GH_Canvas)) return null;

            try
            {
                const System.Reflection.BindingFlags bindingFlags =
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.DeclaredOnly;

                var property = typeof(GH_Canvas).GetProperty(
                    "Tooltip", bindingFlags);
                if (property != null
                    && property.DeclaringType == typeof(GH_Canvas)
                    && property.PropertyType == typeof(GH_TooltipComponent))
                {
                    return property.GetValue(canvas, null) as GH_TooltipComponent;
                }

                var field = typeof(GH_Canvas).GetField("_Tooltip", bindingFlags);
                if (field != null
                    && field.DeclaringType == typeof(GH_Canvas)
                    && field.FieldType == typeof(GH_TooltipComponent))
                {
                    return field.GetValue(canvas) as GH_TooltipComponent;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks loaded assemblies by name, then scans .gha files recursively under the roaming
        /// Grasshopper Libraries folder. A missing folder or any exception counts as no conflict.
        /// </summary>
        private static bool HasLegacyLocalizationConflict()
        {
            try
            {
                // 只把明确来自 Glasses/MultilingualGH 的文件或程序集视为旧插件，
                // 不使用宽泛的关键词匹配。
                foreach (System.Reflection.Assembly assembly
                    in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name = assembly.GetName().Name ?? string.Empty;
                    if (IsLegacyLocalizationAssemblyName(name))
                        return true;
                }

                string libraries = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData),
                    "Grasshopper",
                    "Libraries");
                if (!Directory.Exists(libraries)) return false;
                foreach (string path in Directory.EnumerateFiles(
                    libraries,
                    "*.gha",
                    SearchOption.AllDirectories))
                {
                    string file = Path.GetFileName(path);
                    if (IsLegacyLocalizationFileName(file)) return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Matches two exact names or a substring, all ignoring case. Null is treated as an empty
        /// name, which matches nothing.
        /// </summary>
        private static bool IsLegacyLocalizationAssemblyName(
            string assemblyName)
        {
            string name = assemblyName ?? string.Empty;
            return string.Equals(name, "Glasses",
                       StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "GHChinese",
                       StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("MultilingualGH",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The same rules applied to file names, with the exact names including the .gha extension.
        /// </summary>
        private static bool IsLegacyLocalizationFileName(string fileName)
        {
            string file = fileName ?? string.Empty;
            return string.Equals(file, "Glasses.gha",
                       StringComparison.OrdinalIgnoreCase)
                || string.Equals(file, "GHChinese.gha",
                       StringComparison.OrdinalIgnoreCase)
                || file.IndexOf("MultilingualGH",
                       StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Writes to the Rhino command line with the prefix, adding only the exception message and
        /// not the stack. Its own failures are swallowed, so catch blocks can call it freely.
        /// </summary>
        internal static void SafeLog(string message, Exception exception = null)
        {
            try
            {
                string text = exception == null ? string.Empty : "：" + exception.Message;
                RhinoApp.WriteLine(LogPrefix + message + text);
            }
            catch { }
        }
    }
}
