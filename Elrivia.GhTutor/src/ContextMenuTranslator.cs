/*
 * Translates the captions and tooltips of Grasshopper's canvas right-click menus according to a
 * LocalizationMode, and puts the native English back when a menu closes, an item is clicked, or a
 * new request starts. Request and RequestBlankCanvas record one RequestContext in static fields,
 * apply it at once to every visible canvas menu, and repeat it on a short WinForms timer.
 * FindCanvasMenus finds the live menus through private ToolStripManager state. Each touched menu,
 * submenu and rename box gets a binding object in a weak table, and each changed item keeps its
 * first native text in OriginalTexts, which RestoreItems reads back. Deactivating the old request
 * before binding a new one keeps stale handlers inert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// All state is static, so the whole class holds at most one current request (_request). Menus
    /// refreshed through RefreshNativeMenu carry their own RequestContext outside that field.
    /// </summary>
    internal static class ContextMenuTranslator
    {
        /// <summary>
        /// Keys are compared against Normalize output: lower case, '&amp;' removed, and trailing
        /// '.' or '…' stripped. That is why "bake" matches a "&amp;Bake..." caption. The colon in
        /// "input:" and "output:" survives Normalize, so it stays part of the key. Values are
        /// passed through ComposeMenuText, so the mode decides whether the English is kept.
        /// </summary>
        private static readonly Dictionary<string, string> ExactTranslations =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "preview", "预览" },
                { "enabled", "启用" },
                { "enable", "启用" },
                { "disable", "禁用" },
                { "parallel computing", "并行计算" },
                { "bake", "烘焙…" },
                { "wire display", "连线显示" },
                { "default", "默认" },
                { "faint", "淡显" },
                { "hidden", "隐藏" },
                { "reverse", "反转" },
                { "flatten", "扁平化" },
                { "graft", "接枝" },
                { "simplify", "简化路径" },
                { "reparameterize", "重新参数化" },
                { "clear values", "清除数据" },
                { "internalise data", "内置化数据" },
                { "internalize data", "内置化数据" },
                { "extract parameter", "提取参数" },
                { "disconnect", "断开连接" },
                { "disconnect all", "断开全部连接" },
                { "disconnect selected", "断开选中连接" },
                { "input:", "输入端：" },
                { "output:", "输出端：" },
                { "expression", "表达式" },
                { "expression editor", "表达式编辑器" },
                { "principal", "设为主项" },
                { "runtime remarks", "运行提示" },
                { "further remarks not shown", "还有更多提示未显示…" },
                { "runtime warnings", "运行警告" },
                { "further warnings not shown", "还有更多警告未显示…" },
                { "runtime errors", "运行错误" },
                { "further errors not shown", "还有更多错误未显示…" },
                { "help", "帮助…" }
            };

        /// <summary>
        /// Matched ordinally against the item's full native tooltip, so case, spacing and the final
        /// period must match exactly. This table is consulted only after ExactToolTipTranslations
        /// has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> ParameterToolTipTranslations =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "All incoming wires are drawn using the default Grasshopper style", "使用 Grasshopper 默认样式显示所有输入连线" },
                { "All incoming wires are drawn as faint lines", "淡显所有输入连线" },
                { "All incoming wires are Not drawn unless selected", "仅在选中时显示输入连线" },
                { "Flatten all data in this parameter into a single list", "将此参数的所有数据合并为单个列表" },
                { "Graft all data in this parameter", "将此参数的每项数据分别放入独立分支" },
                { "Reverse the order of all lists in this parameter", "反转此参数中每个列表的数据顺序" },
                { "Simplify the data in this parameter by removing all redundant path elements", "移除此参数数据路径中的冗余层级" },
                { "Make volatile data permanent and disconnect all sources", "将当前临时数据保存到此参数中，并断开所有输入连接" },
                { "Change this input into a regular parameter.", "将此输入端改为普通参数。" },
                { "Output data will be structured using standard logic.", "输出数据将按标准逻辑组织。" },
                { "Change this input into a principal parameter.", "将此输入端设为主参数。" },
                { "Output data will be structured based on this parameter.", "输出数据将按此参数的结构组织。" }
            };

        /// <summary>
        /// Checked before ParameterToolTipTranslations. A hit is combined with the English tooltip
        /// according to the mode in TranslateItems.
        /// </summary>
        private static readonly Dictionary<string, string> ExactToolTipTranslations =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Assign all available processors to this component.", "为此电池分配所有可用处理器进行并行计算。" },
                { "Click to copy remark text to clipboard.", "点击可将提示文字复制到剪贴板。" },
                { "Click to copy warning text to clipboard.", "点击可将警告文字复制到剪贴板。" },
                { "Click to copy error text to clipboard.", "点击可将错误文字复制到剪贴板。" }
            };

        /// <summary>
        /// Keyed by a parameter's TypeName, ignoring case. British and American spellings map to
        /// the same value. Used by TranslateRuntimeTypeName, TranslateOfficialDataType and, through
        /// it, TranslateType.
        /// </summary>
        private static readonly Dictionary<string, string> TypeTranslations =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Aligned Dimension", "对齐标注" },
                { "Angular Dimension", "角度标注" },
                { "Annotation Arrow Settings", "注释箭头设置" },
                { "Arc", "圆弧" },
                { "Arc Length Dimension", "弧长标注" },
                { "Arrow Type", "箭头类型" },
                { "Atom", "原子" },
                { "Block Instance", "块实例" },
                { "Boolean", "布尔值" },
                { "Box", "盒体" },
                { "Brep", "多重曲面" },
                { "Circle", "圆" },
                { "Colour", "颜色" },
                { "Color", "颜色" },
                { "Colour Gradient", "颜色渐变" },
                { "Color Gradient", "颜色渐变" },
                { "Colour Stop", "颜色节点" },
                { "Color Stop", "颜色节点" },
                { "Complex", "复数" },
                { "Coordinate Mask", "坐标掩码" },
                { "Culture", "区域文化" },
                { "Curve", "曲线" },
                { "Data", "数据" },
                { "Diameter Dimension", "直径标注" },
                { "Dimension Settings", "标注设置" },
                { "Display Attributes", "显示属性" },
                { "Display Colour", "显示颜色" },
                { "Display Color", "显示颜色" },
                { "Display Mode", "显示模式" },
                { "Domain", "一维区间" },
                { "Domain²", "二维区间" },
                { "Drafting Attributes", "制图属性" },
                { "Earth Location", "地理位置" },
                { "Expression", "表达式" },
                { "Expression Variant", "表达式变量" },
                { "Extrusion", "挤出体" },
                { "Field", "场" },
                { "Font", "字体" },
                { "Generic Data", "通用数据" },
                { "Geometry", "几何体" },
                { "Goo", "通用数据" },
                { "Group", "组" },
                { "Guid", "全局唯一标识符" },
                { "Hatch", "填充图案" },
                { "Hatch Line", "填充图案线" },
                { "Integer", "整数" },
                { "Interval", "区间" },
                { "Layout Viewport", "图纸视口" },
                { "Leader", "引线" },
                { "Leader Settings", "引线设置" },
                { "Light", "灯光" },
                { "Line", "直线" },
                { "Linear Dimension", "线性标注" },
                { "Linetype", "线型" },
                { "Location", "位置" },
                { "Loft Options", "放样选项" },
                { "Material", "材质" },
                { "Matrix", "矩阵" },
                { "Mesh", "网格" },
                { "Mesh face", "网格面" },
                { "Mesh Parameter", "网格参数" },
                { "MeshParameters", "网格参数" },
                { "Model Action", "模型操作" },
                { "Model Annotation Style", "模型标注样式" },
                { "Model Block Definition", "模型块定义" },
                { "Model Content", "模型内容" },
                { "Model Environment", "模型环境" },
                { "Model Hatch Pattern", "模型填充图案" },
                { "Model Layer", "模型图层" },
                { "Model Linetype", "模型线型" },
                { "Model Material", "模型材质" },
                { "Model Mesher Settings", "模型网格划分设置" },
                { "Model Object", "模型对象" },
                { "Model Texture", "模型纹理" },
                { "Model Viewport", "模型视口" },
                { "Number", "数值" },
                { "Object Material", "对象材质" },
                { "Ordinate Dimension", "坐标标注" },
                { "Plane", "平面" },
                { "Path", "数据路径" },
                { "Point", "点" },
                { "Point Cloud", "点云" },
                { "Predicate", "谓词" },
                { "Print Colour", "打印颜色" },
                { "Print Color", "打印颜色" },
                { "Print Width", "打印线宽" },
                { "Quad meshing settings", "四边网格设置" },
                { "Radial Centermark", "圆心标记" },
                { "Radial Dimension", "半径标注" },
                { "Rectangle", "矩形" },
                { "Render Attributes", "渲染属性" },
                { "Rotated Dimension", "旋转标注" },
                { "Sample", "样本" },
                { "Shader", "着色器" },
                { "SubD", "细分曲面" },
                { "Surface", "曲面" },
                { "Symbol Display", "符号显示" },
                { "Text", "文本" },
                { "Text Dot", "文字点" },
                { "Text Entity", "文字实体" },
                { "Text Pattern", "文本匹配模式" },
                { "Text Settings", "文字设置" },
                { "Time", "时间" },
                { "Timed numbers", "带时间数值" },
                { "Tolerance Settings", "公差设置" },
                { "Transform", "变换" },
                { "Twisted Box", "扭曲盒体" },
                { "Unit System", "单位系统" },
                { "Units Settings", "单位设置" },
                { "Value", "数值" },
                { "Vector", "向量" },
                { "View", "视图" },
                { "Visibility Attributes", "可见性属性" }
            };

        /// <summary>
        /// The first native caption, tooltip and availability of every item this class has
        /// rewritten. An entry's presence marks an item as changed. Items with no entry are left
        /// alone by RestoreItems. The weak table lets entries vanish with the items themselves.
        /// </summary>
        private static readonly ConditionalWeakTable<ToolStripItem, OriginalText> OriginalTexts =
            new ConditionalWeakTable<ToolStripItem, OriginalText>();
        /// <summary>
        /// The DropDownOpening and DropDownItemClicked handlers attached to a submenu item, with
        /// the request they were created for, so they can be detached exactly.
        /// </summary>
        private static readonly ConditionalWeakTable<ToolStripMenuItem, DropDownBinding> DropDownBindings =
            new ConditionalWeakTable<ToolStripMenuItem, DropDownBinding>();
        /// <summary>
        /// The rename text boxes whose text was replaced, with the data needed to restore them.
        /// </summary>
        private static readonly ConditionalWeakTable<ToolStripTextBox, NameEditorBinding> NameEditorBindings =
            new ConditionalWeakTable<ToolStripTextBox, NameEditorBinding>();
        /// <summary>
        /// Grasshopper's private rename handler, located by name and signature. If it is not found
        /// the field is null. CreateOfficialNameTextChangedHandler then returns null, and
        /// ResolveMenuTarget and NativeMenuObject can no longer match a rename box.
        /// </summary>
        private static readonly MethodInfo OfficialNameTextChangedMethod =
            typeof(GH_DocumentObject).GetMethod(
                "Menu_NameItemTextChanged",
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new[] { typeof(object), typeof(EventArgs) },
                null);
        /// <summary>
        /// The protected Component.Events property, which exposes the EventHandlerList used to read
        /// handlers registered on a ToolStrip item.
        /// </summary>
        private static readonly PropertyInfo ComponentEventsProperty =
            typeof(System.ComponentModel.Component).GetProperty(
                "Events",
                BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Every static event-key field found for the text-changed event.
        /// TryGetTextChangedInvocationList reads them all because the field name varies.
        /// </summary>
        private static readonly FieldInfo[] ToolStripTextChangedEventKeyFields = ResolveToolStripTextChangedEventKeyFields();
        private static readonly FieldInfo ToolStripTextChangedEventKeyField =
            ToolStripTextChangedEventKeyFields.Length == 0 ? null : ToolStripTextChangedEventKeyFields[0];
        /// <summary>
        /// Links each bound ContextMenuStrip to its MenuBinding. Weak so a discarded menu does not
        /// stay alive through this table.
        /// </summary>
        private static readonly ConditionalWeakTable<ContextMenuStrip, MenuBinding> MenuBindings =
            new ConditionalWeakTable<ContextMenuStrip, MenuBinding>();
        /// <summary>
        /// Strong companion to MenuBindings. A ConditionalWeakTable cannot be enumerated, and
        /// RestoreBoundMenus needs the list of menus it must put back. A menu stays referenced here
        /// until RestoreAndUnbindMenu removes it.
        /// </summary>
        private static readonly HashSet<ContextMenuStrip> BoundMenus = new HashSet<ContextMenuStrip>();
        /// <summary>
        /// The Name of the injected help item. It is used to find it, skip it while translating,
        /// and remove it when restoring.
        /// </summary>
        private const string ChineseHelpItemName = "ElriviaGhTutorChineseHelp";
        /// <summary>
        /// With PassIntervalMilliseconds this gives up to 12 passes, roughly 480 ms after a
        /// request. During that time newly shown menus are still caught.
        /// </summary>
        private const int MaximumPasses = 12;
        private const int PassIntervalMilliseconds = 40;
        /// <summary>
        /// These statics mirror the current request. _passes counts timer ticks for it and is reset
        /// by every request. The three Reported flags limit logging to one message per category for
        /// the life of the process.
        /// </summary>
        private static System.Windows.Forms.Timer _timer;
        private static RequestContext _request;
        private static int _requestSequence;
        private static GH_Canvas _canvas;
        private static IGH_DocumentObject _target;
        private static ComponentTranslation _translation;
        private static bool _trustedOfficialParameter;
        private static Action _showChineseHelp;
        private static int _passes;
        private static bool _enabled;
        private static bool _managerUnavailableReported;
        private static bool _operationFailureReported;
        private static bool _helpFailureReported;

        /// <summary>
        /// A null name is looked up as an empty string and finds nothing. Any unmatched name, null
        /// included, is returned unchanged rather than replaced by null.
        /// </summary>
        internal static string TranslateRuntimeTypeName(string original)
        {
            string translated;
            return TypeTranslations.TryGetValue(original ?? string.Empty, out translated) ? translated : original;
        }

        /// <summary>
        /// Entry point for a right-click on a document object. The try/catch routes every failure
        /// to FailOpenRequest, which drops all state and restores menus.
        /// </summary>
        public static void Request(
            GH_Canvas canvas,
            IGH_DocumentObject target,
            LocalizationMode mode,
            bool enabled,
            Action showChineseHelp)
        {
            try
            {
                RequestCore(canvas, target, mode, enabled, showChineseHelp);
            }
            catch (Exception ex)
            {
                // A fault must never escape to Grasshopper's WinForms message loop.
                FailOpenRequest(ex);
            }
        }

        /// <summary>
        /// Entry point for a right-click on empty canvas. It has the same failure handling as
        /// Request.
        /// </summary>
        public static void RequestBlankCanvas(GH_Canvas canvas, LocalizationMode mode, bool enabled)
        {
            try
            {
                RequestBlankCanvasCore(canvas, mode, enabled);
            }
            catch (Exception ex)
            {
                FailOpenRequest(ex);
            }
        }

        /// <summary>
        /// When localisation is on and the mode equals the runtime mode, a visible group menu is
        /// handled first through TryRefreshGroupMenu. It returns without disturbing the current
        /// request or timer. Otherwise the pattern of RequestCore follows, with no target and the
        /// blank-canvas flag set.
        /// </summary>
        private static void RequestBlankCanvasCore(GH_Canvas canvas, LocalizationMode mode, bool enabled)
        {
            if (enabled
                && mode != LocalizationMode.Off
                && mode == LocalizationRuntime.Mode
                && canvas != null)
            {
                foreach (ContextMenuStrip candidateMenu in FindCanvasMenus(canvas))
                {
                    if (TryRefreshGroupMenu(candidateMenu, canvas)) return;
                }
            }

            StopTimer();
            DeactivateCurrentRequest();
            RestoreBoundMenus();

            // Unlike RequestCore, no target is required here, because a blank-canvas menu belongs
            // to no object.
            bool active = enabled
                && mode != LocalizationMode.Off
                && canvas != null
                && !canvas.IsDisposed;
            // Each request gets the next sequence number. Bindings compare requests by reference,
            // not by this number.
            RequestContext request = new RequestContext(
                ++_requestSequence,
                canvas,
                null,
                null,
                false,
                null,
                active,
                mode,
                true);
            _request = request;
            _canvas = canvas;
            _target = null;
            _showChineseHelp = null;
            _translation = null;
            _trustedOfficialParameter = false;
            _enabled = active;
            _passes = 0;
            // The first pass runs synchronously. The timer is started only for an active request,
            // so an inactive one is stored but never applied.
            ApplyVisibleMenus(request);
            if (active) StartRetryTimer();
        }

        /// <summary>
        /// Clears the previous request, resolves the target in the catalog, builds a new
        /// RequestContext, publishes it in the static fields, and starts the retry timer.
        /// </summary>
        private static void RequestCore(
            GH_Canvas canvas,
            IGH_DocumentObject target,
            LocalizationMode mode,
            bool enabled,
            Action showChineseHelp)
        {
            // Never leak one target's timer or menu override into another.
            StopTimer();
            // Marking the old request inactive first makes every handler and closure that still
            // holds it return early. Only then are the old menus restored and unbound.
            DeactivateCurrentRequest();
            RestoreBoundMenus();

            ComponentTranslation translation = null;
            bool trustedOfficialParameter = false;
            // A catalog failure is logged once and leaves translation null and the
            // official-parameter flag false. The request still proceeds, but catalog-based
            // captions, connection labels and the injected help item are not produced.
            try
            {
                TranslationCatalog catalog = LocalizationRuntime.Catalog;
                translation = catalog == null || target == null
                    ? null
                    : catalog.Resolve(target);
                trustedOfficialParameter = catalog != null
                    && target != null
                    && catalog.IsTrustedOfficialParameter(target);
            }
            catch (Exception ex)
            {
                ReportOperationFailure("右键菜单身份校验失败，已保留 Grasshopper 原始英文", ex);
            }
            // An object menu needs a target, so a null target yields an inactive request that
            // ApplyVisibleMenus ignores.
            bool active = enabled
                && mode != LocalizationMode.Off
                && canvas != null
                && !canvas.IsDisposed
                && target != null;
            RequestContext request = new RequestContext(
                ++_requestSequence,
                canvas,
                target,
                translation,
                trustedOfficialParameter,
                showChineseHelp,
                active,
                mode,
                false);
            _request = request;
            _canvas = canvas;
            _target = target;
            _showChineseHelp = showChineseHelp;
            _translation = translation;
            _trustedOfficialParameter = trustedOfficialParameter;
            _enabled = active;
            _passes = 0;

            // Grasshopper constructs the concrete ContextMenuStrip after its own MouseDown
            // code. The first pass commonly runs before that menu exists; later passes update
            // whichever canvas menu instances are visible for this request.
            ApplyVisibleMenus(request);
            // An inactive request is still kept in _request, so later timer ticks or Detach see it
            // and do nothing with its menus.
            if (!active) return;

            StartRetryTimer();
        }

        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, the same thread as the menus. If it
        /// cannot be created, only the synchronous first pass will have run.
        /// </summary>
        private static void StartRetryTimer()
        {
            try
            {
                _timer = new System.Windows.Forms.Timer { Interval = PassIntervalMilliseconds };
                _timer.Tick += OnTimerTick;
                _timer.Start();
            }
            catch (Exception ex)
            {
                StopTimer();
                ReportOperationFailure("右键菜单延迟检测不可用，已保留 Grasshopper 原始英文", ex);
            }
        }

        /// <summary>
        /// Restores and unbinds everything the current request touched, then clears all request
        /// statics. Calls for any other canvas are ignored.
        /// </summary>
        public static void Detach(GH_Canvas canvas)
        {
            // Only the currently observed canvas owns the process-wide menu override. A delayed
            // action or late user input must not clear or rewrite a later tab's request.
            if (canvas != null && canvas == _canvas)
            {
                DeactivateCurrentRequest();
                RestoreBoundMenus();
                RestoreVisibleMenus(canvas);
                StopTimer();
                _request = null;
                _canvas = null;
                _target = null;
                _translation = null;
                _trustedOfficialParameter = false;
                _showChineseHelp = null;
                _enabled = false;
            }
        }

        /// <summary>
        /// The pass runs before the stop check, so the twelfth tick is still applied. The timer
        /// also stops as soon as the request is gone, inactive, or its canvas disposed.
        /// </summary>
        private static void OnTimerTick(object sender, EventArgs e)
        {
            _passes++;
            RequestContext request = _request;
            ApplyVisibleMenus(request);
            if (_passes >= MaximumPasses || request == null || !request.IsActive || request.Canvas == null || request.Canvas.IsDisposed)
                StopTimer();
        }

        /// <summary>
        /// The field is cleared before anything else, so a failure below cannot leave a
        /// half-stopped timer published. Each step has its own try so a failed Stop still detaches
        /// and disposes.
        /// </summary>
        private static void StopTimer()
        {
            System.Windows.Forms.Timer timer = _timer;
            _timer = null;
            if (timer == null) return;
            try { timer.Stop(); }
            catch (Exception ex) { ReportOperationFailure("右键菜单计时器停止失败，已继续安全清理", ex); }
            try { timer.Tick -= OnTimerTick; }
            catch (Exception ex) { ReportOperationFailure("右键菜单计时器事件解绑失败，已继续安全清理", ex); }
            try { timer.Dispose(); }
            catch (Exception ex) { ReportOperationFailure("右键菜单计时器释放失败，已继续安全清理", ex); }
        }

        /// <summary>
        /// Overload that applies whatever request is current.
        /// </summary>
        private static void ApplyVisibleMenus()
        {
            ApplyVisibleMenus(_request);
        }

        /// <summary>
        /// Group menus are refreshed independently of the request. A blank-canvas menu is
        /// translated once. An object menu is translated again on every pass, which is harmless
        /// because TranslateItems always starts from the captured native text. Re-running also
        /// picks up items Grasshopper adds late.
        /// </summary>
        private static void ApplyVisibleMenus(RequestContext request)
        {
            if (request == null || !request.IsActive || !request.Enabled) return;
            GH_Canvas canvas = request.Canvas;
            if (canvas == null || canvas.IsDisposed) return;
            foreach (ContextMenuStrip menu in FindCanvasMenus(canvas))
            {
                try
                {
                    if (TryRefreshGroupMenu(menu, canvas)) continue;
                    // A blank-canvas menu is translated only once per request.
                    MenuBinding existing;
                    if (request.IsBlankCanvas
                        && MenuBindings.TryGetValue(menu, out existing)
                        && ReferenceEquals(existing.Request, request))
                    {
                        continue;
                    }

                    BindMenu(menu, request);
                    if (request.IsBlankCanvas)
                    {
                        // When CanvasCommandTranslator offers no changes for this menu, the
                        // binding just made is removed again and nothing stays altered.
                        if (!TranslateBlankCanvasMenu(menu, request)) RestoreAndUnbindMenu(menu, null);
                    }
                    else
                    {
                        TranslateItems(menu.Items, true, request);
                    }
                }
                catch (Exception ex)
                {
                    // Runtime menus are assembled and backed by container-specific objects.
                    // Any unforeseen shape change must fail closed and keep Grasshopper responsive.
                    RestoreAndUnbindMenu(menu, null);
                    ReportOperationFailure("右键菜单动态生成发生变化，已恢复 Grasshopper 原始菜单", ex);
                }
            }
        }

        /// <summary>
        /// Restores every visible menu of the canvas, whether or not it is still listed in
        /// BoundMenus.
        /// </summary>
        private static void RestoreVisibleMenus(GH_Canvas canvas)
        {
            foreach (ContextMenuStrip menu in FindCanvasMenus(canvas))
                RestoreAndUnbindMenu(menu, null);
        }

        /// <summary>
        /// IsActive is shared by reference with every binding and handler built for the request, so
        /// this single assignment silences them all.
        /// </summary>
        private static void DeactivateCurrentRequest()
        {
            RequestContext request = _request;
            if (request != null) request.IsActive = false;
        }

        /// <summary>
        /// Copies the set to an array first because RestoreAndUnbindMenu removes each menu from
        /// BoundMenus while the loop runs.
        /// </summary>
        private static void RestoreBoundMenus()
        {
            try
            {
                ContextMenuStrip[] menus = new ContextMenuStrip[BoundMenus.Count];
                BoundMenus.CopyTo(menus);
                for (int i = 0; i < menus.Length; i++) RestoreAndUnbindMenu(menus[i], null);
            }
            catch (Exception ex)
            {
                // A menu that has already been closed or disposed must not block the next
                // request. Drop the temporary handles and preserve Grasshopper's menu.
                BoundMenus.Clear();
                ReportOperationFailure("旧右键菜单清理失败，已清空临时状态并保留原生菜单", ex);
            }
        }

        /// <summary>
        /// Drops all request state and restores bound menus. Unlike Detach it does not scan the
        /// visible menus again, since FindCanvasMenus itself could be what failed.
        /// </summary>
        private static void FailOpenRequest(Exception exception)
        {
            StopTimer();
            DeactivateCurrentRequest();
            RestoreBoundMenus();
            _request = null;
            _canvas = null;
            _target = null;
            _translation = null;
            _trustedOfficialParameter = false;
            _showChineseHelp = null;
            _enabled = false;
            ReportOperationFailure("右键菜单汉化请求失败，已回退为 Grasshopper 原始英文", exception);
        }

        /// <summary>
        /// The live menu list comes from the private ToolStripManager.ToolStrips property (under
        /// Mono, the private toolstrips field). It is
        /// filtered to Grasshopper's own canvas menu type by assembly and full name, not disposed,
        /// visible, and opened from this canvas. On failure an empty list is returned and the
        /// failure is logged once.
        /// </summary>
        private static IEnumerable<ContextMenuStrip> FindCanvasMenus(GH_Canvas canvas)
        {
            List<ContextMenuStrip> menus = new List<ContextMenuStrip>();
            try
            {
                PropertyInfo toolStrips = typeof(ToolStripManager).GetProperty(
                    "ToolStrips", BindingFlags.NonPublic | BindingFlags.Static);
                IList all = toolStrips == null ? null : toolStrips.GetValue(null, null) as IList;
                // Mono has no such property: it keeps the live strips as weak references in its
                // private static "toolstrips" field.
                FieldInfo monoStrips = toolStrips == null ? typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static) : null;
                // The Mono field is looked up only when the .NET property is absent. When found,
                // it replaces the list with the targets of its weak references.
                if (monoStrips != null && monoStrips.GetValue(null) is IList references)
                {
                    all = new List<object>();
                    // A collected weak reference becomes null and then fails the ContextMenuStrip
                    // test below.
                    foreach (object reference in references) all.Add(reference is WeakReference weak ? weak.Target : null);
                }
                if (all == null)
                {
                    ReportManagerUnavailable();
                    return menus;
                }
                // Only visible, undisposed Grasshopper canvas menus opened from this very canvas
                // pass. Menus of other canvases and other WinForms strips are never touched.
                for (int i = 0; i < all.Count; i++)
                    if (all[i] is ContextMenuStrip menu
                        && menu.GetType().Assembly == typeof(GH_Canvas).Assembly
                        && string.Equals(menu.GetType().FullName, "Grasshopper.GUI.Canvas.GH_CanvasMenuStrip", StringComparison.Ordinal)
                        && !menu.IsDisposed && menu.Visible && ReferenceEquals(menu.SourceControl, canvas))
                        menus.Add(menu);
            }
            catch (Exception ex)
            {
                // Logged once. Menus already collected before the exception are still returned.
                if (!_managerUnavailableReported)
                {
                    _managerUnavailableReported = true;
                    LocalizationRuntime.SafeLog("右键菜单接口不可用，已保留 Grasshopper 原始英文", ex);
                }
            }
            return menus;
        }

        /// <summary>
        /// Shares its once-only flag with the catch in FindCanvasMenus, so a missing API is
        /// reported once whichever path notices it.
        /// </summary>
        private static void ReportManagerUnavailable()
        {
            if (_managerUnavailableReported) return;
            _managerUnavailableReported = true;
            LocalizationRuntime.SafeLog("右键菜单接口不可用，已保留 Grasshopper 原始英文", null);
        }

        /// <summary>
        /// Which blank-canvas items change, and to what text, is decided entirely by
        /// CanvasCommandTranslator. A false result tells ApplyVisibleMenus to restore the menu. A
        /// null entry in the list throws, and that catch also restores the menu.
        /// </summary>
        private static bool TranslateBlankCanvasMenu(ContextMenuStrip menu, RequestContext request)
        {
            if (menu == null || request == null || !request.IsActive || !request.IsBlankCanvas) return false;
            List<CanvasCommandTranslator.CanvasMenuTextChange> changes;
            if (!CanvasCommandTranslator.TryGetBlankCanvasMenuChanges(request.Canvas, menu, request.Mode, out changes))
                return false;
            for (int i = 0; i < changes.Count; i++)
            {
                CanvasCommandTranslator.CanvasMenuTextChange change = changes[i];
                ToolStripMenuItem item = change == null ? null : change.Item;
                if (item == null) throw new InvalidOperationException("空白画布菜单白名单返回了无效菜单项。");
                // Capture the original caption before the first write.
                OriginalTexts.GetValue(item, key => new OriginalText(key));
                item.Text = change.Text;
            }
            return true;
        }

        /// <summary>
        /// Overload that uses the current request or, when there is none, a fallback context in
        /// Chinese mode built from the static fields.
        /// </summary>
        private static void TranslateItems(ToolStripItemCollection items, bool root)
        {
            RequestContext request = _request ?? new RequestContext(0, _canvas, _target, _translation, _trustedOfficialParameter, _showChineseHelp, true);
            TranslateItems(items, root, request);
        }

        /// <summary>
        /// Walks one item collection and rewrites each item's text and tooltip from its captured
        /// native values. It binds submenus so late-filled ones are translated when opened, and
        /// recurses into submenus. On the root level it also resolves the menu's real target,
        /// handles the rename box at index 0, and adds the Chinese help item beside the native Help
        /// item.
        /// </summary>
        private static void TranslateItems(ToolStripItemCollection items, bool root, RequestContext request)
        {
            if (items == null || request == null || !request.IsActive) return;
            if (root)
            {
                // MenuTarget may switch from the clicked component to one of its ports, so all
                // later lookups in this walk use the port.
                request.MenuTarget = ResolveMenuTarget(items, request.Target);
            }
            ToolStripMenuItem help = null;
            for (int i = 0; i < items.Count; i++)
            {
                ToolStripTextBox nameEditor = items[i] as ToolStripTextBox;
                // Only the first root item is treated as the rename box. Text boxes elsewhere fall
                // into the hosted-control branch below, because ToolStripTextBox derives from
                // ToolStripControlHost.
                if (root && i == 0 && nameEditor != null)
                {
                    TranslateDefaultNameEditor(nameEditor, request);
                    continue;
                }

                ToolStripMenuItem item = items[i] as ToolStripMenuItem;
                ToolStripControlHost hosted = items[i] as ToolStripControlHost;
                if (hosted != null)
                {
                    DialogUiTranslator.TranslateMenuControl(hosted.Control, request.Mode);
                    continue;
                }
                // The injected help item is skipped so its Chinese caption is never captured as
                // native text.
                if (item == null || string.Equals(item.Name, ChineseHelpItemName, StringComparison.Ordinal)) continue;
                // Runtime remark, warning and error entries are left to
                // RuntimeMessageMenuTranslator. When it handles an item, nothing here records or
                // changes it.
                if (RuntimeMessageMenuTranslator.TryRefreshItem(item, request.Mode)) continue;

                // GetValue stores a snapshot only on the first visit. Every later pass translates
                // from that native text, never from an already translated caption, so a bilingual
                // caption is not translated a second time.
                OriginalText original = OriginalTexts.GetValue(item, key => new OriginalText(key));
                string normalizedText = Normalize(original.Text);
                string special;
                // Object-specific translations from SpecialContextMenuTranslations take priority
                // over the Help, connection and table rules below.
                if (SpecialContextMenuTranslations.TryTranslate(request.MenuTarget, original.Text, request.Mode, out special))
                {
                    item.Text = special;
                }
                else if (root && normalizedText == "help")
                {
                    // Keep Grasshopper's native Help command in place.
                    // A Chinese sibling guarantees that the native action remains reachable.
                    help = item;
                    // The native Help item keeps its Click handler and identity. Only its caption
                    // and tooltip are replaced, and RestoreItems puts them back.
                    item.Text = "Grasshopper 原生帮助…";
                    item.ToolTipText = "打开 Grasshopper 自带的原生帮助";
                }
                else
                {
                    // Connection rows are tried before the general table. A null or blank result
                    // leaves the caption exactly as it currently is.
                    string connection = TranslateConnectionItem(item, original.Text, request);
                    string text = connection ?? TranslateText(original.Text, request);
                    if (!string.IsNullOrWhiteSpace(text)) item.Text = text;
                }

                string specialToolTip;
                if (SpecialContextMenuTranslations.TryTranslateToolTip(request.MenuTarget, original.ToolTipText, request.Mode, out specialToolTip))
                {
                    item.ToolTipText = specialToolTip;
                }
                else
                {
                    string toolTip;
                    // Fixed display and conduit controls explain Grasshopper behavior, not a
                    // particular component parameter. Keep these exact native captions in the
                    // selected language mode. Component/parameter explanations stay conservative.
                    if (ExactToolTipTranslations.TryGetValue(original.ToolTipText ?? string.Empty, out toolTip)
                        || ParameterToolTipTranslations.TryGetValue(original.ToolTipText ?? string.Empty, out toolTip))
                    {
                        // For example, in Bilingual mode the tooltip becomes the Chinese text, a
                        // blank line, then a labelled copy of the English. English mode writes the
                        // native tooltip back unchanged, and any other mode uses the Chinese
                        // alone.
                        item.ToolTipText = request.Mode == LocalizationMode.Bilingual
                            ? toolTip + "\r\n\r\n英文：" + original.ToolTipText
                            : request.Mode == LocalizationMode.English ? original.ToolTipText : toolTip;
                    }
                }
                // Binding every item, including ones without children yet, lets a submenu that
                // Grasshopper fills just before display be translated in OnDropDownOpening.
                BindDropDown(item, request);
                if (item.HasDropDownItems)
                {
                    TranslateItems(item.DropDownItems, false, request);
                }
            }

            // The help item is added only for a root menu with a resolved catalog translation and
            // a native Help item, and only if it is not already present, so repeated timer passes
            // add it once. It is disabled when the request has no help callback.
            if (root && request.Translation != null && help != null && items[ChineseHelpItemName] == null)
            {
                ToolStripMenuItem chineseHelp = new ToolStripMenuItem("帮助（中文 · 林老师）…", help.Image)
                {
                    Name = ChineseHelpItemName,
                    ToolTipText = "打开当前官方电池的中文用途与端口说明",
                    Enabled = request.ShowChineseHelp != null
                };
                // Inserting at the native item's index puts the Chinese entry directly above it.
                // Math.Max guards an index of -1.
                int index = items.IndexOf(help);
                items.Insert(Math.Max(0, index), chineseHelp);
            }
        }

        /// <summary>
        /// Uses the rename box to tell which object the menu really belongs to. The box must be a
        /// plain ToolStripTextBox whose only text-changed handler is Grasshopper's rename method.
        /// That handler's target is the owner. A port of the requested component wins over the
        /// component, and in every other case the requested object is kept.
        /// </summary>
        private static IGH_DocumentObject ResolveMenuTarget(
            ToolStripItemCollection items,
            IGH_DocumentObject requested)
        {
            ToolStripTextBox editor = items.Count == 0 ? null : items[0] as ToolStripTextBox;
            if (editor == null
                || editor.GetType() != typeof(ToolStripTextBox)
                || !TryGetTextChangedInvocationList(editor, out Delegate[] delegates)
                || delegates.Length != 1
                || delegates[0].Method != OfficialNameTextChangedMethod)
                return requested;
            IGH_DocumentObject editorTarget = delegates[0].Target as IGH_DocumentObject;
            // When the rename box belongs to the requested object itself, no port switch is
            // needed.
            if (ReferenceEquals(editorTarget, requested)) return requested;
            GH_Component component = requested as GH_Component;
            IGH_Param param = editorTarget as IGH_Param;
            // The rename editor is owned by the pressed port. It identifies the real parameter
            // instead of being ambiguously attached to its parent component.
            return component != null
                && param != null
                && (component.Params.Input.Contains(param) || component.Params.Output.Contains(param))
                    ? editorTarget
                    : requested;
        }

        /// <summary>
        /// Builds a readable label for a source row in the Disconnect submenu, such as
        /// "ComponentChineseName.PortChineseName". A renamed component shows its nickname followed
        /// by the Chinese name in full-width brackets. A renamed port keeps its nickname. A
        /// standalone parameter uses its own default name. Null means the row is left to the
        /// general rules.
        /// </summary>
        private static string TranslateConnectionItem(
            ToolStripMenuItem item,
            string original,
            RequestContext request)
        {
            // Grasshopper stores the connected source parameter in the row's Tag. Rows without one
            // are not connection rows.
            IGH_Param param = item == null ? null : item.Tag as IGH_Param;
            ToolStripMenuItem owner = item == null ? null : item.OwnerItem as ToolStripMenuItem;
            OriginalText ownerOriginal;
            // Only rows under the "Disconnect" submenu whose caption is the exact source path
            // are translated.
            if (param == null
                || param.Attributes == null
                || owner == null
                || !OriginalTexts.TryGetValue(owner, out ownerOriginal)
                || Normalize(ownerOriginal.Text) != "disconnect"
                || !string.Equals(original, param.Attributes.PathName, StringComparison.Ordinal))
                return null;
            // Without a catalog no endpoint name can be produced, so the row keeps its text.
            TranslationCatalog catalog = LocalizationRuntime.Catalog;
            if (catalog == null) return null;

            GH_Component component = param.Attributes.Parent == null
                ? null
                : param.Attributes.Parent.DocObject as GH_Component;
            string endpoint;
            if (component != null)
            {
                ComponentTranslation translation = catalog.Resolve(component);
                // An unknown owning component leaves the whole row untranslated rather than mixing
                // Chinese and English parts.
                if (translation == null) return null;
                string portName = ResolveDefaultName(param, param.NickName, catalog);
                string componentName = IsDefaultComponentName(translation, component.NickName)
                    ? translation.ChineseName
                    : component.NickName + "（" + translation.ChineseName + "）";
                // When the port's name is not a default one, the user's nickname is used as the
                // port part.
                endpoint = componentName + "." + (portName ?? param.NickName);
            }
            else
            {
                // A parameter without a parent component is named only if its nickname is its
                // default English name. Otherwise endpoint is null and the row is not changed.
                endpoint = ResolveDefaultName(param, param.NickName, catalog);
            }

            // The endpoint is combined with the native caption according to the mode, so Bilingual
            // mode keeps the source path visible.
            return string.IsNullOrWhiteSpace(endpoint)
                ? null
                : ComposeMenuText(original, endpoint, request.Mode);
        }

        /// <summary>
        /// Returns the Chinese default name for an object only while it still shows its English
        /// default. A port is looked up by direction and position in its component. Another object
        /// is checked against its catalog entry's English name and aliases. A user-chosen name
        /// returns null, so custom names are never overwritten.
        /// </summary>
        private static string ResolveDefaultName(
            IGH_DocumentObject target,
            string original,
            TranslationCatalog catalog)
        {
            if (target == null || catalog == null) return null;
            IGH_Param param = target as IGH_Param;
            GH_Component component = param == null || param.Attributes == null || param.Attributes.Parent == null
                ? null
                : param.Attributes.Parent.DocObject as GH_Component;
            if (component != null)
            {
                ComponentTranslation owner = catalog.Resolve(component);
                // Direction is decided by Input membership. A parameter not found in Input is
                // looked up in Output.
                bool input = component.Params.Input.Contains(param);
                int index = (input ? component.Params.Input : component.Params.Output).IndexOf(param);
                PortTranslation translation = catalog.ResolvePortTranslation(owner, param, input, index);
                return translation != null
                    && (string.Equals(original, translation.English, StringComparison.Ordinal)
                        || string.Equals(original, translation.EnglishNickname, StringComparison.Ordinal))
                    ? translation.Chinese
                    : null;
            }

            ComponentTranslation self = catalog.Resolve(target);
            return IsDefaultComponentName(self, original) ? self.ChineseName : null;
        }

        /// <summary>
        /// True when the name equals the entry's English name or one of its aliases, compared
        /// exactly. A null entry is never a default.
        /// </summary>
        private static bool IsDefaultComponentName(
            ComponentTranslation entry,
            string original)
        {
            return entry != null
                && (string.Equals(entry.EnglishName, original, StringComparison.Ordinal)
                    || (entry.EnglishAliases != null && entry.EnglishAliases.Contains(original)));
        }

        /// <summary>
        /// For example, an item whose native caption is "Flatten" becomes the Chinese text, " · ",
        /// then "Flatten" in Bilingual mode. In English mode it stays "Flatten". Every other mode
        /// value shows the Chinese alone.
        /// </summary>
        private static string ComposeMenuText(string original, string chinese, LocalizationMode mode)
        {
            switch (mode)
            {
                case LocalizationMode.Bilingual: return chinese + " · " + original;
                case LocalizationMode.English: return original;
                default: return chinese;
            }
        }

        /// <summary>
        /// Shows a translated default name in the rename box without renaming the object. The text
        /// is swapped only while the box, its Name, its Tag and the object's NickName all hold the
        /// same string, the box is not focused, and Grasshopper's rename handler is the only one
        /// attached. Entering the box puts the native text back before the user edits.
        /// </summary>
        private static void TranslateDefaultNameEditor(ToolStripTextBox editor, RequestContext request)
        {
            if (editor == null
                || request == null
                || !request.IsActive
                // A Grasshopper subclass could override the official rename transaction.
                || editor.GetType() != typeof(ToolStripTextBox)
                || editor.TextBox == null)
                return;

            NameEditorBinding existing;
            // A binding left from an earlier pass is restored first, so the checks below compare
            // against native text, not the previous translation.
            if (NameEditorBindings.TryGetValue(editor, out existing))
                RestoreDefaultNameEditor(existing, false);
            // A focused box is being edited, and the user's text is left untouched.
            if (editor.TextBox.Focused) return;

            string originalText = editor.Text ?? string.Empty;
            IGH_DocumentObject target = request.MenuTarget;
            // Clusters are excluded by exact type, so subclasses of GH_Cluster are not caught by
            // this check.
            if (target != null && target.GetType() == typeof(GH_Cluster))
                return;
            if (target == null
                || !string.Equals(editor.Name, originalText, StringComparison.Ordinal)
                || !(editor.Tag is string)
                || !string.Equals((string)editor.Tag, originalText, StringComparison.Ordinal)
                || !string.Equals(target.NickName, originalText, StringComparison.Ordinal))
                return;

            string translated;
            if (!SpecialContextMenuTranslations.TryTranslateDefaultNameEditor(target, originalText, request.Mode, out translated))
            {
                string chinese = ResolveDefaultName(target, originalText, LocalizationRuntime.Catalog);
                translated = string.IsNullOrWhiteSpace(chinese) ? null : ComposeMenuText(originalText, chinese, request.Mode);
            }
            // Nothing is done when no translation exists or when it equals the native text, for
            // example in English mode.
            if (string.IsNullOrWhiteSpace(translated) || string.Equals(originalText, translated, StringComparison.Ordinal))
                return;

            // A delegate made from the same method and target compares equal to the one
            // Grasshopper registered, which lets the code remove and re-add that exact handler.
            EventHandler official = CreateOfficialNameTextChangedHandler(target);
            if (official == null)
                return;
            // Verify the exact official handler before replacing UI text.
            if (!HasExactOfficialNameTextChangedHandler(editor, target, official))
                return;
            NameEditorBinding binding = new NameEditorBinding(editor, target, originalText, translated, official);
            // The closure captures the binding, so entering the box restores this particular
            // replacement and selects the text.
            binding.EnterHandler = delegate
            {
                RestoreDefaultNameEditor(binding, true);
            };
            // If the text could not be swapped with the rename handler detached, no binding is
            // recorded and the box keeps its native text.
            if (!SetNameEditorTextWithoutModelChange(editor, target, official, translated))
                return;
            try
            {
                // Add throws if the box is already registered. The catch then puts the native text
                // back, and the exception reaches the caller's recovery.
                NameEditorBindings.Add(editor, binding);
                editor.TextBox.Enter += binding.EnterHandler;
            }
            catch
            {
                // Restore the original name before passing the failure on.
                SetNameEditorTextWithoutModelChange(editor, target, official, originalText);
                throw;
            }
        }

        /// <summary>
        /// Tries four names on three types, twelve lookups in all. It keeps only static,
        /// object-typed fields declared on each type, without duplicates. An empty result disables
        /// every feature that reads text-changed handlers.
        /// </summary>
        private static FieldInfo[] ResolveToolStripTextChangedEventKeyFields()
        {
            // The name of the text-changed event key differs between WinForms versions.
            List<FieldInfo> keys = new List<FieldInfo>();
            Type[] types = new[]
            {
                typeof(ToolStripItem),
                typeof(ToolStripControlHost),
                typeof(ToolStripTextBox)
            };
            string[] names = new[] { "EventText", "s_eventText", "s_textChangedEvent", "TextChangedEvent" };
            for (int i = 0; i < types.Length; i++)
            for (int j = 0; j < names.Length; j++)
            {
                FieldInfo field = types[i].GetField(
                    names[j],
                    BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null && field.FieldType == typeof(object) && !keys.Contains(field)) keys.Add(field);
            }
            return keys.ToArray();
        }

        /// <summary>
        /// Gathers all handlers registered under any of the text-changed keys on the box. It
        /// returns false when reflection is unavailable, a key is null, or reading fails. True with
        /// an empty array means no handlers.
        /// </summary>
        private static bool TryGetTextChangedInvocationList(ToolStripTextBox editor, out Delegate[] invocationList)
        {
            invocationList = null;
            if (editor == null
                || ComponentEventsProperty == null
                || ComponentEventsProperty.PropertyType != typeof(EventHandlerList)
                || ToolStripTextChangedEventKeyFields == null
                || ToolStripTextChangedEventKeyFields.Length == 0)
                return false;
            try
            {
                EventHandlerList events = ComponentEventsProperty.GetValue(editor, null) as EventHandlerList;
                if (events == null) return false;
                // All candidate keys are inspected; each distinct key is counted once.
                List<Delegate> collected = new List<Delegate>();
                List<object> seenKeys = new List<object>();
                for (int field = 0; field < ToolStripTextChangedEventKeyFields.Length; field++)
                {
                    object eventKey = ToolStripTextChangedEventKeyFields[field].GetValue(null);
                    // A null key makes the whole result unknown, so the method reports failure
                    // instead of a partial list.
                    if (eventKey == null) return false;
                    bool duplicate = false;
                    for (int seen = 0; seen < seenKeys.Count; seen++)
                        if (ReferenceEquals(seenKeys[seen], eventKey)) { duplicate = true; break; }
                    if (duplicate) continue;
                    seenKeys.Add(eventKey);
                    Delegate current = events[eventKey];
                    if (current != null) collected.AddRange(current.GetInvocationList());
                }

                invocationList = collected.ToArray();
                return true;
            }
            catch { invocationList = null; return false; }
        }

        /// <summary>
        /// True only when exactly one text-changed handler is registered and it is the expected
        /// delegate, bound to this object, using Grasshopper's rename method with the (object,
        /// EventArgs) signature returning void.
        /// </summary>
        private static bool HasExactOfficialNameTextChangedHandler(
            ToolStripTextBox editor,
            IGH_DocumentObject target,
            EventHandler expected)
        {
            Delegate[] delegates;
            if (target == null
                || expected == null
                || !TryGetTextChangedInvocationList(editor, out delegates)
                || delegates.Length != 1)
                return false;
            Delegate handler = delegates[0];
            MethodInfo method = handler == null ? null : handler.Method;
            ParameterInfo[] parameters = method == null ? null : method.GetParameters();
            return handler is EventHandler
                && handler.Equals(expected)
                && handler.Target == target
                && method == OfficialNameTextChangedMethod
                && method.DeclaringType == typeof(GH_DocumentObject)
                && method.ReturnType == typeof(void)
                && parameters != null
                && parameters.Length == 2
                && parameters[0].ParameterType == typeof(object)
                && parameters[1].ParameterType == typeof(EventArgs);
        }

        /// <summary>
        /// Binds Grasshopper's private rename method to the object as an EventHandler. The false
        /// argument makes a binding mismatch return null instead of throwing.
        /// </summary>
        private static EventHandler CreateOfficialNameTextChangedHandler(IGH_DocumentObject target)
        {
            if (target == null
                || OfficialNameTextChangedMethod == null
                || OfficialNameTextChangedMethod.DeclaringType != typeof(GH_DocumentObject)
                || OfficialNameTextChangedMethod.ReturnType != typeof(void))
                return null;
            try
            {
                return Delegate.CreateDelegate(
                    typeof(EventHandler),
                    target,
                    OfficialNameTextChangedMethod,
                    false) as EventHandler;
            }
            catch { return null; }
        }

        /// <summary>
        /// Changes the box text while Grasshopper's rename handler is detached, so the object's
        /// nickname is not changed by the TextChanged event. It verifies the handler before removal
        /// and confirms no other handler remains. The handler is re-added in finally, so renaming
        /// still works if the setter throws. It returns true only if the text was set and the
        /// handler is back alone.
        /// </summary>
        private static bool SetNameEditorTextWithoutModelChange(
            ToolStripTextBox editor,
            IGH_DocumentObject target,
            EventHandler officialHandler,
            string text)
        {
            if (!HasExactOfficialNameTextChangedHandler(editor, target, officialHandler))
                return false;

            editor.TextChanged -= officialHandler;
            Delegate[] remaining;
            // Another handler appearing after removal means the box is not in the expected state,
            // so the handler is restored and nothing is written.
            if (!TryGetTextChangedInvocationList(editor, out remaining) || remaining.Length != 0)
            {
                editor.TextChanged += officialHandler;
                return false;
            }
            bool applied = false;
            try
            {
                editor.Text = text;
                applied = true;
            }
            finally
            {
                editor.TextChanged += officialHandler;
            }
            return applied && HasExactOfficialNameTextChangedHandler(editor, target, officialHandler);
        }

        /// <summary>
        /// Runs at most once per binding. It detaches the Enter handler, forgets the binding, and
        /// writes the native text back only while the box still shows the translation, so user
        /// typing is never overwritten. With prepareForEditing the whole text is selected, so
        /// typing replaces the native name.
        /// </summary>
        private static void RestoreDefaultNameEditor(NameEditorBinding binding, bool prepareForEditing)
        {
            if (binding == null || binding.Restored) return;
            binding.Restored = true;
            ToolStripTextBox editor = binding.Editor;
            if (editor == null) return;
            if (editor.TextBox != null) editor.TextBox.Enter -= binding.EnterHandler;
            NameEditorBindings.Remove(editor);

            // Only restore while the editor still shows the text applied here.
            if (!editor.IsDisposed && string.Equals(editor.Text, binding.AppliedText, StringComparison.Ordinal))
            {
                SetNameEditorTextWithoutModelChange(editor, binding.Target, binding.OfficialHandler, binding.OriginalText);
            }
            if (prepareForEditing && !editor.IsDisposed && editor.TextBox != null) editor.TextBox.SelectAll();
        }

        /// <summary>
        /// Puts a collection back to its native state: removes the injected help item, restores
        /// hosted controls and rename boxes, resets runtime message items, and writes back every
        /// captured caption, tooltip and availability. It then recurses into submenus and detaches
        /// their bindings. A failing item is logged once and the loop continues with the next.
        /// </summary>
        private static void RestoreItems(ToolStripItemCollection items)
        {
            if (items == null) return;
            // Remove the non-native sibling before restoring "Help…" itself. Restore its official
            // label/tooltip while preserving Grasshopper's exact Click handler and item identity.
            ToolStripItem chineseHelp = items[ChineseHelpItemName];
            // Removing the injected item before the loop keeps it out of the per-item restore and
            // disposes it.
            if (chineseHelp != null)
            {
                try
                {
                    items.Remove(chineseHelp);
                    chineseHelp.Dispose();
                }
                catch (Exception ex) { ReportOperationFailure("中文帮助菜单清理失败，已继续恢复其余原生菜单", ex); }
            }
            for (int i = 0; i < items.Count; i++)
            {
                ToolStripItem item = items[i];
                try
                {
                    ToolStripTextBox editor = item as ToolStripTextBox;
                    ToolStripControlHost hosted = item as ToolStripControlHost;
                    if (hosted != null)
                        DialogUiTranslator.RestoreMenuControl(hosted.Control);
                    NameEditorBinding editorBinding;
                    if (editor != null && NameEditorBindings.TryGetValue(editor, out editorBinding))
                    {
                        RestoreDefaultNameEditor(editorBinding, false);
                        continue;
                    }

                    // Runtime message items are rebuilt in English mode instead of from a
                    // snapshot, since this class never captured them.
                    if (RuntimeMessageMenuTranslator.TryRefreshItem(item, LocalizationMode.English))
                        continue;

                    OriginalText original;
                    if (OriginalTexts.TryGetValue(item, out original))
                    {
                        try
                        {
                            item.Text = original.Text;
                            item.ToolTipText = original.ToolTipText;
                            // Availability is restored too, so any item hidden while translated
                            // becomes available again as it was natively.
                            item.Available = original.Available;
                        }
                        finally
                        {
                            // The snapshot is dropped even if a setter throws, so a later
                            // translation captures the item afresh.
                            OriginalTexts.Remove(item);
                        }
                    }

                    ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                    if (menuItem != null)
                    {
                        if (menuItem.HasDropDownItems) RestoreItems(menuItem.DropDownItems);
                        UnbindDropDown(menuItem);
                    }
                }
                catch (Exception ex)
                {
                    // Even when restoring fails, the submenu's handlers are detached so a dead
                    // request cannot translate it again.
                    ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                    if (menuItem != null) UnbindDropDown(menuItem);
                    ReportOperationFailure("右键菜单项恢复失败，已继续恢复其余原生菜单", ex);
                }
            }
        }

        /// <summary>
        /// Overload that binds using the current request, if there is one.
        /// </summary>
        private static void BindDropDown(ToolStripMenuItem item)
        {
            RequestContext request = _request;
            if (request != null) BindDropDown(item, request);
        }

        /// <summary>
        /// Keeps exactly one pair of submenu handlers per item. The same request is a no-op, so
        /// repeated passes do not stack handlers. A binding from another request is detached before
        /// the new one is attached.
        /// </summary>
        private static void BindDropDown(ToolStripMenuItem item, RequestContext request)
        {
            if (item == null || request == null) return;
            DropDownBinding existing;
            if (DropDownBindings.TryGetValue(item, out existing))
            {
                if (ReferenceEquals(existing.Request, request)) return;
                item.DropDownOpening -= existing.OpeningHandler;
                item.DropDownItemClicked -= existing.ItemClickedHandler;
                DropDownBindings.Remove(item);
            }

            DropDownBinding binding = new DropDownBinding(request);
            binding.OpeningHandler = delegate(object sender, EventArgs args)
            {
                OnDropDownOpening(binding, sender, args);
            };
            binding.ItemClickedHandler = delegate(object sender, ToolStripItemClickedEventArgs args)
            {
                OnDropDownItemClicked(binding, sender, args);
            };
            DropDownBindings.Add(item, binding);
            item.DropDownOpening += binding.OpeningHandler;
            item.DropDownItemClicked += binding.ItemClickedHandler;
        }

        /// <summary>
        /// Overload that binds using the current request, if there is one.
        /// </summary>
        private static void BindMenu(ContextMenuStrip menu)
        {
            RequestContext request = _request;
            if (request != null) BindMenu(menu, request);
        }

        /// <summary>
        /// Attaches ItemClicked and Closed handlers tied to this request and records the menu in
        /// MenuBindings and BoundMenus. A binding from an older request is fully restored and
        /// unbound first, so the new translation starts from native text.
        /// </summary>
        private static void BindMenu(ContextMenuStrip menu, RequestContext request)
        {
            if (menu == null || request == null) return;
            MenuBinding existing;
            if (MenuBindings.TryGetValue(menu, out existing))
            {
                if (ReferenceEquals(existing.Request, request)) return;
                RestoreAndUnbindMenu(menu, existing);
            }

            MenuBinding binding = new MenuBinding(request);
            binding.ClosedHandler = delegate(object sender, ToolStripDropDownClosedEventArgs args)
            {
                OnMenuClosed(binding, sender, args);
            };
            binding.ItemClickedHandler = delegate(object sender, ToolStripItemClickedEventArgs args)
            {
                OnMenuItemClicked(binding, sender, args);
            };
            MenuBindings.Add(menu, binding);
            BoundMenus.Add(menu);
            menu.ItemClicked += binding.ItemClickedHandler;
            menu.Closed += binding.ClosedHandler;
        }

        /// <summary>
        /// Acts only if this handler's binding is still the menu's binding and its request is
        /// active. Clicking any item other than the injected help item puts the whole menu back to
        /// native text. The help item's click schedules the help callback instead.
        /// </summary>
        private static void OnMenuItemClicked(MenuBinding expected, object sender, ToolStripItemClickedEventArgs e)
        {
            ContextMenuStrip menu = sender as ContextMenuStrip;
            ToolStripItem item = e == null ? null : e.ClickedItem;
            if (menu == null || item == null) return;
            MenuBinding binding;
            if (!MenuBindings.TryGetValue(menu, out binding)
                || !ReferenceEquals(binding, expected)
                || expected.Request == null
                || !expected.Request.IsActive)
                return;
            if (!string.Equals(item.Name, ChineseHelpItemName, StringComparison.Ordinal))
            {
                RestoreItems(menu.Items);
                return;
            }

            // The callback is wrapped so its exceptions are logged, and it is deferred through the
            // canvas rather than run inside the menu event.
            ScheduleChineseHelp(
                expected.Request.Canvas,
                CreateDeferredHelpAction(expected.Request.ShowChineseHelp));
        }

        /// <summary>
        /// A click inside a bound submenu restores only that submenu's items, after checking that
        /// the binding and its request are still current.
        /// </summary>
        private static void OnDropDownItemClicked(
            DropDownBinding expected,
            object sender,
            ToolStripItemClickedEventArgs e)
        {
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            if (menu == null
                || e == null
                || e.ClickedItem == null
                || expected == null
                || expected.Request == null
                || !expected.Request.IsActive)
                return;
            DropDownBinding binding;
            if (!DropDownBindings.TryGetValue(menu, out binding) || !ReferenceEquals(binding, expected))
                return;
            RestoreItems(menu.DropDownItems);
        }

        /// <summary>
        /// Overload that looks up the menu's current binding and forwards to the checked version.
        /// </summary>
        private static void OnMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            ContextMenuStrip menu = sender as ContextMenuStrip;
            MenuBinding binding;
            if (menu != null && MenuBindings.TryGetValue(menu, out binding))
                OnMenuClosed(binding, sender, e);
        }

        /// <summary>
        /// Closing restores and unbinds the menu, but only if it still carries the binding this
        /// handler was created for.
        /// </summary>
        private static void OnMenuClosed(MenuBinding expected, object sender, ToolStripDropDownClosedEventArgs e)
        {
            ContextMenuStrip menu = sender as ContextMenuStrip;
            if (menu == null) return;
            MenuBinding binding;
            if (!MenuBindings.TryGetValue(menu, out binding) || !ReferenceEquals(binding, expected)) return;
            RestoreAndUnbindMenu(menu, expected);
        }

        /// <summary>
        /// Overload that looks up the submenu's current binding and forwards to the checked
        /// version.
        /// </summary>
        private static void OnDropDownOpening(object sender, EventArgs e)
        {
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            DropDownBinding binding;
            if (menu != null && DropDownBindings.TryGetValue(menu, out binding)) OnDropDownOpening(binding, sender, e);
        }

        /// <summary>
        /// Translates a submenu just before it opens, once Grasshopper has filled it. A stale
        /// binding or inactive request does nothing. A failure restores the submenu's items.
        /// </summary>
        private static void OnDropDownOpening(DropDownBinding expected, object sender, EventArgs e)
        {
            ToolStripMenuItem menu = sender as ToolStripMenuItem;
            DropDownBinding binding;
            if (menu == null
                || !DropDownBindings.TryGetValue(menu, out binding)
                || !ReferenceEquals(binding, expected)
                || expected.Request == null
                || !expected.Request.IsActive)
                return;
            try { TranslateItems(menu.DropDownItems, false, expected.Request); }
            catch (Exception ex)
            {
                RestoreItems(menu.DropDownItems);
                ReportOperationFailure("动态子菜单汉化失败，已恢复 Grasshopper 原始英文", ex);
            }
        }

        private static void ScheduleChineseHelp(GH_Canvas canvas, MethodInvoker deferredHelpAction)
        {
            if (deferredHelpAction == null) return;

            // Queue on the canvas when it has a window handle; otherwise invoke directly.
            if (canvas != null && !canvas.IsDisposed && canvas.IsHandleCreated)
            {
                // If posting to the canvas fails, the failure is logged once and the action runs
                // immediately on the current thread instead.
                try { canvas.BeginInvoke(deferredHelpAction); }
                catch (Exception ex) { ReportHelpFailure("中文帮助排队失败，正在当前界面线程安全重试", ex); deferredHelpAction(); }
            }
            else
            {
                deferredHelpAction();
            }
        }

        /// <summary>
        /// Returns null for a null callback, which ScheduleChineseHelp treats as nothing to do.
        /// </summary>
        internal static MethodInvoker CreateDeferredHelpAction(Action showChineseHelp)
        {
            if (showChineseHelp == null) return null;
            return delegate { InvokeHelpActionSafely(showChineseHelp); };
        }

        /// <summary>
        /// The help callback's exceptions are caught and logged once, so a failing help window
        /// cannot propagate out of the menu event.
        /// </summary>
        internal static void InvokeHelpActionSafely(Action showChineseHelp)
        {
            if (showChineseHelp == null) return;
            try { showChineseHelp(); }
            catch (Exception ex)
            {
                ReportHelpFailure("中文帮助窗口打开失败，Grasshopper 可继续正常使用", ex);
            }
        }

        /// <summary>
        /// Removes the submenu's handlers and its table entry. The entry is dropped even if
        /// detaching fails.
        /// </summary>
        private static void UnbindDropDown(ToolStripMenuItem item)
        {
            if (item == null) return;
            DropDownBinding binding;
            if (!DropDownBindings.TryGetValue(item, out binding)) return;
            try
            {
                item.DropDownOpening -= binding.OpeningHandler;
                item.DropDownItemClicked -= binding.ItemClickedHandler;
            }
            catch (Exception ex) { ReportOperationFailure("动态子菜单事件解绑失败，已停止后续汉化请求", ex); }
            DropDownBindings.Remove(item);
        }

        /// <summary>
        /// With expected null the menu is always restored and unbound. With a binding given, the
        /// call does nothing unless that binding is still current. Restoration is skipped for a
        /// disposed menu. The finally block always detaches the handlers and removes the menu from
        /// both MenuBindings and BoundMenus, even if restoring failed.
        /// </summary>
        private static void RestoreAndUnbindMenu(ContextMenuStrip menu, MenuBinding expected)
        {
            if (menu == null) return;
            MenuBinding boundState;
            bool bound = MenuBindings.TryGetValue(menu, out boundState);
            // The close handler owns only its own activation. A delayed manager pass for a
            // replacement menu instance must not clear its persistent handlers or text state.
            if (expected != null && (!bound || !ReferenceEquals(boundState, expected))) return;
            try { if (!menu.IsDisposed) RestoreItems(menu.Items); }
            catch (Exception ex) { ReportOperationFailure("右键菜单恢复失败，已停止该菜单的后续汉化", ex); }
            finally
            {
                if (bound)
                {
                    try
                    {
                        menu.ItemClicked -= boundState.ItemClickedHandler;
                        menu.Closed -= boundState.ClosedHandler;
                    }
                    catch (Exception ex) { ReportOperationFailure("右键菜单关闭事件解绑失败，已忽略该临时菜单", ex); }
                    MenuBindings.Remove(menu);
                }
                BoundMenus.Remove(menu);
            }
        }

        /// <summary>
        /// Only the first operation failure in the process is logged, and every later one is
        /// silent.
        /// </summary>
        private static void ReportOperationFailure(string message, Exception exception)
        {
            if (_operationFailureReported) return;
            _operationFailureReported = true;
            LocalizationRuntime.SafeLog(message, exception);
        }

        /// <summary>
        /// Help failures have their own once-only flag, so they are still logged after an operation
        /// failure has been reported.
        /// </summary>
        private static void ReportHelpFailure(string message, Exception exception)
        {
            if (_helpFailureReported) return;
            _helpFailureReported = true;
            LocalizationRuntime.SafeLog(message, exception);
        }

        /// <summary>
        /// Overload that translates with the current request or a fallback context in Chinese mode.
        /// </summary>
        private static string TranslateText(string original)
        {
            RequestContext request = _request ?? new RequestContext(0, _canvas, _target, _translation, _trustedOfficialParameter, _showChineseHelp, true);
            return TranslateText(original, request);
        }

        /// <summary>
        /// Looks the normalized caption up in ExactTranslations first. Then, for a parameter menu,
        /// it matches set-value captions built from the parameter's TypeName. Returns null when
        /// nothing matches, and the caller keeps the caption.
        /// </summary>
        private static string TranslateText(string original, RequestContext request)
        {
            string source = Normalize(original);
            string exact;
            if (ExactTranslations.TryGetValue(source, out exact))
                return ComposeMenuText(original, exact, request == null ? LocalizationMode.Chinese : request.Mode);

            IGH_Param param = request == null ? null : request.MenuTarget as IGH_Param;
            if (param != null && !string.IsNullOrWhiteSpace(param.TypeName))
            {
                string raw = param.TypeName;
                string plural;
                // If pluralising the type name throws, this caption stays untranslated rather than
                // matching the plural pattern wrongly.
                try { plural = GH_Convert.ToPlural(raw); }
                catch (Exception ex)
                {
                    ReportOperationFailure("官方参数复数名称不可用，已保留该动态菜单原文", ex);
                    return null;
                }
                // Both sides pass through Normalize. For a TypeName of "Curve", a caption "Set one
                // Curve" becomes "set one curve" and matches, and the result is the Chinese prefix
                // followed by TranslateType("Curve").
                if (source == Normalize("Set one " + raw) || source == Normalize("Set " + raw))
                    return ComposeMenuText(original, "设置一个" + TranslateType(raw, false, request), request.Mode);
                if (source == Normalize("Set Multiple " + plural))
                    return ComposeMenuText(original, "设置多个" + TranslateType(raw, true, request), request.Mode);
                if (source == Normalize("Manage " + raw + " collection"))
                    return ComposeMenuText(original, "管理" + TranslateType(raw, true, request) + "集合", request.Mode);
                // Generic Data parameters show item-based captions, which the TypeName patterns
                // above do not match, so they are checked here by their fixed English text.
                if (raw == "Generic Data")
                {
                    if (source == Normalize("Set Data Item") || source == Normalize("Set Multiple Data Items"))
                        return ComposeMenuText(original, source == Normalize("Set Data Item") ? "设置数据项" : "设置多个数据项", request.Mode);
                }
            }
            return null;
        }

        /// <summary>
        /// Trims the name before lookup and returns null for blank or unknown names, unlike
        /// TranslateRuntimeTypeName, which returns the input.
        /// </summary>
        internal static string TranslateOfficialDataType(string typeName)
        {
            string translated;
            return string.IsNullOrWhiteSpace(typeName)
                || !TypeTranslations.TryGetValue(typeName.Trim(), out translated)
                    ? null
                    : translated;
        }

        /// <summary>
        /// Overload that uses the current request or a fallback context.
        /// </summary>
        private static string TranslateType(string raw, bool plural)
        {
            RequestContext request = _request ?? new RequestContext(0, _canvas, _target, _translation, _trustedOfficialParameter, _showChineseHelp, true);
            return TranslateType(raw, plural, request);
        }

        /// <summary>
        /// Chooses the first available of: the type table entry, the request's resolved Chinese
        /// component name when the menu target is a parameter, the raw trimmed name, and finally a
        /// generic word for data when the name is blank.
        /// </summary>
        private static string TranslateType(string raw, bool plural, RequestContext request)
        {
            string key = (raw ?? string.Empty).Trim();
            string translated = TranslateOfficialDataType(key);
            if (!string.IsNullOrWhiteSpace(translated)) return translated;
            // A custom SDK parameter may not appear in Grasshopper's finite data-type table.
            // Its already-resolved component translation remains more useful than English text.
            if (request != null && request.Target is IGH_Param && request.Translation != null
                && !string.IsNullOrWhiteSpace(request.Translation.ChineseName))
                return request.Translation.ChineseName;
            return string.IsNullOrWhiteSpace(key) ? "数据" : key;
        }

        private static string Normalize(string text)
        {
            // For example, "&Help..." becomes "Help...", then the loop strips the three dots one
            // by one to "Help", and lower-casing gives "help".
            string result = (text ?? string.Empty).Replace("&", string.Empty).Trim();
            while (result.EndsWith(".", StringComparison.Ordinal) || result.EndsWith("…", StringComparison.Ordinal))
                result = result.Substring(0, result.Length - 1).TrimEnd();
            return result.ToLowerInvariant();
        }

        /// <summary>
        /// Only Grasshopper's own canvas menu type is accepted. Removing before adding keeps
        /// repeated calls from stacking Opening handlers.
        /// </summary>
        internal static void PrepareGroupMenu(object value)
        {
            ContextMenuStrip menu = value as ContextMenuStrip;
            if (menu == null || !(menu.GetType().Assembly == typeof(GH_Group).Assembly && menu.GetType().FullName == "Grasshopper.GUI.Canvas.GH_CanvasMenuStrip")) return;
            // Translate the group menu right before it is shown.
            menu.Opening -= OnGroupMenuOpening;
            menu.Opening += OnGroupMenuOpening;
        }

        /// <summary>
        /// Translates a group menu as it opens, provided the canvas is authorised, active, holds a
        /// document, opened this menu, and menu localisation is on. On failure the menu is restored
        /// and unbound and the error logged.
        /// </summary>
        private static void OnGroupMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ContextMenuStrip menu = sender as ContextMenuStrip;
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (e.Cancel || !LocalizationRuntime.IsCanvasAuthorized || menu == null || canvas == null || canvas.IsDisposed || canvas.Document == null || !ReferenceEquals(menu.SourceControl, canvas) || !LocalizationRuntime.LocalizeContextMenus || LocalizationRuntime.Mode == LocalizationMode.Off)
                return;
            try { TryRefreshGroupMenu(menu, canvas); }
            catch (Exception ex)
            {
                MenuBinding binding;
                if (MenuBindings.TryGetValue(menu, out binding)) RestoreAndUnbindMenu(menu, binding);
                LocalizationRuntime.SafeLog("群组菜单首次显示汉化失败，已保留原文", ex);
            }
        }

        /// <summary>
        /// Identifies the menu's object through NativeMenuObject. It proceeds only when that object
        /// is exactly Grasshopper's GH_Group and belongs to this canvas's document. Returns true
        /// when it refreshed the menu, telling callers to leave it alone.
        /// </summary>
        private static bool TryRefreshGroupMenu(ContextMenuStrip menu, GH_Canvas canvas)
        {
            if (!LocalizationRuntime.LocalizeContextMenus || LocalizationRuntime.Mode == LocalizationMode.Off) return false;
            IGH_DocumentObject target = NativeMenuObject(menu.Items);
            if (target == null
                || target.GetType().Assembly != typeof(GH_Group).Assembly
                || target.GetType().FullName != "Grasshopper.Kernel.Special.GH_Group"
                || !ReferenceEquals(target.OnPingDocument(), canvas.Document)) return false;
            RefreshNativeMenu(menu, canvas);
            return true;
        }

        /// <summary>
        /// Re-applies translation to every visible menu of the active canvas, provided menu
        /// localisation is on and the mode is not Off.
        /// </summary>
        internal static void RefreshNativeMenus()
        {
            GH_Canvas canvas = Instances.ActiveCanvas;
            if (canvas == null || canvas.IsDisposed || canvas.Document == null || !LocalizationRuntime.LocalizeContextMenus || LocalizationRuntime.Mode == LocalizationMode.Off)
                return;
            foreach (ContextMenuStrip menu in FindCanvasMenus(canvas)) RefreshNativeMenu(menu, canvas);
        }

        /// <summary>
        /// Reuses an active object-menu binding of the same mode. Otherwise it identifies the
        /// menu's object, requires a catalog, and for objects outside Grasshopper's core assembly
        /// requires a catalog translation or a positive official-parameter check. It then builds a
        /// new request with a help callback. That request is not stored in _request, so the retry
        /// timer never reapplies it.
        /// </summary>
        private static void RefreshNativeMenu(ContextMenuStrip menu, GH_Canvas canvas)
        {
            MenuBinding bound;
            if (MenuBindings.TryGetValue(menu, out bound)
                && bound.Request.IsActive
                && !bound.Request.IsBlankCanvas
                && bound.Request.Mode == LocalizationRuntime.Mode)
            {
                TranslateItems(menu.Items, true, bound.Request);
                return;
            }
            IGH_DocumentObject target = NativeMenuObject(menu.Items);
            if (target == null || !ReferenceEquals(target.OnPingDocument(), canvas.Document)) return;
            TranslationCatalog catalog = LocalizationRuntime.Catalog;
            if (catalog == null) return;
            ComponentTranslation translation = catalog.Resolve(target);
            bool trustedObject = catalog.IsTrustedOfficialParameter(target);
            if (target.GetType().Assembly != typeof(GH_Document).Assembly && translation == null && !trustedObject) return;

            RequestContext request = new RequestContext(++_requestSequence, canvas, target, translation, trustedObject, () => LocalizationRuntime.ShowHelp(target, true), true, LocalizationRuntime.Mode, false);
            BindMenu(menu, request);
            TranslateItems(menu.Items, true, request);
        }

        /// <summary>
        /// Finds the object a native menu belongs to. It first checks the rename box's text-changed
        /// handlers for Grasshopper's rename method, then every item's Click handlers for a
        /// delegate whose target is a document object and whose method is declared in Grasshopper's
        /// assembly. The first match wins, and null means the owner could not be identified.
        /// </summary>
        private static IGH_DocumentObject NativeMenuObject(ToolStripItemCollection items)
        {
            ToolStripTextBox editor = items.Count == 0 ? null : items[0] as ToolStripTextBox;
            Delegate[] delegates;
            if (editor != null
                && TryGetTextChangedInvocationList(editor, out delegates))
                foreach (Delegate d in delegates)
                    if (d.Method == OfficialNameTextChangedMethod
                        && d.Target is IGH_DocumentObject)
                        return (IGH_DocumentObject)d.Target;

            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            // The static Click event key has a different name across WinForms versions, so three
            // names are tried in turn.
            FieldInfo eventClick = typeof(ToolStripItem).GetField("EventClick", flags) ?? typeof(ToolStripItem).GetField("s_clickEvent", flags) ?? typeof(ToolStripItem).GetField("ClickEvent", flags);
            if (eventClick == null) return null;
            PropertyInfo events = typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (ToolStripItem item in items)
            {
                EventHandlerList list = events.GetValue(item, null) as EventHandlerList;
                Delegate clickHandler = list == null ? null : list[eventClick.GetValue(null)];
                if (clickHandler != null)
                    foreach (Delegate d in clickHandler.GetInvocationList())
                        if (d.Target is IGH_DocumentObject && d.Method.DeclaringType.Assembly == typeof(GH_DocumentObject).Assembly) return (IGH_DocumentObject)d.Target;
            }
            return null;
        }

        /// <summary>
        /// Stores the exact delegates given to a submenu item, so they can later be removed,
        /// together with the request they serve.
        /// </summary>
        private sealed class DropDownBinding
        {
            public DropDownBinding(RequestContext request) { Request = request; }
            public RequestContext Request { get; private set; }
            public EventHandler OpeningHandler { get; set; }
            public ToolStripItemClickedEventHandler ItemClickedHandler { get; set; }
        }

        /// <summary>
        /// Records one rename-box replacement: the box, its object, the native text, the text
        /// applied, the rename delegate to detach and re-add, and the Enter handler. Restored makes
        /// the restore run only once.
        /// </summary>
        private sealed class NameEditorBinding
        {
            public NameEditorBinding(
                ToolStripTextBox editor,
                IGH_DocumentObject target,
                string originalText,
                string appliedText,
                EventHandler officialHandler)
            {
                Editor = editor;
                Target = target;
                OriginalText = originalText;
                AppliedText = appliedText;
                OfficialHandler = officialHandler;
            }

            public ToolStripTextBox Editor { get; private set; }
            public IGH_DocumentObject Target { get; private set; }
            public string OriginalText { get; private set; }
            public string AppliedText { get; private set; }
            public EventHandler OfficialHandler { get; private set; }
            public EventHandler EnterHandler { get; set; }
            public bool Restored { get; set; }
        }

        /// <summary>
        /// Stores the exact ItemClicked and Closed delegates given to a menu and the request they
        /// belong to. Reference identity of this object shows whether a handler is still current.
        /// </summary>
        private sealed class MenuBinding
        {
            public MenuBinding(RequestContext request) { Request = request; }
            public RequestContext Request { get; private set; }
            public ToolStripDropDownClosedEventHandler ClosedHandler { get; set; }
            public ToolStripItemClickedEventHandler ItemClickedHandler { get; set; }
        }

        /// <summary>
        /// A snapshot taken when the object is created. A null item or null text is stored as
        /// empty, and a null item counts as available.
        /// </summary>
        private sealed class OriginalText
        {
            public OriginalText(ToolStripItem item)
            {
                Text = item == null ? string.Empty : item.Text ?? string.Empty;
                ToolTipText = item == null ? string.Empty : item.ToolTipText ?? string.Empty;
                Available = item == null || item.Available;
            }

            public string Text { get; private set; }
            public string ToolTipText { get; private set; }
            public bool Available { get; private set; }
        }

        /// <summary>
        /// Captures one request's inputs. Only MenuTarget and IsActive change afterwards:
        /// MenuTarget may move to a port during the root walk, and IsActive is cleared when the
        /// request is replaced.
        /// </summary>
        private sealed class RequestContext
        {
            /// <summary>
            /// Short form that fixes the mode to Chinese and marks the request as an object menu,
            /// not a blank canvas.
            /// </summary>
            public RequestContext(
                int sequence,
                GH_Canvas canvas,
                IGH_DocumentObject target,
                ComponentTranslation translation,
                bool trustedOfficialParameter,
                Action showChineseHelp,
                bool enabled)
                : this(
                    sequence,
                    canvas,
                    target,
                    translation,
                    trustedOfficialParameter,
                    showChineseHelp,
                    enabled,
                    LocalizationMode.Chinese,
                    false)
            {
            }

            public RequestContext(
                int sequence,
                GH_Canvas canvas,
                IGH_DocumentObject target,
                ComponentTranslation translation,
                bool trustedOfficialParameter,
                Action showChineseHelp,
                bool enabled,
                LocalizationMode mode,
                bool isBlankCanvas)
            {
                // A new request captures all inputs up front. Delayed attempts revalidate the
                // same object and can then only reapply this request or stop.
                Sequence = sequence;
                Canvas = canvas;
                Target = target;
                MenuTarget = target;
                Translation = translation;
                TrustedOfficialParameter = trustedOfficialParameter;
                ShowChineseHelp = showChineseHelp;
                Enabled = enabled;
                Mode = mode;
                IsBlankCanvas = isBlankCanvas;
                IsActive = true;
            }

            public int Sequence { get; private set; }
            public GH_Canvas Canvas { get; private set; }
            public IGH_DocumentObject Target { get; private set; }
            public IGH_DocumentObject MenuTarget { get; set; }
            public ComponentTranslation Translation { get; private set; }
            public bool TrustedOfficialParameter { get; private set; }
            public Action ShowChineseHelp { get; private set; }
            public bool Enabled { get; private set; }
            public LocalizationMode Mode { get; private set; }
            public bool IsBlankCanvas { get; private set; }
            public bool IsActive { get; set; }
        }
    }
}
