/*
 * Temporarily replaces the Name and NickName of visible Grasshopper objects, and of their
 * component ports, with translated or bilingual text around a canvas paint, then puts the
 * originals back. ApplyBeforePaint collects objects inside a padded viewport. It plans and applies
 * LabelReplacement records for each object and publishes them as one PaintSession.
 * RestoreAfterPaint, or a queued fallback carrying the session token, reverts them in reverse
 * order. All static state is guarded by SyncRoot and tied to one bound UI thread. Eligible stock
 * components also get an adaptive layout that grows multi-line port rows and shrinks port boxes.
 * That layout is cached by document and instance id, so unchanged components are not rebuilt on
 * every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Copies Chinese text into stock Grasshopper fields only for the current paint pass.
    /// The copied English remains the target's source of truth when the context or the
    /// replacement string changes, and the originals are restored as soon as painting ends.
    /// </summary>
    internal static class NativeLabelRenderer
    {
        /// <summary>
        /// Holds everything one prepared paint pass changed: the canvas, the token that ties it to
        /// its queued fallback restore, the thread that built it, and the per-object states in the
        /// order they were applied. Translations indexes those states by object, so
        /// ResolveForOverlay can return exactly the translation that was written during this pass.
        /// </summary>
        private sealed class PaintSession
        {
            public PaintSession(GH_Canvas canvas, long token, int threadId, IList<PaintObjectState> states)
            {
                Canvas = canvas;
                Token = token;
                ThreadId = threadId;
                States = states;
                // Keyed by reference identity rather than by any Equals override, so two distinct
                // objects never share an entry; a later state for the same target overwrites an
                // earlier one.
                Translations = new Dictionary<IGH_DocumentObject, ComponentTranslation>(
                    DocumentObjectReferenceComparer.Instance);
                foreach (PaintObjectState state in states)
                {
                    if (state != null && state.Target != null && state.Translation != null)
                    {
                        Translations[state.Target] = state.Translation;
                    }
                }
            }

            public GH_Canvas Canvas { get; private set; }

            public long Token { get; private set; }

            public int ThreadId { get; private set; }

            public IList<PaintObjectState> States { get; private set; }

            public IDictionary<IGH_DocumentObject, ComponentTranslation> Translations { get; private set; }

            /// <summary>
            /// Number of unforced RestorePending calls that are absorbed before the session is
            /// actually restored. ApplyBeforePaint adds two for each nested paint on the same
            /// canvas, and each unforced restore removes one.
            /// </summary>
            public int NestedRestoreSignals { get; set; }
        }

        /// <summary>
        /// Guards every static field below. It is held only for bookkeeping, never while labels are
        /// applied or restored or while layouts are rebuilt.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// The single session awaiting restore; at most one exists at a time, across all canvases.
        /// </summary>
        private static PaintSession _pendingSession;
        /// <summary>
        /// True from the moment preparation is claimed until the finally block of ApplyBeforePaint,
        /// so a re-entrant call returns without touching labels.
        /// </summary>
        private static bool _isPreparing;
        /// <summary>
        /// The canvas being prepared; the finally block clears the preparing flag only while this
        /// still refers to its own canvas.
        /// </summary>
        private static GH_Canvas _preparingCanvas;
        /// <summary>
        /// Managed id of the bound thread, where zero means unbound. Once it is set, calls from any
        /// other thread make no changes.
        /// </summary>
        private static int _uiThreadId;
        /// <summary>
        /// Incremented atomically for each session, so a fallback restore queued for an older
        /// session cannot restore a newer one.
        /// </summary>
        private static long _nextSessionToken;
        /// <summary>
        /// Cache of adaptive layouts keyed by document id plus instance id; it is pruned on lookup
        /// and emptied by RestoreAndResetLayout.
        /// </summary>
        private static readonly Dictionary<AdaptiveLayoutKey, AdaptiveLayoutState> AdaptiveLayouts =
            new Dictionary<AdaptiveLayoutKey, AdaptiveLayoutState>();
        /// <summary>
        /// Reflection handle for the private inner-bounds field of the stock component attributes;
        /// when it is null, multi-line row expansion is skipped.
        /// </summary>
        private static readonly FieldInfo ComponentInnerBoundsField = typeof(GH_ComponentAttributes)
            .GetField("m_innerBounds", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Compares document objects by reference and hashes them with the runtime identity hash,
        /// ignoring any Equals or GetHashCode override.
        /// </summary>
        private sealed class DocumentObjectReferenceComparer : IEqualityComparer<IGH_DocumentObject>
        {
            public static readonly DocumentObjectReferenceComparer Instance =
                new DocumentObjectReferenceComparer();

            public bool Equals(IGH_DocumentObject left, IGH_DocumentObject right)
            {
                return ReferenceEquals(left, right);
            }

            public int GetHashCode(IGH_DocumentObject value)
            {
                return value == null ? 0 : RuntimeHelpers.GetHashCode(value);
            }
        }

        /// <summary>
        /// Runs before a canvas paint. It exits early when the current thread cannot touch the
        /// canvas, when no document is open, when the mode is English, or when there is no catalog.
        /// Under the lock it claims preparation. Outside the lock it applies replacements to every
        /// object in the padded visible region, then publishes the collected states as a new
        /// session and queues a fallback restore.
        /// </summary>
        public static void ApplyBeforePaint(GH_Canvas canvas)
        {
            if (!CanMutateCanvasOnCurrentThread(canvas))
            {
                return;
            }
            if (canvas.Document == null
                || LocalizationRuntime.Mode == LocalizationMode.English
                || LocalizationRuntime.Catalog == null)
            {
                return;
            }

            // A pending session left from another canvas on this thread. It is restored before new
            // text is applied, so the new replacements record true originals rather than that
            // session's applied text.
            PaintSession staleSession = null;
            int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            lock (SyncRoot)
            {
                // The first thread to get here becomes the bound UI thread; any other thread
                // returns without changing labels.
                if (!BindUiThread(currentThreadId))
                {
                    return;
                }
                // GH_Canvas.OnPaint can be re-entered by Windows Forms. A repeated
                // PrePaint notification must not stack replacements or dispose an
                // unrelated pending session while this first pass is rendering.
                if (_isPreparing)
                {
                    return;
                }
                if (_pendingSession != null
                    && ReferenceEquals(_pendingSession.Canvas, canvas))
                {
                    // Begin a nested Grasshopper Paint call; the outermost restore waits
                    // until both calls return, including their resulting document events.
                    _pendingSession.NestedRestoreSignals += 2;
                    return;
                }
                // A pending session for a different canvas on this thread is detached while the
                // lock is held and restored below, outside the lock.
                if (_pendingSession != null
                    && _pendingSession.ThreadId == currentThreadId)
                {
                    staleSession = _pendingSession;
                    _pendingSession = null;
                }
                // Preparation is claimed while the lock is still held, so a nested paint on this
                // thread sees the flag and returns.
                _isPreparing = true;
                _preparingCanvas = canvas;
            }

            // Created before the try block, so the catch can abort whatever states were already
            // collected when a later object fails.
            List<PaintObjectState> states = new List<PaintObjectState>();
            try
            {
                RestoreSession(staleSession);

                RectangleF visibleRegion;
                if (!TryGetPaddedVisibleRegion(canvas, out visibleRegion))
                {
                    return;
                }

                // The objects are copied first, so the loop below does not enumerate the
                // document's own collection while labels and layouts change.
                List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
                foreach (IGH_DocumentObject documentObject in canvas.Document.Objects)
                {
                    objects.Add(documentObject);
                }
                foreach (IGH_DocumentObject documentObject in objects)
                {
                    if (!IsObjectInsideRegion(documentObject, visibleRegion))
                    {
                        continue;
                    }
                    PaintObjectState state = TryApplyObject(documentObject);
                    if (state != null)
                    {
                        states.Add(state);
                    }
                }
                // When nothing was applied, no session is created, so the matching
                // RestoreAfterPaint finds no session and does nothing.
                if (states.Count == 0)
                {
                    return;
                }

                // Interlocked gives each session a unique, increasing token.
                long token = System.Threading.Interlocked.Increment(ref _nextSessionToken);
                lock (SyncRoot)
                {
                    // A session that appeared during preparation makes this pass throw; the catch
                    // below then aborts every state applied in it.
                    if (_pendingSession != null)
                    {
                        throw new InvalidOperationException(
                            "A native-label paint session is already active.");
                    }
                    _pendingSession = new PaintSession(
                        canvas, token, currentThreadId, states);
                }
                // Queued after the lock is released. The fallback runs later on the canvas thread.
                // It is forced and carries this token, so it restores this session even when
                // nested signals remain, unless a normal restore already took it.
                ScheduleFallbackRestore(canvas, token);
            }
            catch (Exception ex)
            {
                // Preparation is all-or-nothing. A late component failure must never leave
                // earlier Chinese labels copied into Grasshopper after the current pass ends.
                AbortPaintStates(states);
                LocalizationRuntime.SafeLog(
                    "Native Chinese label preparation failed; original state was restored.", ex);
            }
            finally
            {
                // Only a call that set the flag reaches this finally block, because every early
                // return in ApplyBeforePaint happens before the try. The canvas check keeps it
                // from clearing a claim made for another canvas.
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_preparingCanvas, canvas))
                    {
                        _preparingCanvas = null;
                        _isPreparing = false;
                    }
                }
            }
        }

        /// <summary>
        /// Normal end-of-paint hook. It is unforced, so while nested paints have left signals it
        /// consumes one of them instead of restoring.
        /// </summary>
        public static void RestoreAfterPaint(GH_Canvas canvas)
        {
            RestorePending(canvas, null, false);
        }

        /// <summary>
        /// Returns the translation the current session applied to this exact object, when called on
        /// the session's canvas and thread. Otherwise it asks the catalog again, or returns null
        /// when there is no catalog. Using the session entry keeps an overlay consistent with the
        /// text already written into the object during this pass.
        /// </summary>
        internal static ComponentTranslation ResolveForOverlay(
            GH_Canvas canvas, IGH_DocumentObject documentObject)
        {
            if (documentObject == null) return null;
            lock (SyncRoot)
            {
                PaintSession session = _pendingSession;
                ComponentTranslation exact;
                if (session != null
                    && ReferenceEquals(session.Canvas, canvas)
                    && session.ThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId
                    && session.Translations.TryGetValue(documentObject, out exact))
                {
                    return exact;
                }
            }
            TranslationCatalog catalog = LocalizationRuntime.Catalog;
            return catalog == null ? null : catalog.Resolve(documentObject);
        }

        /// <summary>
        /// Restores any pending session regardless of nested signals, then rebuilds every cached
        /// adaptive layout. Called off the canvas thread, it queues itself onto that thread and
        /// returns.
        /// </summary>
        public static void RestoreAndResetLayout(GH_Canvas canvas)
        {
            if (!RunOnCanvasThreadIfRequired(canvas, () => RestoreAndResetLayout(canvas)))
            {
                return;
            }
            // Forced, so nested-paint signals do not defer this restore.
            RestorePending(canvas, null, true);
            RestoreAdaptiveLayouts(canvas);
        }

        /// <summary>
        /// Builds the text for a name or nickname. An empty translation, or English mode, returns
        /// the original untrimmed, or empty when it is null. Chinese mode, an empty English, or
        /// identical texts give the trimmed translation. Any other mode stacks the trimmed English
        /// over the translation with CRLF. Example: translation " T " and original "Area" give
        /// "Area" CRLF "T" in such a mode, and "T" in Chinese mode.
        /// </summary>
        internal static string ComposeDisplayText(
            string chinese, string original, LocalizationMode mode)
        {
            string translated = (chinese ?? string.Empty).Trim();
            string english = (original ?? string.Empty).Trim();
            if (translated.Length == 0 || mode == LocalizationMode.English)
            {
                return original ?? string.Empty;
            }
            if (mode == LocalizationMode.Chinese || english.Length == 0
                || string.Equals(translated, english, StringComparison.Ordinal))
            {
                return translated;
            }
            return english + "\r\n" + translated;
        }

        /// <summary>
        /// Port version of ComposeDisplayText. The English comes from fullEnglish, falling back to
        /// fallbackOriginal when fullEnglish trims to empty, and the English-mode result is also
        /// trimmed. Example: fullEnglish null, fallback " Geometry " and an empty translation give
        /// "Geometry" in every mode.
        /// </summary>
        internal static string ComposePortDisplayText(
            string chinese, string fullEnglish, string fallbackOriginal, LocalizationMode mode)
        {
            string translated = (chinese ?? string.Empty).Trim();
            string english = (fullEnglish ?? string.Empty).Trim();
            if (english.Length == 0)
            {
                english = (fallbackOriginal ?? string.Empty).Trim();
            }
            if (mode == LocalizationMode.English || translated.Length == 0)
            {
                return english.Length > 0 ? english : (fallbackOriginal ?? string.Empty);
            }
            if (mode == LocalizationMode.Chinese || english.Length == 0
                || string.Equals(translated, english, StringComparison.Ordinal))
            {
                return translated;
            }
            return english + "\r\n" + translated;
        }

        /// <summary>
        /// Reports whether a top-level parameter carries a nickname the user chose. The nickname
        /// must not be blank and must differ ordinally from the parameter's name, the translation's
        /// English name and every English alias. Such a nickname is kept when labels are replaced.
        /// </summary>
        internal static bool HasCustomStandaloneParameterNickname(
            IGH_DocumentObject documentObject, ComponentTranslation translation)
        {
            IGH_Param parameter = documentObject as IGH_Param;
            if (parameter == null || translation == null || documentObject.Attributes == null)
            {
                return false;
            }
            // Only top-level parameters can carry a user nickname that must be kept;
            // component ports are never treated as custom.
            try
            {
                if (!documentObject.Attributes.IsTopLevel)
                {
                    return false;
                }
            }
            catch
            {
                // Attributes that throw while reporting IsTopLevel are treated as carrying no
                // custom nickname.
                return false;
            }
            // Comparisons are ordinal, so a nickname differing from the name only in case counts
            // as custom.
            string nickName = parameter.NickName;
            if (string.IsNullOrWhiteSpace(nickName)
                || string.Equals(nickName, parameter.Name, StringComparison.Ordinal)
                || string.Equals(nickName, translation.EnglishName, StringComparison.Ordinal))
            {
                return false;
            }
            if (translation.EnglishAliases != null)
            {
                foreach (string alias in translation.EnglishAliases)
                {
                    if (string.Equals(nickName, alias, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Narrow a port's collision box to the width of its nickname text while
        // keeping at least a 9-unit target so it cannot disappear from the canvas.
        internal static RectangleF CompactPortBounds(
            RectangleF bounds, int textWidth, bool input)
        {
            // Non-finite or empty bounds are returned unchanged. Example: a box 40 wide with text
            // 20 wide asks for 23, so the box becomes 23 wide. Text 5 wide asks for max(9, 8) = 9.
            // An input keeps its left edge and an output keeps its right edge.
            if (!IsFiniteRectangle(bounds) || bounds.Width <= 0f || bounds.Height <= 0f)
            {
                return bounds;
            }
            // The width is at least 9 and never more than the original box width.
            float requested = Math.Max(9f, textWidth + 3f);
            float width = Math.Min(bounds.Width, requested);
            return input
                ? new RectangleF(bounds.Left, bounds.Top, width, bounds.Height)
                : new RectangleF(bounds.Right - width, bounds.Top, width, bounds.Height);
        }

        // Pad the visible canvas region so objects at its edges are still prepared.
        internal static RectangleF PaddedVisibleRegion(RectangleF visibleRegion, float zoom)
        {
            if (!IsFiniteRectangle(visibleRegion))
            {
                return RectangleF.Empty;
            }
            // A zero, negative or non-finite zoom counts as 1. Padding is 160 divided by zoom,
            // clamped to the range 24 to 2400. Zoom 1 gives 160, zoom 4 gives 40, zoom 10 gives
            // the floor of 24, and zoom 0.05 gives the cap of 2400 instead of 3200.
            float safeZoom = IsFinitePositive(zoom) ? zoom : 1f;
            float padding = Math.Max(24f, Math.Min(2400f, 160f / safeZoom));
            RectangleF padded = visibleRegion;
            padded.Inflate(padding, padding);
            // Inflating a very large region can overflow to infinity; such a result becomes empty,
            // which makes the caller skip the pass.
            return IsFiniteRectangle(padded) ? padded : RectangleF.Empty;
        }

        /// <summary>
        /// Resolves the object's translation and plans replacements for the object itself and, for
        /// a component, for each translated port, then applies them all. On any exception it undoes
        /// the panel display and the replacements, drops cached layout and forces a relayout. It
        /// then logs and returns null, so the caller simply leaves this object out of the session.
        /// </summary>
        private static PaintObjectState TryApplyObject(IGH_DocumentObject documentObject)
        {
            if (documentObject == null || documentObject.Attributes == null)
            {
                return null;
            }

            List<LabelReplacement> planned = new List<LabelReplacement>();
            bool adaptiveLayout = false;
            bool nativeExpandableLayout = false;
            IDisposable panelDisplay = null;
            try
            {
                // Returning null here plans nothing, so the object keeps its own text.
                ComponentTranslation translation = LocalizationRuntime.Catalog.Resolve(documentObject);
                if (translation == null || string.IsNullOrWhiteSpace(translation.ChineseName))
                {
                    return null;
                }

                // Groups, and top-level parameters with a user nickname, keep their nickname; only
                // their Name is replaced.
                AddReplacement(
                    planned,
                    documentObject,
                    translation.ChineseName,
                    translation.EnglishName,
                    HasCustomStandaloneParameterNickname(documentObject, translation)
                        || documentObject.GetType() == typeof(GH_Group));
                GH_Component component = documentObject as GH_Component;
                if (component != null)
                {
                    // Decided before planning the ports because it changes how port text is built:
                    // adaptive ports get composed, aligned nicknames, while the others get only
                    // the translation through AddReplacement.
                    adaptiveLayout = CanUseAdaptivePortLayout(component);
                    nativeExpandableLayout =
                        ExpandableComponentPorts.UsesNativeExpandableLayout(component);
                    PlanPorts(planned, component, translation, component.Params.Input, true,
                              adaptiveLayout);
                    PlanPorts(planned, component, translation, component.Params.Output, false,
                              adaptiveLayout);
                }
                if (planned.Count == 0)
                {
                    return null;
                }

                // Objects without an adaptive layout are laid out before their labels change.
                if (!adaptiveLayout && !nativeExpandableLayout)
                {
                    documentObject.Attributes.PerformLayout();
                }
                foreach (LabelReplacement replacement in planned)
                {
                    replacement.Apply();
                }
                // For these layouts, layout runs after the text is in place, so the measured rows
                // and boxes reflect the new text.
                if (adaptiveLayout || nativeExpandableLayout)
                {
                    EnsureAdaptiveLayout(component, planned);
                }
                // The panel display is changed last; its disposable is kept in the state so
                // Restore and Abort can undo it.
                panelDisplay = PanelDisplayTranslator.TryApply(documentObject, LocalizationRuntime.Mode);
                return new PaintObjectState(
                    documentObject, translation, planned, adaptiveLayout || nativeExpandableLayout,
                    panelDisplay);
            }
            catch (Exception ex)
            {
                // Undoes work in reverse order of application: panel display, then labels, then
                // the cached layout, and finally a forced relayout with the original text.
                if (panelDisplay != null)
                {
                    panelDisplay.Dispose();
                }
                RestoreReplacements(planned);
                if (adaptiveLayout || nativeExpandableLayout)
                {
                    RemoveAdaptiveLayoutState(documentObject);
                }
                RebuildObjectLayout(documentObject);
                LocalizationRuntime.SafeLog(
                    "One component could not prepare its native Chinese label.", ex);
                return null;
            }
        }

        /// <summary>
        /// Chooses each port's translation from the tutorial annotation resolver first, falling
        /// back to the catalog by translation, parameter, side and index. Ports without Chinese
        /// text are skipped.
        /// </summary>
        private static void PlanPorts(
            List<LabelReplacement> planned, GH_Component component, ComponentTranslation translation,
            IList<IGH_Param> parameters, bool input, bool adaptiveLayout)
        {
            for (int index = 0; index < parameters.Count; index++)
            {
                IGH_Param parameter = parameters[index];
                PortTranslation port = TutorialAnnotationTranslator.ResolvePort(
                    component, parameter, input, index, (int)LocalizationRuntime.Mode)
                    ?? LocalizationRuntime.Catalog.ResolvePortTranslation(translation, parameter, input, index);
                if (port == null || string.IsNullOrWhiteSpace(port.Chinese))
                {
                    continue;
                }
                // Adaptive ports get the composed display as their Name and the hair-space-aligned
                // version as their NickName.
                if (adaptiveLayout)
                {
                    // A blank Name falls back to NickName as the English basis for the composed
                    // text.
                    string originalEnglish = string.IsNullOrWhiteSpace(parameter.Name)
                        ? parameter.NickName
                        : parameter.Name;
                    string display = ComposePortDisplayText(
                        port.Chinese, port.English, originalEnglish,
                        LocalizationRuntime.Mode);
                    // Hair-space filler pads the shorter lines of the nickname only;
                    // the name keeps the unpadded text.
                    string padded = AlignPortDisplayLinesForNativePaint(
                        display, input, Grasshopper.Kernel.GH_FontServer.StandardAdjusted);
                    AddExplicitReplacement(planned, parameter, display, padded);
                }
                else
                {
                    // No reviewed English is passed for non-adaptive ports, so their current name
                    // and nickname supply the English part.
                    AddReplacement(planned, parameter, port.Chinese, null, false);
                }
            }
        }

        /// <summary>
        /// The Name is composed from the reviewed English, or from the current name when there is
        /// none. The NickName uses the reviewed English, else the current nickname, else the
        /// current name, unless preserveNickName keeps it unchanged. Example: name "Addition",
        /// nickname "A", no reviewed English and translation T. In Chinese mode both fields become
        /// T; in a stacking mode they become "Addition" CRLF T and "A" CRLF T.
        /// </summary>
        private static void AddReplacement(
            List<LabelReplacement> planned, IGH_InstanceDescription target,
            string chinese, string reviewedEnglish, bool preserveNickName)
        {
            if (target == null)
            {
                return;
            }
            string originalName = target.Name;
            string originalNickName = target.NickName;
            string fullEnglish = string.IsNullOrWhiteSpace(reviewedEnglish)
                ? originalName
                : reviewedEnglish;
            string appliedName = ComposeDisplayText(
                chinese, fullEnglish, LocalizationRuntime.Mode);
            string appliedNickName = preserveNickName ? originalNickName
                : ComposeDisplayText(
                    chinese,
                    string.IsNullOrWhiteSpace(reviewedEnglish)
                        ? (string.IsNullOrWhiteSpace(originalNickName)
                            ? originalName : originalNickName)
                        : reviewedEnglish,
                    LocalizationRuntime.Mode);
            AddExplicitReplacement(planned, target, appliedName, appliedNickName);
        }

        /// <summary>
        /// Records a replacement only when at least one field would actually change, so an object
        /// whose text already matches adds no entry.
        /// </summary>
        private static void AddExplicitReplacement(
            List<LabelReplacement> planned, IGH_InstanceDescription target,
            string appliedName, string appliedNickName)
        {
            if (target == null)
            {
                return;
            }
            string originalName = target.Name;
            string originalNickName = target.NickName;
            if (!string.Equals(originalName, appliedName, StringComparison.Ordinal)
                || !string.Equals(originalNickName, appliedNickName, StringComparison.Ordinal))
            {
                planned.Add(new LabelReplacement(
                    target, originalName, originalNickName, appliedName, appliedNickName));
            }
        }

        // Only components drawn by the stock component attributes, whose ports all use
        // the stock linked parameter attributes, receive the adaptive port layout.
        private static bool CanUseAdaptivePortLayout(GH_Component component)
        {
            // Exact type checks, so subclasses of the stock attributes are excluded.
            if (component == null
                || component.Attributes == null
                || component.Attributes.GetType() != typeof(GH_ComponentAttributes))
            {
                return false;
            }
            return HasOnlyStandardLinkedAttributes(component.Params.Input)
                && HasOnlyStandardLinkedAttributes(component.Params.Output);
        }

        /// <summary>
        /// A null parameter rejects the whole list; a parameter with no attributes is accepted.
        /// </summary>
        private static bool HasOnlyStandardLinkedAttributes(IList<IGH_Param> parameters)
        {
            foreach (IGH_Param parameter in parameters)
            {
                if (parameter == null)
                {
                    return false;
                }
                IGH_Attributes attributes = parameter.Attributes;
                if (attributes != null
                    && attributes.GetType() != typeof(GH_LinkedParamAttributes))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lays out a component with its new labels and caches the result. If the cached entry
        /// matches this component, its attributes, the label signature and the current geometry,
        /// the layout is not expired first. Otherwise it is expired and recomputed. Unless the
        /// measured geometry still equals the cached geometry, multi-line rows are expanded and
        /// port boxes compacted. The final geometry is stored for the next paint.
        /// </summary>
        private static void EnsureAdaptiveLayout(
            GH_Component component, IList<LabelReplacement> replacements)
        {
            string signature = BuildAdaptiveLayoutSignature(component, replacements);
            AdaptiveLayoutState adaptiveLayout = FindAdaptiveLayoutState(component);
            // Geometry as it stands before this pass's layout; it is compared with the cached
            // geometry to decide whether the cached layout is still in effect.
            GeometryFingerprint previousGeometry = GeometryFingerprint.Capture(component);
            bool geometryCanBeReused = adaptiveLayout != null
                && adaptiveLayout.Matches(component, signature)
                && previousGeometry != null
                && adaptiveLayout.Geometry != null
                && adaptiveLayout.Geometry.Matches(previousGeometry);
            // The document's modified flag is read before any layout, so the finally block can put
            // it back.
            GH_Document document = component.OnPingDocument();
            bool? originallyModified = document == null
                ? (bool?)null
                : document.IsModified;

            try
            {
                if (!geometryCanBeReused)
                {
                    // Expiring makes the following PerformLayout recompute from the new text; when
                    // the cached geometry still applies, this step is skipped.
                    component.Attributes.ExpireLayout();
                }
                component.Attributes.PerformLayout();
                GeometryFingerprint measuredGeometry = GeometryFingerprint.Capture(component);
                if (measuredGeometry == null)
                {
                    throw new InvalidOperationException(
                        "Translated component geometry could not be captured.");
                }
                // An unchanged refresh cannot add another compact pass: doing so would
                // change the layout signature and repeatedly rebuild the same document.
                bool reusedGeometry = geometryCanBeReused
                    && adaptiveLayout.Geometry.Matches(measuredGeometry);
                // The stock-attribute check is repeated because this method also runs for native
                // expandable components, which need not use the stock attributes.
                if (!reusedGeometry && CanUseAdaptivePortLayout(component))
                {
                    // Rows containing two or more lines must keep every line attached
                    // to its own parameter. Expand those rows first, then compact each
                    // port's collision box around its text.
                    ExpandMultilinePortRows(component);
                    CompactPortRows(component);
                    measuredGeometry =
                        GeometryFingerprint.Capture(component);
                    if (measuredGeometry == null)
                    {
                        throw new InvalidOperationException(
                            "Adjusted translated component geometry could not be captured.");
                    }
                }
                // Stored even when geometry was reused, so the cached signature and weak
                // references stay current.
                StoreAdaptiveLayoutState(
                    component,
                    new AdaptiveLayoutState(
                        component,
                        component.Attributes,
                        signature,
                        measuredGeometry));
            }
            finally
            {
                // Preserve the document's original modified flag so previewing
                // Chinese never forces a save.
                RestoreDocumentModifiedFlag(document, originallyModified);
            }
        }

        /// <summary>
        /// Grows the component's content box until the tallest multi-line input or output row fits,
        /// then lays out the ports and the outer bounds again from it. Components whose nicknames
        /// are all single-line, non-stock attributes and a missing reflection field leave the
        /// layout alone.
        /// </summary>
        private static void ExpandMultilinePortRows(GH_Component component)
        {
            GH_ComponentAttributes attributes = component == null
                ? null : component.Attributes as GH_ComponentAttributes;
            if (attributes == null || ComponentInnerBoundsField == null)
            {
                return;
            }

            float inputHeight = RequiredPortRowHeight(component.Params.Input);
            float outputHeight = RequiredPortRowHeight(component.Params.Output);
            if (inputHeight <= 0f && outputHeight <= 0f)
            {
                return;
            }

            // The internal content bounds drive grip placement and hit testing, so they
            // are updated before the parameters and the outer bounds are laid out again.
            RectangleF inner = attributes.ContentBox;
            RectangleF expanded = CalculateExpandedContentBounds(
                inner,
                inputHeight,
                component.Params.Input.Count,
                outputHeight,
                component.Params.Output.Count);
            // Growth within 0.01 units writes nothing into private state.
            if (RectangleNearlyEquals(inner, expanded))
            {
                return;
            }

            ComponentInnerBoundsField.SetValue(attributes, expanded);
            GH_ComponentAttributes.LayoutInputParams(component, expanded);
            GH_ComponentAttributes.LayoutOutputParams(component, expanded);
            attributes.Bounds = GH_ComponentAttributes.LayoutBounds(component, expanded);
        }

        /// <summary>
        /// Returns a content box tall enough for row height times count on each side, grown equally
        /// up and down so its centre stays put. Invalid input, empty boxes and growth of 0.01 or
        /// less return the box unchanged. Example: a box at Y 0 with height 40, with two input rows
        /// 30 high and no output rows, needs 60. The growth is 20, giving Y -10 and height 60.
        /// </summary>
        internal static RectangleF CalculateExpandedContentBounds(
            RectangleF innerBounds, float inputRowHeight, int inputCount,
            float outputRowHeight, int outputCount)
        {
            if (!IsFiniteRectangle(innerBounds)
                || innerBounds.Width <= 0f || innerBounds.Height <= 0f
                || inputCount < 0 || outputCount < 0)
            {
                return innerBounds;
            }

            float required = innerBounds.Height;
            if (IsFinitePositive(inputRowHeight) && inputCount > 0)
            {
                required = Math.Max(required, inputRowHeight * inputCount);
            }
            if (IsFinitePositive(outputRowHeight) && outputCount > 0)
            {
                required = Math.Max(required, outputRowHeight * outputCount);
            }
            if (!IsFinitePositive(required) || required <= innerBounds.Height + 0.01f)
            {
                return innerBounds;
            }

            float growth = required - innerBounds.Height;
            return new RectangleF(
                innerBounds.Left,
                innerBounds.Top - growth / 2f,
                innerBounds.Width,
                required);
        }

        /// <summary>
        /// Returns the row height needed by the tallest multi-line nickname, or 0 when every
        /// nickname has at most one line. Text height is the larger of the measured height and
        /// lines times font height, with 14 per line if that is not a positive finite value. Two is
        /// then added and the result rounded up. Example: 2 lines, font height 12, measured 20
        /// gives max(20, 24) + 2 = 26.
        /// </summary>
        private static float RequiredPortRowHeight(IList<IGH_Param> parameters)
        {
            float required = 0f;
            Font font = GH_FontServer.StandardAdjusted;
            foreach (IGH_Param parameter in parameters)
            {
                string text = parameter == null ? null : parameter.NickName;
                int lines = CountTextLines(text);
                if (lines <= 1)
                {
                    continue;
                }
                Size measured = GH_FontServer.MeasureString(text, font);
                float lineHeight = font == null ? 0f : font.Height;
                float textHeight = Math.Max(measured.Height, lines * lineHeight);
                if (!IsFinitePositive(textHeight))
                {
                    textHeight = lines * 14f;
                }
                required = Math.Max(
                    required,
                    (float)Math.Ceiling(textHeight + 2f));
            }
            return required;
        }

        /// <summary>
        /// Counts lines by their breaks, treating CRLF, a lone LF and a lone CR each as one break;
        /// null or empty text counts 0. Example: "a" CRLF "b" CR "c" gives 3.
        /// </summary>
        private static int CountTextLines(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            int lines = 1;
            for (int index = 0; index < text.Length; index++)
            {
                if (text[index] == '\n')
                {
                    lines++;
                }
                else if (text[index] == '\r')
                {
                    // A CR directly followed by LF is not counted here; the LF counts that break.
                    if (index + 1 >= text.Length || text[index + 1] != '\n')
                    {
                        lines++;
                    }
                }
            }
            return lines;
        }

        /// <summary>
        /// Compacts both sides together, and only when no parameter on either side shows a state
        /// tag.
        /// </summary>
        private static void CompactPortRows(GH_Component component)
        {
            // A temporary state/access grip is absent from Bounds in some states.
            // Preserve the original geometry rather than adjusting only visible peers.
            if (HasStateTags(component.Params.Input) || HasStateTags(component.Params.Output))
            {
                return;
            }
            CompactPortRows(component.Params.Input, true);
            CompactPortRows(component.Params.Output, false);
        }

        /// <summary>
        /// True when any parameter has state tags. A parameter whose StateTags throws also counts
        /// as tagged, so compaction is skipped.
        /// </summary>
        private static bool HasStateTags(IList<IGH_Param> parameters)
        {
            foreach (IGH_Param parameter in parameters)
            {
                try
                {
                    if (parameter != null && parameter.StateTags != null
                        && parameter.StateTags.Count > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shrinks each stock linked parameter's box to its widest nickname line. Other attribute
        /// types, and boxes that change by 0.01 or less, are left alone.
        /// </summary>
        private static void CompactPortRows(IList<IGH_Param> parameters, bool input)
        {
            foreach (IGH_Param parameter in parameters)
            {
                if (parameter == null || parameter.Attributes == null
                    || parameter.Attributes.GetType() != typeof(GH_LinkedParamAttributes))
                {
                    continue;
                }
                IGH_Attributes attributes = parameter.Attributes;
                RectangleF original = attributes.Bounds;
                // Measures the widest line of the nickname as it now stands, which for adaptive
                // ports already includes the hair-space padding.
                int textWidth = MeasurePortTextWidth(
                    parameter.NickName, GH_FontServer.StandardAdjusted);
                RectangleF compact = CompactPortBounds(original, textWidth, input);
                if (!RectangleNearlyEquals(original, compact))
                {
                    // Shrink the collision box and keep the pivot at its centre.
                    attributes.Bounds = compact;
                    attributes.Pivot = new PointF(
                        compact.Left + compact.Width / 2f, compact.Top + compact.Height / 2f);
                }
            }
        }

        /// <summary>
        /// Width of the widest line when the text is split on CRLF, LF or CR; null text is measured
        /// as an empty string.
        /// </summary>
        internal static int MeasurePortTextWidth(string text, Font font)
        {
            string[] lines = (text ?? string.Empty)
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            int width = 0;
            foreach (string line in lines)
            {
                width = Math.Max(width, GH_FontServer.StringWidth(line, font));
            }
            return width;
        }

        // Pad shorter lines with hair spaces so that every line reaches the width of the
        // widest one when Grasshopper paints the nickname. Inputs are padded on the
        // right, outputs on the left.
        internal static string AlignPortDisplayLinesForNativePaint(
            string text, bool input, Font font)
        {
            string[] lines = (text ?? string.Empty)
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None);
            // Single-line text, or a missing font, is returned unchanged, with null becoming
            // empty.
            if (lines.Length <= 1 || font == null)
            {
                return text ?? string.Empty;
            }

            int reference = 0;
            foreach (string line in lines)
            {
                reference = Math.Max(
                    reference, GH_FontServer.StringWidth(line, font));
            }
            // When every line measures zero wide, for example when all are empty, the text is
            // returned as it is.
            if (reference <= 0)
            {
                return text ?? string.Empty;
            }

            for (int index = 0; index < lines.Length; index++)
            {
                string candidate = lines[index];
                int currentWidth = GH_FontServer.StringWidth(candidate, font);
                if (currentWidth >= reference)
                {
                    continue;
                }

                string best = candidate;
                int stagnant = 0;
                // A single hair space may not advance the measured width; keep adding
                // them until the reference width is reached or the width stalls too often.
                for (int step = 0; step < 512; step++)
                {
                    string padded = input
                        ? best + "\u200A"
                        : "\u200A" + best;
                    int paddedWidth = GH_FontServer.StringWidth(padded, font);
                    // Stops before exceeding the widest line, so a padded line is never measured
                    // wider than the reference.
                    if (paddedWidth > reference)
                    {
                        break;
                    }
                    if (paddedWidth <= currentWidth)
                    {
                        stagnant++;
                        if (stagnant >= 8)
                        {
                            break;
                        }
                    }
                    else
                    {
                        stagnant = 0;
                    }

                    best = padded;
                    currentWidth = paddedWidth;
                    if (currentWidth == reference)
                    {
                        break;
                    }
                }
                lines[index] = best;
            }
            // Lines are rejoined with CRLF, whatever break originally separated them.
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Each coordinate and size may differ by up to 0.01 units.
        /// </summary>
        private static bool RectangleNearlyEquals(RectangleF first, RectangleF second)
        {
            return Math.Abs(first.X - second.X) <= 0.01f
                && Math.Abs(first.Y - second.Y) <= 0.01f
                && Math.Abs(first.Width - second.Width) <= 0.01f
                && Math.Abs(first.Height - second.Height) <= 0.01f;
        }

        /// <summary>
        /// Builds a key from the mode, attribute type, icon mode, component name and nickname, and
        /// each port's name, nickname, attribute type and measured nickname width. It also includes
        /// every replacement's four texts. Any change in these forces a full relayout in
        /// EnsureAdaptiveLayout.
        /// </summary>
        private static string BuildAdaptiveLayoutSignature(
            GH_Component component, IList<LabelReplacement> replacements)
        {
            StringBuilder builder = new StringBuilder(256);
            builder.Append((int)LocalizationRuntime.Mode).Append('|');
            AppendSignatureField(builder, component.Attributes.GetType().AssemblyQualifiedName);
            builder.Append((int)component.IconDisplayMode).Append('|');
            AppendSignatureField(builder, component.Name);
            AppendSignatureField(builder, component.NickName);
            AppendPortSignature(builder, component.Params.Input, 'I');
            AppendPortSignature(builder, component.Params.Output, 'O');
            foreach (LabelReplacement replacement in replacements)
            {
                AppendSignatureField(builder, replacement.OriginalName);
                AppendSignatureField(builder, replacement.OriginalNickName);
                AppendSignatureField(builder, replacement.AppliedName);
                AppendSignatureField(builder, replacement.AppliedNickName);
            }
            return builder.ToString();
        }

        private static void AppendPortSignature(
            StringBuilder builder, IList<IGH_Param> parameters, char side)
        {
            // The side letter and port count come first, so adding ports or moving them between
            // sides changes the signature.
            builder.Append(side).Append(parameters.Count).Append('|');
            foreach (IGH_Param parameter in parameters)
            {
                AppendSignatureField(builder, parameter == null ? null : parameter.Name);
                AppendSignatureField(builder, parameter == null ? null : parameter.NickName);
                AppendSignatureField(builder,
                    parameter == null || parameter.Attributes == null
                        ? null : parameter.Attributes.GetType().AssemblyQualifiedName);
                if (parameter != null)
                {
                    // The measured nickname width is included, so a change in text metrics also
                    // changes the signature.
                    builder.Append(GH_FontServer.StringWidth(
                        parameter.NickName ?? string.Empty,
                        GH_FontServer.StandardAdjusted));
                }
                builder.Append('|');
            }
        }

        /// <summary>
        /// Length-prefixed fields keep the signature unambiguous: "ab" then "c" gives 2:ab|1:c|,
        /// while "a" then "bc" gives 1:a|2:bc|.
        /// </summary>
        private static void AppendSignatureField(StringBuilder builder, string value)
        {
            string field = value ?? string.Empty;
            builder.Append(field.Length).Append(':').Append(field).Append('|');
        }

        /// <summary>
        /// Prunes entries whose component is no longer alive before looking up by document and
        /// instance id.
        /// </summary>
        private static AdaptiveLayoutState FindAdaptiveLayoutState(GH_Component component)
        {
            lock (SyncRoot)
            {
                PruneAdaptiveLayoutsNoLock();
                AdaptiveLayoutState state;
                return AdaptiveLayouts.TryGetValue(
                    AdaptiveLayoutKey.Create(component), out state) ? state : null;
            }
        }

        private static void StoreAdaptiveLayoutState(
            GH_Component component, AdaptiveLayoutState state)
        {
            lock (SyncRoot)
            {
                AdaptiveLayouts[AdaptiveLayoutKey.Create(component)] = state;
            }
        }

        /// <summary>
        /// Removes the entry under the object's current key. When that key finds nothing, it
        /// removes every entry whose weakly held target is this same object instead.
        /// </summary>
        private static void RemoveAdaptiveLayoutState(IGH_DocumentObject documentObject)
        {
            if (documentObject == null)
            {
                return;
            }
            lock (SyncRoot)
            {
                AdaptiveLayoutKey key = AdaptiveLayoutKey.Create(documentObject);
                if (AdaptiveLayouts.Remove(key))
                {
                    return;
                }
                List<AdaptiveLayoutKey> stale = new List<AdaptiveLayoutKey>();
                foreach (KeyValuePair<AdaptiveLayoutKey, AdaptiveLayoutState> pair in AdaptiveLayouts)
                {
                    if (pair.Value != null && ReferenceEquals(pair.Value.Target, documentObject))
                    {
                        stale.Add(pair.Key);
                    }
                }
                foreach (AdaptiveLayoutKey staleKey in stale)
                {
                    AdaptiveLayouts.Remove(staleKey);
                }
            }
        }

        /// <summary>
        /// Empties the cache under the lock, then rebuilds layout outside the lock. Only components
        /// that are still alive and still use the attributes that were measured are rebuilt.
        /// </summary>
        private static void RestoreAdaptiveLayouts(GH_Canvas canvas)
        {
            List<AdaptiveLayoutState> states;
            lock (SyncRoot)
            {
                states = new List<AdaptiveLayoutState>(AdaptiveLayouts.Values);
                AdaptiveLayouts.Clear();
            }
            foreach (AdaptiveLayoutState state in states)
            {
                GH_Component component = state == null ? null : state.Target as GH_Component;
                if (component != null && component.Attributes != null
                    && state.HasSameAttributes(component.Attributes))
                {
                    RebuildObjectLayout(component);
                }
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. Drops entries whose component is no longer alive.
        /// </summary>
        private static void PruneAdaptiveLayoutsNoLock()
        {
            if (AdaptiveLayouts.Count == 0)
            {
                return;
            }
            List<AdaptiveLayoutKey> dead = new List<AdaptiveLayoutKey>();
            foreach (KeyValuePair<AdaptiveLayoutKey, AdaptiveLayoutState> pair in AdaptiveLayouts)
            {
                if (pair.Value == null || pair.Value.Target == null)
                {
                    dead.Add(pair.Key);
                }
            }
            foreach (AdaptiveLayoutKey key in dead)
            {
                AdaptiveLayouts.Remove(key);
            }
        }

        /// <summary>
        /// Writes the flag back only when it was captured and now differs.
        /// </summary>
        private static void RestoreDocumentModifiedFlag(GH_Document document, bool? wasModified)
        {
            try
            {
                if (document != null
                    && wasModified.HasValue
                    && document.IsModified != wasModified.Value)
                {
                    document.IsModified = wasModified.Value;
                }
            }
            catch
            {
                // A disappearing document has no modified flag to restore.
            }
        }

        /// <summary>
        /// A failure reading the viewport, or an empty padded region, makes the caller skip this
        /// paint.
        /// </summary>
        private static bool TryGetPaddedVisibleRegion(GH_Canvas canvas, out RectangleF visibleRegion)
        {
            visibleRegion = RectangleF.Empty;
            try
            {
                visibleRegion = PaddedVisibleRegion(
                    canvas.Viewport.VisibleRegion,
                    canvas.Viewport.Zoom);
                return visibleRegion.Width > 0 && visibleRegion.Height > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// An object counts as visible when its finite bounds intersect the region, or when its
        /// pivot lies inside it, which also catches objects whose bounds are empty. Any exception
        /// counts as not visible.
        /// </summary>
        private static bool IsObjectInsideRegion(
            IGH_DocumentObject documentObject, RectangleF visibleRegion)
        {
            try
            {
                if (documentObject == null || documentObject.Attributes == null)
                {
                    return false;
                }
                RectangleF bounds = documentObject.Attributes.Bounds;
                return IsFiniteRectangle(bounds)
                    && (bounds.IntersectsWith(visibleRegion)
                        || visibleRegion.Contains(documentObject.Attributes.Pivot));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsFiniteRectangle(RectangleF rectangle)
        {
            return IsFinite(rectangle.X)
                && IsFinite(rectangle.Y)
                && IsFinite(rectangle.Width)
                && IsFinite(rectangle.Height);
        }

        private static bool IsFinitePositive(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Expires and reruns layout, then restores the document's modified flag; failures are
        /// swallowed.
        /// </summary>
        private static void RebuildObjectLayout(IGH_DocumentObject documentObject)
        {
            GH_Document document = null;
            bool? originallyModified = null;
            try
            {
                if (documentObject != null && documentObject.Attributes != null)
                {
                    document = documentObject.OnPingDocument();
                    if (document != null)
                    {
                        originallyModified = document.IsModified;
                    }
                    documentObject.Attributes.ExpireLayout();
                    documentObject.Attributes.PerformLayout();
                }
            }
            catch
            {
                // Redraw recovery is best-effort only.
            }
            finally
            {
                RestoreDocumentModifiedFlag(document, originallyModified);
            }
        }

        private static void ScheduleFallbackRestore(GH_Canvas canvas, long token)
        {
            try
            {
                // Without a live handle BeginInvoke cannot post, so the session waits for a normal
                // restore instead.
                if (canvas.IsDisposed || !canvas.IsHandleCreated)
                {
                    return;
                }
                // The token ties this fallback to this session only.
                canvas.BeginInvoke((Action)(() =>
                    RestorePending(canvas, token, true)));
            }
            catch
            {
                // If the canvas is being disposed, normal paint cleanup already owns state.
            }
        }

        /// <summary>
        /// Shared by the normal, forced and fallback restores. It does nothing off the bound
        /// thread, when there is no session, when the session belongs to another thread or canvas,
        /// or when the token names a different session. A null canvas skips the canvas and binding
        /// checks. An unforced call with nested signals left consumes one of them. Otherwise the
        /// session is detached under the lock and restored outside it.
        /// </summary>
        private static void RestorePending(
            GH_Canvas canvas, long? token, bool forceNestedRestore)
        {
            if (canvas != null && !IsBoundCanvasThread(canvas, true))
            {
                return;
            }
            PaintSession session;
            int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            lock (SyncRoot)
            {
                session = _pendingSession;
                if (session == null
                    || session.ThreadId != currentThreadId
                    || (canvas != null && !ReferenceEquals(canvas, session.Canvas))
                    || (token.HasValue && token.Value != session.Token))
                {
                    return;
                }
                if (!forceNestedRestore && session.NestedRestoreSignals > 0)
                {
                    session.NestedRestoreSignals--;
                    return;
                }
                _pendingSession = null;
            }
            RestoreSession(session);
        }

        private static void RestoreSession(PaintSession session)
        {
            if (session == null)
            {
                return;
            }
            RestorePaintStates(session.States);
        }

        /// <summary>
        /// Reverse order undoes the most recent application first. When two states changed the same
        /// field, the earliest original is what remains.
        /// </summary>
        private static void RestorePaintStates(IList<PaintObjectState> states)
        {
            if (states == null)
            {
                return;
            }
            for (int index = states.Count - 1; index >= 0; index--)
            {
                try
                {
                    // Each text field is restored only while it still holds the exact
                    // text this renderer applied to it.
                    states[index].Restore();
                }
                catch
                {
                    // Keep restoring remaining replacements even if one object has gone.
                }
            }
        }

        /// <summary>
        /// Unlike RestorePaintStates, this also drops cached layout and forces a relayout for each
        /// object, since preparation failed partway.
        /// </summary>
        private static void AbortPaintStates(IList<PaintObjectState> states)
        {
            if (states == null)
            {
                return;
            }
            for (int index = states.Count - 1; index >= 0; index--)
            {
                try
                {
                    states[index].Abort();
                }
                catch
                {
                    // Preserve the original failure path; per-object cleanup is best effort.
                }
            }
        }

        private static void RestoreReplacements(IList<LabelReplacement> replacements)
        {
            if (replacements == null)
            {
                return;
            }
            for (int index = replacements.Count - 1; index >= 0; index--)
            {
                try
                {
                    replacements[index].Restore();
                }
                catch
                {
                    // Keep restoring remaining replacements even if one parameter is gone.
                }
            }
        }

        /// <summary>
        /// Per-object record of one paint's changes: its label replacements, an optional panel
        /// display handle, and whether an adaptive layout was cached. Restore undoes only the panel
        /// and text, keeping the cached layout for the next paint. Abort also drops that cache and
        /// rebuilds the layout.
        /// </summary>
        private sealed class PaintObjectState
        {
            private readonly IGH_DocumentObject _target;
            private readonly ComponentTranslation _translation;
            private readonly IList<LabelReplacement> _replacements;
            private readonly bool _adaptiveLayout;
            private readonly IDisposable _panelDisplay;

            public PaintObjectState(
                IGH_DocumentObject target, ComponentTranslation translation,
                IList<LabelReplacement> replacements, bool adaptiveLayout)
                : this(target, translation, replacements, adaptiveLayout, null)
            {
            }

            public PaintObjectState(
                IGH_DocumentObject target, ComponentTranslation translation,
                IList<LabelReplacement> replacements, bool adaptiveLayout,
                IDisposable panelDisplay)
            {
                _target = target;
                _translation = translation;
                _replacements = replacements;
                _adaptiveLayout = adaptiveLayout;
                _panelDisplay = panelDisplay;
            }

            public IGH_DocumentObject Target
            {
                get { return _target; }
            }

            public ComponentTranslation Translation
            {
                get { return _translation; }
            }

            public void Restore()
            {
                if (_panelDisplay != null)
                {
                    _panelDisplay.Dispose();
                }
                RestoreReplacements(_replacements);
            }

            public void Abort()
            {
                if (_panelDisplay != null)
                {
                    _panelDisplay.Dispose();
                }
                RestoreReplacements(_replacements);
                if (_adaptiveLayout)
                {
                    RemoveAdaptiveLayoutState(_target);
                }
                RebuildObjectLayout(_target);
            }
        }

        /// <summary>
        /// Identifies a cached layout by document id and instance id instead of by reference. If
        /// reading an id throws, the ids read so far are kept and the rest stay empty.
        /// </summary>
        private struct AdaptiveLayoutKey : IEquatable<AdaptiveLayoutKey>
        {
            private readonly Guid _documentId;
            private readonly Guid _instanceId;

            private AdaptiveLayoutKey(Guid documentId, Guid instanceId)
            {
                _documentId = documentId;
                _instanceId = instanceId;
            }

            public static AdaptiveLayoutKey Create(IGH_DocumentObject documentObject)
            {
                Guid documentId = Guid.Empty;
                Guid instanceId = Guid.Empty;
                try
                {
                    if (documentObject != null)
                    {
                        instanceId = documentObject.InstanceGuid;
                        GH_Document document = documentObject.OnPingDocument();
                        if (document != null)
                        {
                            documentId = document.DocumentID;
                        }
                    }
                }
                catch
                {
                    // Fall back to whatever identifiers were read so far.
                }
                return new AdaptiveLayoutKey(documentId, instanceId);
            }

            public bool Equals(AdaptiveLayoutKey other)
            {
                return _documentId.Equals(other._documentId)
                    && _instanceId.Equals(other._instanceId);
            }

            public override bool Equals(object obj)
            {
                return obj is AdaptiveLayoutKey && Equals((AdaptiveLayoutKey)obj);
            }

            public override int GetHashCode()
            {
                // The common multiply-by-397 and XOR combination of the two GUID hashes.
                return _documentId.GetHashCode() * 397 ^ _instanceId.GetHashCode();
            }
        }

        /// <summary>
        /// Cached result of one adaptive layout. The component and its attributes are held weakly.
        /// Matches requires both to be the same live objects and the signature to be ordinally
        /// equal.
        /// </summary>
        private sealed class AdaptiveLayoutState
        {
            private readonly WeakReference _target;
            private readonly WeakReference _attributes;
            private readonly string _signature;

            public AdaptiveLayoutState(
                GH_Component target,
                IGH_Attributes attributes,
                string signature,
                GeometryFingerprint geometry)
            {
                _target = new WeakReference(target);
                _attributes = new WeakReference(attributes);
                _signature = signature ?? string.Empty;
                Geometry = geometry;
            }

            public object Target
            {
                get { return _target.Target; }
            }

            public GeometryFingerprint Geometry { get; private set; }

            public bool HasSameAttributes(IGH_Attributes attributes)
            {
                return ReferenceEquals(_attributes.Target, attributes);
            }

            public bool Matches(GH_Component component, string signature)
            {
                if (!ReferenceEquals(_target.Target, component)
                    || !ReferenceEquals(_attributes.Target, component.Attributes))
                {
                    return false;
                }
                return string.Equals(
                    _signature, signature ?? string.Empty, StringComparison.Ordinal);
            }
        }


        /// <summary>
        /// Records component and port geometry relative to the component pivot, so merely moving a
        /// component leaves its fingerprint unchanged. Capture returns null when anything throws or
        /// when any value is not finite. Matches requires equal lengths and compares values one by
        /// one within a 0.02 tolerance.
        /// </summary>
        private sealed class GeometryFingerprint
        {
            private readonly float[] _values;
            private const float Tolerance = 0.02f;

            private GeometryFingerprint(float[] values)
            {
                _values = values;
            }

            public static GeometryFingerprint Capture(GH_Component component)
            {
                try
                {
                    if (component == null || component.Attributes == null)
                    {
                        return null;
                    }

                    // Every offset recorded below is relative to this pivot.
                    PointF rootPivot = component.Attributes.Pivot;
                    List<float> values = new List<float>(32);
                    AddRectangle(values, component.Attributes.Bounds, rootPivot);
                    // The side markers -1 and 1 and the port counts keep input and output values
                    // from lining up with each other.
                    AddPortGeometry(values, component.Params.Input, rootPivot, -1);
                    AddPortGeometry(values, component.Params.Output, rootPivot, 1);
                    foreach (float value in values)
                    {
                        if (!IsFinite(value))
                        {
                            return null;
                        }
                    }
                    return new GeometryFingerprint(values.ToArray());
                }
                catch
                {
                    return null;
                }
            }

            public bool Matches(GeometryFingerprint other)
            {
                if (other == null || other._values == null || _values == null
                    || other._values.Length != _values.Length)
                {
                    return false;
                }
                for (int index = 0; index < _values.Length; index++)
                {
                    if (Math.Abs(_values[index] - other._values[index]) > Tolerance)
                    {
                        return false;
                    }
                }
                return true;
            }

            private static void AddPortGeometry(
                List<float> values, IList<IGH_Param> parameters,
                PointF rootPivot, float side)
            {
                values.Add(side);
                values.Add(parameters.Count);
                foreach (IGH_Param parameter in parameters)
                {
                    if (parameter == null || parameter.Attributes == null)
                    {
                        // A missing parameter adds one MaxValue instead of the twelve values a
                        // present one adds, so a change between the two alters the array.
                        values.Add(float.MaxValue);
                        continue;
                    }
                    IGH_Attributes attributes = parameter.Attributes;
                    AddRectangle(values, attributes.Bounds, rootPivot);
                    PointF pivot = attributes.Pivot;
                    values.Add(pivot.X - rootPivot.X);
                    values.Add(pivot.Y - rootPivot.Y);
                    AddGrip(values, attributes.HasInputGrip, attributes.InputGrip, rootPivot);
                    AddGrip(values, attributes.HasOutputGrip, attributes.OutputGrip, rootPivot);
                }
            }

            private static void AddRectangle(
                List<float> values, RectangleF bounds, PointF rootPivot)
            {
                values.Add(bounds.X - rootPivot.X);
                values.Add(bounds.Y - rootPivot.Y);
                values.Add(bounds.Width);
                values.Add(bounds.Height);
            }

            /// <summary>
            /// Always adds three values, the flag and then an offset or zeros, so every present
            /// parameter contributes the same count.
            /// </summary>
            private static void AddGrip(
                List<float> values, bool present, PointF grip, PointF rootPivot)
            {
                values.Add(present ? 1f : 0f);
                if (present)
                {
                    values.Add(grip.X - rootPivot.X);
                    values.Add(grip.Y - rootPivot.Y);
                }
                else
                {
                    values.Add(0f);
                    values.Add(0f);
                }
            }
        }

        /// <summary>
        /// True only for a live canvas with a created handle when called on its own UI thread; any
        /// exception while checking counts as false.
        /// </summary>
        private static bool CanMutateCanvasOnCurrentThread(GH_Canvas canvas)
        {
            try
            {
                return canvas != null
                    && !canvas.IsDisposed
                    && canvas.IsHandleCreated
                    && !canvas.InvokeRequired;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the caller may proceed now: for a null canvas, or on the canvas thread
        /// once that thread is the bound one. Off the canvas thread it posts the retry and returns
        /// false; failures also return false.
        /// </summary>
        private static bool RunOnCanvasThreadIfRequired(GH_Canvas canvas, Action retry)
        {
            if (canvas == null)
            {
                return true;
            }
            try
            {
                if (canvas.InvokeRequired)
                {
                    if (!canvas.IsDisposed && canvas.IsHandleCreated)
                    {
                        // The retry runs on the canvas thread and binds that thread
                        // before mutating any state.
                        canvas.BeginInvoke(retry);
                    }
                    return false;
                }
                return IsBoundCanvasThread(canvas, true);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when running on the canvas thread and that thread is the bound one, binding it
        /// first when nothing is bound yet and allowInitialBind is set.
        /// </summary>
        private static bool IsBoundCanvasThread(GH_Canvas canvas, bool allowInitialBind)
        {
            try
            {
                if (canvas == null || canvas.InvokeRequired)
                {
                    return false;
                }
                int currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                lock (SyncRoot)
                {
                    if (_uiThreadId == 0 && allowInitialBind)
                    {
                        _uiThreadId = currentThreadId;
                    }
                    return _uiThreadId == currentThreadId;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The caller must hold SyncRoot. Binds the first caller's thread, then accepts only that
        /// thread.
        /// </summary>
        private static bool BindUiThread(int currentThreadId)
        {
            if (_uiThreadId == 0)
            {
                _uiThreadId = currentThreadId;
            }
            return _uiThreadId == currentThreadId;
        }

        /// <summary>
        /// One object's temporary Name and NickName swap. Apply sets both fields; if either setter
        /// throws, it restores and rethrows the first error. Restore writes back only what this
        /// record still owns.
        /// </summary>
        private sealed class LabelReplacement
        {
            private readonly IGH_InstanceDescription _target;
            private readonly string _originalName;
            private readonly string _originalNickName;
            private readonly string _appliedName;
            private readonly string _appliedNickName;
            private bool _nameWasApplied;
            private bool _nickNameWasApplied;

            public LabelReplacement(
                IGH_InstanceDescription target,
                string originalName,
                string originalNickName,
                string appliedName,
                string appliedNickName)
            {
                _target = target;
                _originalName = originalName;
                _originalNickName = originalNickName;
                _appliedName = appliedName;
                _appliedNickName = appliedNickName;
            }

            public IGH_InstanceDescription Target
            {
                get { return _target; }
            }

            public string OriginalName
            {
                get { return _originalName; }
            }

            public string OriginalNickName
            {
                get { return _originalNickName; }
            }

            public string AppliedName
            {
                get { return _appliedName; }
            }

            public string AppliedNickName
            {
                get { return _appliedNickName; }
            }

            public void Apply()
            {
                Exception failure = null;
                // The flag is set before the setter runs, so Restore also checks a field whose
                // setter threw; the text comparison then decides whether anything is written back.
                _nameWasApplied = true;
                try
                {
                    _target.Name = _appliedName;
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                _nickNameWasApplied = true;
                try
                {
                    _target.NickName = _appliedNickName;
                }
                catch (Exception ex)
                {
                    if (failure == null)
                    {
                        failure = ex;
                    }
                }
                // Restoring before rethrowing reverts this record; the catch in TryApplyObject
                // then reverts the object's earlier replacements.
                if (failure != null)
                {
                    Restore();
                    throw failure;
                }
            }

            public void Restore()
            {
                RestoreName();
                RestoreNickName();
            }

            private void RestoreName()
            {
                if (!_nameWasApplied)
                {
                    return;
                }
                try
                {
                    // The object may have been deleted, renamed, or edited during the
                    // paint pass. In either case leave the newer object state untouched.
                    if (string.Equals(_target.Name, _appliedName, StringComparison.Ordinal))
                    {
                        _target.Name = _originalName;
                    }
                    // The flag is cleared even when the text no longer matches, so a second
                    // Restore does nothing. If reading or writing throws, the flag stays set and a
                    // later Restore tries again.
                    _nameWasApplied = false;
                }
                catch
                {
                    // Destroyed documents do not need their temporary display state restored.
                }
            }

            private void RestoreNickName()
            {
                if (!_nickNameWasApplied)
                {
                    return;
                }
                try
                {
                    // The object may have been deleted, renamed, or edited during the
                    // paint pass. In either case leave the newer object state untouched.
                    if (string.Equals(_target.NickName, _appliedNickName, StringComparison.Ordinal))
                    {
                        _target.NickName = _originalNickName;
                    }
                    // Same rule as for the name: cleared once checked, left set only when access
                    // throws.
                    _nickNameWasApplied = false;
                }
                catch
                {
                    // Destroyed documents do not need their temporary display state restored.
                }
            }
        }
    }
}
