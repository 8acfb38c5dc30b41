/*
 * Translates the built-in Grasshopper editor interface into Chinese or bilingual text at run time.
 * It covers menu captions, canvas toolbar texts and tooltips, the settings and document-properties
 * dialogs, ribbon tab and panel titles, and flyout labels with their tooltips. Apply is the entry
 * point: it rebuilds the set of plug-in assemblies the translation catalog verifies, creates one
 * EditorBinding per editor and runs every translator once. The binding then hooks menu openings,
 * dialog menu clicks, ribbon clicks, ribbon tooltip population and ribbon painting, and re-runs
 * the translators through short timer bursts. Each rewritten text goes through a TextState that
 * remembers the English original and what was last written, so English mode restores it and
 * Grasshopper's own later edits are adopted. Members are reached by reflection and are used only
 * when the runtime type is exactly the expected Grasshopper type from the Grasshopper assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.GUI.SettingsControls;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Apply re-posts itself to the editor's thread when called from elsewhere. The
    /// verified-assembly set is the only collection here guarded by a lock; the dictionaries and
    /// weak tables are used without locking.
    /// </summary>
    internal static class UiTextTranslator
    {
        /// <summary>
        /// The exact runtime type an editor must have. IsOfficialEditor rejects subclasses, and all
        /// editor member lookups are done on this type.
        /// </summary>
        private static readonly Type OfficialEditorType = typeof(GH_DocumentEditor);
        /// <summary>
        /// Reference assembly for the identity checks throughout. A control, field owner or widget
        /// from any other assembly is left untouched even if its type name matches.
        /// </summary>
        private static readonly Assembly GrasshopperAssembly = OfficialEditorType.Assembly;
        /// <summary>
        /// Lookup flags for public or private instance members declared directly on a type,
        /// excluding inherited ones.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Guards VerifiedRibbonAssemblies, which is refilled wholesale on each refresh and
        /// enumerated on every verification check.
        /// </summary>
        private static readonly object VerifiedRibbonAssembliesLock = new object();
        /// <summary>
        /// Assemblies that contain at least one proxy the catalog resolves.
        /// RefreshVerifiedRibbonAssemblyScope rebuilds it and IsVerifiedRibbonType reads it.
        /// </summary>
        private static readonly HashSet<Assembly> VerifiedRibbonAssemblies = new HashSet<Assembly>();
        /// <summary>
        /// Backing field of a tab's full name, which the paint hook writes by reflection. When the
        /// field is missing or is not a string field declared on GH_RibbonTab,
        /// ApplyLocalizedTabNames does nothing and tab captions stay English.
        /// </summary>
        private static readonly FieldInfo RibbonTabFullNameField = typeof(GH_RibbonTab).GetField("m_nameFull", DeclaredInstance);
        /// <summary>
        /// Per-object memory of the original and last-written Text values. Weak keys let each entry
        /// disappear together with its control, item or form.
        /// </summary>
        private static readonly ConditionalWeakTable<object, TextState> TextStates = new ConditionalWeakTable<object, TextState>();
        /// <summary>
        /// A separate table for tooltip strings. The same ToolStripItem is the key for both its
        /// Text and its ToolTipText, and one TextState cannot hold two originals.
        /// </summary>
        private static readonly ConditionalWeakTable<object, TextState> ToolTipTextStates = new ConditionalWeakTable<object, TextState>();
        /// <summary>
        /// One category overlay per settings form. It is created on the first translation of that
        /// form and reused on later passes.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, SettingsCategoryOverlay> SettingsOverlays = new ConditionalWeakTable<Form, SettingsCategoryOverlay>();
        /// <summary>
        /// Per-dropdown record of the title last rendered into the flyout header image.
        /// </summary>
        private static readonly ConditionalWeakTable<GH_RibbonDropdown, RibbonTitleState> RibbonTitleStates = new ConditionalWeakTable<GH_RibbonDropdown, RibbonTitleState>();
        /// <summary>
        /// Holds strong references, so each entry must be removed through RemoveBinding from
        /// EditorBinding.Dispose. That happens when the editor is disposed.
        /// </summary>
        private static readonly Dictionary<GH_DocumentEditor, EditorBinding> EditorBindings = new Dictionary<GH_DocumentEditor, EditorBinding>();

        /// <summary>
        /// Editor fields or properties, looked up by name, whose menu captions are translated. A
        /// name the running Grasshopper lacks resolves to null and is skipped.
        /// </summary>
        private static readonly string[] CoreMenuMemberNames =
        {
            "mnuFile", "mnuNewDocument", "mnuOpenDocument", "mnuRecentFiles", "mnuSaveDocument",
            "mnuSaveDocumentAs", "mnuSaveCopy", "mnuExportQuick", "mnuExportHiRes", "mnuDocumentProperties",
            "mnuCreateUserObject", "mnuInsertCluster", "mnuRibbonTabIcons", "mnuDocumentFolder",
            "mnuSpecialFolders", "mnuGHAFolder", "mnuSettingsFolder", "mnuUserObjectFolder",
            "mnuAutoSaveFolder", "mnuPreferences", "mnuClose", "mnuEdit", "mnuUndo", "mnuRedo",
            "mnuUndoServer", "mnuCut", "mnuCopy", "mnuPaste", "mnuPasteInPlace", "mnuPasteInCenter",
            "mnuDelete", "mnuSelectAll", "mnuDeselectAll", "mnuInvertSelection", "mnuModifySelection",
            "mnuGrowSelection", "mnuGrowUpstream", "mnuGrowDownstream", "mnuShiftUpstream",
            "mnuShiftDownstream", "mnuArrange", "mnuPutToBack", "mnuBringToFront",
            "mnuMoveBackwards", "mnuMoveForwards", "mnuAlignSelection", "mnuGroupSelection",
            "mnuUngroupSelection", "mnuClusterSelection", "mnuFind", "mnuCreate", "mnuView",
            "mnuResetCanvas", "mnuRemoteControlPanel", "mnuShowCanvasToolbar",
            "mnuCategoryPanels", "mnuDrawSeparators", "mnuDrawAllComponents", "mnuDataViewer",
            "mnuShowTooltip", "mnuObjectBrowser", "mnuStoreCurrentView", "mnuRestoreView",
            "mnuZoom", "mnuZoomSelected", "mnuZoomExtents", "mnuFocusUpperLeft",
            "mnuFocusUpperRight", "mnuFocusLowerLeft", "mnuFocusLowerRight", "mnuRhinoZoomSelected",
            "mnuCanvasFps", "mnuDocumentInfo", "mnuDisplay", "mnuDrawIcons", "mnuDrawFancyWires",
            "mnuFullNames", "mnuPreviewMeshSettings", "mnuDisablePreviewMeshing",
            "mnuLowQualityMeshing", "mnuHighQualityMeshing", "mnuDocumentMeshQuality",
            "mnuCustomMeshQuality", "mnuEditCustomMeshQuality", "mnuNoPreview",
            "mnuWireframePreview", "mnuShadedPreview", "mnuPreviewBoundary",
            "mnuSelectedOnlyPreview", "mnuPreviewSettings", "mnuPreviewPointFlavour", "mnuPointStyleSimple",
            "mnuPointStyleCircle", "mnuPointStyleX", "mnuPlaneRadius", "mnuDrawMeshEdges",
            "mnuGumballs", "mnuOpenGLSprites", "mnuWidgets", "mnuSolution", "mnuRecompute",
            "mnuClear", "mnuDisableSolver", "mnuClearIgnoreList", "mnuUpgradeComponents",
            "mnuBakeSelected", "mnuSaveState", "mnuRestoreState", "mnuDeleteState", "mnuPreviewOn",
            "mnuPreviewOff", "mnuTogglePreview", "mnuEnableSelection", "mnuDisableSelection",
            "mnuToggleEnableSelection", "mnuHelp", "mnuTutorialFiles", "mnuGrasshopperGroup",
            "mnuLearnGrasshopper", "mnuComponentReference", "mnuExportHelp", "mnuDownloadSDKDocs",
            "mnuVersionHistory", "mnuAbout"
        };

        /// <summary>
        /// Keys are captions in the form Normalize produces: no ampersands, no shortcut after a
        /// tab, and no trailing dots or ellipsis. They are matched ignoring case, and a caption not
        /// listed here falls through to TranslateDynamicCoreCaption.
        /// </summary>
        private static readonly Dictionary<string, string> MenuTranslations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "File", "文件" }, { "New Document", "新建文档" }, { "Open Document", "打开文档" },
            { "Recent Files", "最近使用的文件" }, { "Open Recent", "最近打开" }, { "Save Document", "保存文档" },
            { "Save & Return", "保存并返回" }, { "Save Document As", "文档另存为" },
            { "Save Backup", "保存备份" }, { "Export Quick Image", "快速导出图像" }, { "Export Hi-Res Image", "导出高分辨率图像" },
            { "Document Properties", "文档属性" }, { "Create User Object", "创建用户对象" },
            { "Insert Cluster", "插入集群" }, { "Insert Cluster Into File", "将封包插入文档" }, { "Ribbon Tab Icons", "功能区选项卡图标" },
            { "Show In Folder", "在文件夹中显示" }, { "Special Folders", "特殊文件夹" },
            { "Components Folder", "组件文件夹" }, { "Settings Folder", "设置文件夹" },
            { "User Object Folder", "用户对象文件夹" }, { "AutoSave Folder", "自动保存文件夹" }, { "Preferences", "首选项" }, { "Close", "关闭" },
            { "Close Document", "关闭文档" }, { "Edit", "编辑" }, { "Undo", "撤销" }, { "Redo", "重做" },
            { "Undo History", "撤销历史" }, { "Cut", "剪切" }, { "Copy", "复制" }, { "Paste", "粘贴" },
            { "Paste In Place", "粘贴到原位" }, { "Paste In Center", "粘贴到中心" }, { "Delete", "删除" },
            { "Select All", "全选" }, { "Deselect All", "取消全选" }, { "Select None", "取消选择" },
            { "Invert Selection", "反选" }, { "Modify Selection", "修改选择" }, { "Grow Selection", "扩展选择" },
            { "Grow Upstream", "向上游扩展" }, { "Grow Downstream", "向下游扩展" },
            { "Shift Upstream", "选择上游" }, { "Shift Downstream", "选择下游" },
            { "Arrange", "排列" }, { "Put To Back", "置于底层" }, { "Bring To Front", "置于顶层" },
            { "Move Backwards", "下移一层" }, { "Move Forwards", "上移一层" },
            { "Align Selection", "对齐所选对象" }, { "Group", "成组" }, { "Ungroup", "取消成组" },
            { "Cluster", "创建集群" }, { "Find", "查找" }, { "Create", "创建" }, { "View", "视图" },
            { "Reset Canvas", "重置画布" }, { "Remote Control Panel", "远程控制面板" },
            { "Canvas Toolbar", "画布工具栏" }, { "Component Tabs", "组件选项卡" },
            { "Panel Separators", "面板分隔线" }, { "Obscure Components", "显示隐藏组件" },
            { "Data Viewer", "数据查看器" }, { "Show Tooltip", "显示工具提示" },
            { "Object Browser", "对象浏览器" }, { "Store Named View", "保存命名视图" },
            { "Store Current View", "保存当前视图" }, { "Restore Named View", "恢复命名视图" },
            { "Zoom", "缩放" }, { "Zoom Selected", "缩放至所选对象" }, { "Zoom Extents", "缩放至全部" },
            { "Focus Upper-Left", "定位左上角" }, { "Focus Upper-Right", "定位右上角" },
            { "Focus Lower-Left", "定位左下角" }, { "Focus Lower-Right", "定位右下角" },
            { "Zoom on Preview", "缩放至预览对象" }, { "Canvas redraw speed", "画布重绘速度" },
            { "Document Info", "文档信息" }, { "Display", "显示" }, { "Draw Icons", "显示图标" },
            { "Draw Fancy Wires", "显示彩色连线" }, { "Draw Full Names", "显示完整名称" },
            { "Preview Mesh Settings", "预览网格设置" }, { "Disable Meshing", "禁用网格化" },
            { "Low Quality", "低质量" }, { "High Quality", "高质量" }, { "Document Quality", "文档质量" },
            { "Custom Quality", "自定义质量" }, { "Edit Custom Quality", "编辑自定义质量" },
            { "No Preview", "不预览" }, { "Wireframe Preview", "线框预览" }, { "Shaded Preview", "着色预览" },
            { "Preview Boundary", "预览边界" }, { "Selected Only Preview", "仅预览所选对象" },
            { "Preview Settings", "预览设置" }, { "Preview Point Flavour", "预览点样式" },
            { "Dot", "圆点" }, { "Point", "点" }, { "Cross", "十字" },
            { "Preview Plane Size", "预览平面大小" }, { "Preview Mesh Edges", "预览网格边线" },
            { "Gumballs", "操纵轴" }, { "Use OpenGL Sprites", "使用 OpenGL 精灵" },
            { "Canvas Widgets", "画布小工具" }, { "Solution", "运算" }, { "Recompute", "重新计算" },
            { "Clear", "清除数据" }, { "Disable Solver", "禁用求解器" },
            { "Clear Exceptions", "清除异常忽略列表" }, { "Upgrade Components", "升级组件" },
            { "Bake Selected", "烘焙所选对象" }, { "Bake", "烘焙" }, { "Save State", "保存状态" },
            { "Restore State", "恢复状态" }, { "Delete State", "删除状态" },
            { "Preview Selected On", "开启所选对象预览" }, { "Preview Selected Off", "关闭所选对象预览" },
            { "Toggle Preview", "切换预览" }, { "Enable Selected", "启用所选对象" },
            { "Disable Selected", "禁用所选对象" }, { "Toggle Enable Selected", "切换所选对象启用状态" }, { "Enabled", "启用" }, { "Help", "帮助" }, { "Tutorial Files", "教程文件" },
            { "Grasshopper Support", "Grasshopper 技术支持" }, { "Learn Grasshopper", "学习 Grasshopper" }, { "Online Reference", "在线参考" },
            { "Export Help", "导出帮助" }, { "Download SDK Help", "下载 SDK 帮助" },
            { "Version History", "版本历史" }, { "About", "关于" }
        };

        /// <summary>
        /// Settings category names, matched case-sensitively. SettingsCategoryOverlay paints a name
        /// only when at least one matched setting belongs to that category.
        /// </summary>
        private static readonly Dictionary<string, string> CategoryTranslations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Author", "作者" }, { "Display", "显示" }, { "Files", "文件" }, { "Fonts", "字体" },
            { "Interface", "界面" }, { "Palette", "配色" }, { "Solver", "求解器" }, { "Viewport", "视口" },
            { "Widgets", "小工具" }
        };

        /// <summary>
        /// Each entry names an editor member plus the exact English text and tooltip expected on
        /// it. A null expected value leaves that property untouched.
        /// </summary>
        private static readonly CanvasToolbarItemSpec[] CanvasToolbarItemSpecs =
        {
            CanvasItem("OpenButton", "Open", "打开", "Open a gh or ghx file", "打开 GH 或 GHX 文件"),
            CanvasItem("SaveButton", "Open", "保存", "Save the current file", "保存当前文件"),
            CanvasItem("ZoomComboBox", null, null, "Zoom factor", "缩放比例"),
            CanvasItem("ZoomExtentsButton", "Focus on All objects", "显示全部对象", "View entire document", "查看整个文档"),
            CanvasItem("btnZoomSelected", "Zoom Selected", "缩放至所选对象", "View all selected objects", "查看全部所选对象"),
            CanvasItem("btnZoomUpperLeft", "Focus on Upper Left", "定位左上角", "View upper left corner of document", "查看文档左上角"),
            CanvasItem("btnZoomUpperRight", "Focus on Upper Right", "定位右上角", "View upper right corner of document", "查看文档右上角"),
            CanvasItem("btnZoomLowerLeft", "Focus on Lower Left", "定位左下角", "View lower left corner of document", "查看文档左下角"),
            CanvasItem("btnZoomLowerRight", "Focus on Lower Right", "定位右下角", "View lower right corner of document", "查看文档右下角"),
            CanvasItem("btnZoomOnPreview", "Zoom on Preview", "缩放至预览", "Focus on the selected preview geometry", "定位所选预览几何"),
            CanvasItem("NamedViewsButton", "Add View", "添加视图", "Add named view…", "添加命名视图…"),
            CanvasItem("SketchButton", "Sketch", "草图", "Create a new sketch object", "创建新的草图对象"),
            CanvasItem("PreviewMeshButton", "Preview Mesh Quality", "预览网格质量", null, null),
            CanvasItem("PreviewNoMeshingButton", "Disable Meshing", "禁用网格化", "Do not compute preview meshes", "不计算预览网格"),
            CanvasItem("PreviewLowQualityButton", "Low Quality", "低质量", "Fast and coarse preview meshing", "快速生成较粗糙的预览网格"),
            CanvasItem("PreviewHighQualityButton", "High Quality", "高质量", "Slow and smooth preview meshing", "较慢生成平滑的预览网格"),
            CanvasItem("PreviewDocumentQualityButton", "Document Quality", "文档质量", "Use the Rhino document meshing settings", "使用 Rhino 文档的网格设置"),
            CanvasItem("PreviewCustomQualityButton", "Custom Quality", "自定义质量", "Use custom mesh quality", "使用自定义网格质量"),
            CanvasItem("EditCustomQualityButton", "Edit Custom Quality…", "编辑自定义质量…", "Modify the custom mesh quality", "修改自定义网格质量"),
            CanvasItem("BumpPreviewButton", "Bump Preview", "前置预览", "When checked, points and curves will be drawn slightly closer than they actually are", "选中后，点和曲线会比实际位置略靠前绘制"),
            CanvasItem("PreviewSettingsButton", "Document preview settings…", "文档预览设置…", null, null),
            CanvasItem("SelectedPreviewButton", "Selected", "仅显示所选对象", "Only draw preview geometry for selected objects", "仅绘制所选对象的预览几何"),
            CanvasItem("PreviewBoundaryButton", "Boundary", "预览边界", "Draw a preview boundary on the canvas to exclude objects.\r\nPress ESCAPE to remove any existing boundary.", "在画布上绘制预览边界以排除对象。\r\n按 ESCAPE 移除现有边界。"),
            CanvasItem("ShadedButton", "Shaded", "着色预览", "Draw shaded preview geometry", "绘制着色预览几何"),
            CanvasItem("WireframeButton", "Wireframe", "线框预览", "Draw wireframe preview geometry", "绘制线框预览几何"),
            CanvasItem("PreviewOffButton", "Preview Off", "关闭预览", "Don't draw any preview geometry", "不绘制任何预览几何")
        };

        /// <summary>
        /// Ribbon panel names, matched exactly. They are used for flyout headers, for panel bars
        /// drawn during painting and for panel-bar tooltip titles, and only when the panel holds a
        /// verified proxy.
        /// </summary>
        private static readonly Dictionary<string, string> RibbonPanelTranslations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "01 Reference", "01 引用" }, { "02 Filter", "02 筛选" }, { "03 Attributes", "03 属性" },
            { "04 Annotations", "04 标注" }, { "05 Block", "05 块" }, { "06 Bake", "06 烘焙" },
            { "07 Data", "07 数据" }, { "08 Params", "08 参数" },
            { "01.Preview", "01.预览" }, { "02.Camera", "02.相机" }, { "03.Effect", "03.效果" },
            { "04.Image", "04.图像" }, { "05.TimeLine", "05.时间轴" }, { "06.Random", "06.随机" }, { "07.Util", "07.工具" },
            { "Animate", "动画" }, { "Color", "颜色" }, { "Creation", "创建" }, { "Curtainwall", "幕墙" },
            { "Curve", "曲线" }, { "Curve2", "曲线2" }, { "Dim", "尺寸标注" }, { "Display", "显示" },
            { "Document Info", "文档信息" }, { "Document Modifications", "文档修改" }, { "GR.Customer", "GR 定制" }, { "Graph", "图形" }, { "Misc", "杂项" }, { "Number", "数值" }, { "Reference", "引用" },
            { "Suit", "实用工具" }, { "Surface", "曲面" }, { "Texture Mapping", "纹理映射" }, { "Transform", "变换" },
            { "Twisted Box", "扭曲盒" }, { "Viper.curve", "Viper.曲线" }, { "Viper.data", "Viper.数据" }, { "Viper.math", "Viper.数学" },
            { "Viper.mesh", "Viper.网格" }, { "Viper.point", "Viper.点" }, { "Viper.surface", "Viper.曲面" }, { "Viper.tint", "Viper.着色" },
            { "Affine", "仿射" }, { "Analysis", "分析" }, { "Annotations", "标注" }, { "Array", "阵列" },
            { "Boolean", "布尔" }, { "Colour", "颜色" }, { "Content", "内容" }, { "Data", "数据" },
            { "Dimensions", "尺寸标注" }, { "Division", "分割" }, { "Domain", "区间" }, { "Drafting", "制图" },
            { "Euclidean", "欧式" }, { "Field", "场" }, { "Freeform", "自由曲面" }, { "Generate", "生成" },
            { "Geometry", "几何体" }, { "Goals-6dof", "目标-六自由度" }, { "Goals-Angle", "目标-角度" },
            { "Goals-Co", "目标-几何关系" }, { "Goals-Col", "目标-碰撞" }, { "Goals-Lin", "目标-线性" },
            { "Goals-Mesh", "目标-网格" }, { "Goals-On", "目标-附着" }, { "Goals-Pt", "目标-点" }, { "Graphs", "图表" },
            { "Grid", "网格" }, { "Input", "输入" }, { "List", "列表" }, { "Main", "主工具" },
            { "Mathematical", "数学" }, { "Machine Learning", "机器学习" }, { "Math", "数学" }, { "Matrix", "矩阵" }, { "Mesh", "网格" },
            { "Model", "模型" }, { "Morph", "形变" }, { "Objects", "对象" }, { "OpenNest", "排料" }, { "Operators", "运算" },
            { "Panels", "面板" }, { "Physical", "物理" }, { "Plane", "平面" }, { "Point", "点" },
            { "Polynomials", "多项式" }, { "Preview", "预览" }, { "Primitive", "图元" }, { "Region", "区域" },
            { "Render", "渲染" }, { "Rhino", "犀牛" }, { "Script", "脚本" }, { "Sequence", "序列" },
            { "Sets", "集合" }, { "Shape", "形状" }, { "Special", "特殊" }, { "Spline", "样条" },
            { "Streams", "数据流" }, { "Structure", "结构" }, { "SubD", "细分曲面" }, { "Test", "测试" },
            { "Text", "文本" }, { "Time", "时间" }, { "Tree", "数据树" }, { "Triangulation", "三角网格" }, { "Trig", "三角函数" },
            { "Util", "工具" }, { "Utility", "实用工具" }, { "Vector", "向量" }, { "Viewport", "视口" },
            { "Viewports", "视口" }, { "Workflow", "工作流" }, { "X", "实验" }
        };

        /// <summary>
        /// Tab full names, matched exactly. They are applied to tab captions while painting and to
        /// tab-caption tooltip titles.
        /// </summary>
        private static readonly Dictionary<string, string> RibbonTabTranslations = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Params", "参数" }, { "Maths", "数学" }, { "Sets", "集合" }, { "Vector", "向量" },
            { "Curve", "曲线" }, { "Surface", "曲面" }, { "Mesh", "网格" }, { "Intersect", "相交" },
            { "Transform", "变换" }, { "Display", "显示" }, { "Rhino", "犀牛" },
            { "Kangaroo2", "袋鼠物理" }, { "Anemone", "海葵" }, { "Copper", "Copper 工具" },
            { "Elefront", "大象" }, { "Hare", "兔子" }, { "Human", "人类" }, { "KettyBIM", "KettyBIM 建筑" },
            { "LunchBox", "午餐盒" }, { "pOd", "pOd 工具" }, { "pOd_Animation", "pOd 动画" },
            { "Pufferfish", "河豚" }, { "Shaper3D", "Shaper3D 造型" }, { "Vipers", "毒蛇" },
            { "Weaverbird", "编织鸟" }, { "OpenNest", "智能排料" }
        };

        /// <summary>
        /// Built once during type initialization. BuildSettingSpecs throws on a duplicate key, and
        /// that would make the whole class fail to initialize.
        /// </summary>
        private static readonly Dictionary<string, SettingSpec> SettingSpecs = BuildSettingSpecs();
        /// <summary>
        /// Controls of the document properties dialog. Each one is translated only while its
        /// current text equals the English given here after Normalize.
        /// </summary>
        private static readonly ControlTextSpec[] DocumentPropertyTexts =
        {
            Text("btnOK", "OK", "确定"), Text("btnCancel", "Cancel", "取消"), Text("lblGHPlayer", "GH Player", "GH 播放器"),
            Text("blProjectName", "Name", "名称"), Text("Label1", "Copyright", "版权"), Text("Label2", "Description", "说明"),
            Text("lblRevisions", "Revisions", "修订记录"), Text("btnAddRevision", "Add Revision", "添加修订"),
            Text("_iconLabel", "Icon", "图标"), Text("_iconSetButton", "Set Icon", "设置图标"), Text("lblDate", "Date", "日期"),
            Text("chkBoxKeepOpen", "Keep open after command completes", "命令完成后保持打开"), Text("lblProjectDate", "Date", "日期")
        };
        /// <summary>
        /// Strong map from an open flyout to its tooltip binding. A binding removes itself when
        /// disposed, including when its dropdown is disposed.
        /// </summary>
        private static readonly Dictionary<GH_RibbonDropdown, RibbonDropdownTooltipBinding> RibbonDropdownTooltips =
            new Dictionary<GH_RibbonDropdown, RibbonDropdownTooltipBinding>();
        /// <summary>
        /// Several entries share a member name but give different English. ApplyExactText rewrites
        /// only the entry matching the item's current tooltip, so each entry covers one wording the
        /// item may carry.
        /// </summary>
        private static readonly CanvasToolbarItemSpec[] CoreTooltipSpecs =
        {
            CanvasItem("mnuRecentFiles", null, null, "Display a list of recently accessed files", "显示最近访问的文件列表"),
            CanvasItem("lblVersion", null, null, "Grasshopper version", "Grasshopper 版本"),
            CanvasItem("mnuNewDocument", null, null, "Create a new Grasshopper document", "新建 Grasshopper 文档"),
            CanvasItem("mnuOpenDocument", null, null, "Open an existing Grasshopper document", "打开已有的 Grasshopper 文档"),
            CanvasItem("mnuSaveDocument", null, null, "Save the currently active document", "保存当前文档"),
            CanvasItem("mnuSaveDocument", null, null, "Save the current document", "保存当前文档"),
            CanvasItem("mnuSaveDocument", null, null, "Save this cluster and return to the original document", "保存此封包并返回原文档"),
            CanvasItem("mnuSaveDocumentAs", null, null, "Save the currently active document under a different name", "将当前文档另存为其他名称"),
            CanvasItem("mnuSaveCopy", null, null, "Save a time-stamped copy of the current document", "保存带时间戳的当前文档副本"),
            CanvasItem("mnuExportQuick", null, null, "Export the Canvas as an image", "将画布导出为图像"),
            CanvasItem("mnuExportHiRes", null, null, "Export the current document as a high-resolution image", "将当前文档导出为高分辨率图像"),
            CanvasItem("mnuDocumentFolder", null, null, "Open the folder containing the current document", "打开当前文档所在文件夹"),
            CanvasItem("mnuSpecialFolders", null, null, "Provides access to important Grasshopper folders", "访问 Grasshopper 常用文件夹"),
            CanvasItem("mnuGHAFolder", null, null, "Open the folder that contains 3rd party Component Libraries", "打开第三方组件库文件夹"),
            CanvasItem("mnuSettingsFolder", null, null, "Open the folder that contains all the Grasshopper user settings", "打开 Grasshopper 用户设置文件夹"),
            CanvasItem("mnuUserObjectFolder", null, null, "Open the folder that contains all the User Objects", "打开用户对象文件夹"),
            CanvasItem("mnuUserObjectFolder", null, null, "Open the folder that contains all the User Object Files.", "打开存放全部用户对象文件的文件夹。"),
            CanvasItem("mnuUserObjectFolder", null, null, "This folder is created on demand. It does not exist yet.", "此文件夹会在需要时自动创建，目前尚不存在。"),
            CanvasItem("mnuCreateUserObject", null, null, "Convert the selected object into a User Object.", "将选中的对象创建为用户对象。"),
            CanvasItem("mnuCreateUserObject", null, null, "This function is only available if a single object is selected.", "仅在选中一个对象时可使用此功能。"),
            CanvasItem("mnuPreferences", null, null, "Show the Grasshopper preferences window", "打开 Grasshopper 首选项窗口"),
            CanvasItem("mnuInsertCluster", null, null, "Insert a cluster from a *.ghcluster file into the current document.\r\nDrag the file directly onto the canvas if you want control over placement.", "将 *.ghcluster 文件中的封包插入当前文档。\r\n如需指定放置位置，可直接将文件拖入画布。"),
            CanvasItem("mnuInsertCluster", null, null, "Insert a cluster from a *.ghcluster file into the current document.\r\n Drag the file directly onto the canvas if you want control over placement.", "将 *.ghcluster 文件中的封包插入当前文档。\r\n如需指定放置位置，可直接将文件拖入画布。"),
            CanvasItem("mnuCut", null, null, "Cut the selected objects and place them in the clipboard", "剪切所选对象到剪贴板"),
            CanvasItem("mnuCopy", null, null, "Copy the selected objects into the clipboard", "复制所选对象到剪贴板"),
            CanvasItem("mnuPaste", null, null, "Paste objects from the clipboard", "从剪贴板粘贴对象"),
            CanvasItem("mnuPasteInPlace", null, null, "Paste objects from the clipboard in their original location", "将剪贴板中的对象粘贴到原位置"),
            CanvasItem("mnuPasteInCenter", null, null, "Paste objects from the clipboard into the center of the canvas", "将剪贴板中的对象粘贴到画布中心"),
            CanvasItem("mnuDelete", null, null, "Delete all selected objects from the active document", "删除当前文档中的全部所选对象"),
            CanvasItem("mnuSelectAll", null, null, "Select all objects in the active document", "选中当前文档中的全部对象"),
            CanvasItem("mnuDeselectAll", null, null, "Deselect all the objects in the active document", "取消选中当前文档中的全部对象"),
            CanvasItem("mnuInvertSelection", null, null, "Invert the selected state of all objects in the active document", "反转当前文档中全部对象的选中状态"),
            CanvasItem("mnuGrowSelection", null, null, "Select all inputs and outputs for the current selection", "扩展选择到当前所选对象的输入和输出"),
            CanvasItem("mnuGrowUpstream", null, null, "Select all inputs for the current selection", "扩展选择到当前所选对象的全部输入"),
            CanvasItem("mnuGrowDownstream", null, null, "Select all outputs for the current selection", "扩展选择到当前所选对象的全部输出"),
            CanvasItem("mnuShiftUpstream", null, null, "Select the inputs for the current selection", "将选择移动到当前所选对象的输入"),
            CanvasItem("mnuShiftDownstream", null, null, "Select all outputs for the current selection", "将选择移动到当前所选对象的输出"),
            CanvasItem("mnuArrange", null, null, "Modify the z-depth of selected objects", "调整所选对象的显示层级"),
            CanvasItem("mnuPutToBack", null, null, "Put selection to the back of the visual layers", "将所选对象放到显示层底部"),
            CanvasItem("mnuBringToFront", null, null, "Bring selection to the front of the visual layers", "将所选对象放到显示层顶部"),
            CanvasItem("mnuMoveBackwards", null, null, "Move selection down one visual layer", "将所选对象下移一个显示层"),
            CanvasItem("mnuMoveForwards", null, null, "Move selection up one visual layer", "将所选对象上移一个显示层"),
            CanvasItem("mnuGroupSelection", null, null, "Create a group from the current selection.", "将当前所选对象组成群组"),
            CanvasItem("mnuUngroupSelection", null, null, "Remove all selected objects from all groups", "将全部所选对象移出其群组"),
            CanvasItem("mnuClusterSelection", null, null, "Create a cluster from the current selection.", "将当前所选对象创建为集群"),
            CanvasItem("mnuCreate", null, null, "Display the Create Component pop-up", "显示创建组件弹出窗口"),
            CanvasItem("mnuResetCanvas", null, null, "Reset errors and re-enable the canvas", "清除错误并重新启用画布"),
            CanvasItem("mnuShowCanvasToolbar", null, null, "Show or hide the canvas toolbar", "显示或隐藏画布工具栏"),
            CanvasItem("mnuCategoryPanels", null, null, "Show or hide the Component tabs", "显示或隐藏组件工具列"),
            CanvasItem("mnuDrawSeparators", null, null, "Show or hide separators between icon groups on the panels", "显示或隐藏工具列图标组之间的分隔线"),
            CanvasItem("mnuDrawAllComponents", null, null, "Show or hide obscure components on the panels (normally they are only shown on dropdowns)", "显示或隐藏通常仅在展开面板中出现的组件"),
            CanvasItem("mnuDataViewer", null, null, "Show a new Data Viewer window", "打开新的数据查看器窗口"),
            CanvasItem("mnuShowTooltip", null, null, "Show the Grasshopper tooltip.", "显示 Grasshopper 工具提示"),
            CanvasItem("mnuStoreCurrentView", null, null, "Save the current canvas view", "保存当前画布视图"),
            CanvasItem("mnuRhinoZoomSelected", null, null, "Focus on the selected preview geometry", "定位所选预览几何"),
            CanvasItem("mnuCanvasFps", null, null, "Test the frames/second performance of the Canvas", "测试画布每秒重绘帧数"),
            CanvasItem("mnuDocumentInfo", null, null, "Display some debug information about the current document", "显示当前文档的调试信息"),
            CanvasItem("mnuDrawIcons", null, null, "Draw component icons instead of names", "使用图标显示组件"),
            CanvasItem("mnuDrawFancyWires", null, null, "Draw wires using a different line-style for every type of data flow\r\n", "根据数据流类型使用不同的连线样式"),
            CanvasItem("mnuFullNames", null, null, "Draw full names instead of abbreviations", "显示完整名称"),
            CanvasItem("mnuDisablePreviewMeshing", null, null, "Do not compute preview meshes", "不计算预览网格"),
            CanvasItem("mnuLowQualityMeshing", null, null, "Fast and coarse preview meshing", "快速生成较粗糙的预览网格"),
            CanvasItem("mnuHighQualityMeshing", null, null, "Slow and smooth preview meshing", "较慢生成平滑的预览网格"),
            CanvasItem("mnuDocumentMeshQuality", null, null, "Use the Rhino document meshing settings", "使用 Rhino 文档的网格设置"),
            CanvasItem("mnuCustomMeshQuality", null, null, "Use custom mesh quality", "使用自定义网格质量"),
            CanvasItem("mnuEditCustomMeshQuality", null, null, "Modify the custom mesh quality", "修改自定义网格质量"),
            CanvasItem("mnuNoPreview", null, null, "Don't draw any preview geometry", "不绘制预览几何"),
            CanvasItem("mnuWireframePreview", null, null, "Draw wireframe preview geometry", "绘制线框预览几何"),
            CanvasItem("mnuShadedPreview", null, null, "Draw shaded preview geometry", "绘制着色预览几何"),
            CanvasItem("mnuSelectedOnlyPreview", null, null, "Only draw preview geometry for selected objects", "仅绘制所选对象的预览几何"),
            CanvasItem("mnuPreviewSettings", null, null, "Show the preview settings for the current document", "显示当前文档的预览设置"),
            CanvasItem("mnuPreviewPointFlavour", null, null, "Set the style of preview points", "设置预览点的样式"),
            CanvasItem("mnuPointStyleSimple", null, null, "A small dot of a single colour", "使用单色小圆点"),
            CanvasItem("mnuPointStyleCircle", null, null, "A slightly larger dot with a white center", "使用中心为白色的较大圆点"),
            CanvasItem("mnuPointStyleX", null, null, "An x-shaped cross", "使用 X 形十字"),
            CanvasItem("mnuPlaneRadius", null, null, "Set the size (in model units) of preview planes", "设置预览平面大小，单位与模型一致"),
            CanvasItem("mnuDrawMeshEdges", null, null, "Show or hide mesh edges in the preview", "显示或隐藏预览中的网格边线"),
            CanvasItem("mnuRecompute", null, null, "Force a complete recompute of all objects", "强制重新计算全部对象"),
            CanvasItem("mnuClear", null, null, "Clear all data from all objects", "清空全部对象的数据"),
            CanvasItem("mnuDisableSolver", null, null, "Disable/Enable the Grasshopper solver", "禁用或启用 Grasshopper 求解器"),
            CanvasItem("mnuClearIgnoreList", null, null, "Re-enable all disabled exceptions", "重新启用全部已禁用的异常提示"),
            CanvasItem("mnuUpgradeComponents", null, null, "Replace legacy components with their most recent reincarnations", "将旧组件替换为对应的新版组件"),
            CanvasItem("mnuBakeSelected", null, null, "Bake geometry inside all selected objects", "烘焙全部所选对象中的几何"),
            CanvasItem("mnuSaveState", null, null, "Save the current state of specific objects", "保存指定对象的当前状态"),
            CanvasItem("mnuPreviewOn", null, null, "Enable preview geometry for all selected objects", "开启全部所选对象的几何预览"),
            CanvasItem("mnuPreviewOff", null, null, "Disable preview geometry for all selected objects", "关闭全部所选对象的几何预览"),
            CanvasItem("mnuTogglePreview", null, null, "Toggle preview geometry visibility for all selected objects", "切换全部所选对象的几何预览"),
            CanvasItem("mnuEnableSelection", null, null, "Enable all selected objects", "启用全部所选对象"),
            CanvasItem("mnuDisableSelection", null, null, "Disable all selected objects", "禁用全部所选对象"),
            CanvasItem("mnuToggleEnableSelection", null, null, "Disable all selected objects", "切换全部所选对象的启用状态"),
            CanvasItem("mnuGrasshopperGroup", null, null, "Get help on discourse.mcneel.com", "访问 discourse.mcneel.com 获取帮助"),
            CanvasItem("mnuLearnGrasshopper", null, null, "Browse tutorials and instructional material.", "浏览教程与教学资料"),
            CanvasItem("mnuComponentReference", null, null, "View the online component reference for Grasshopper and lots of plugins.", "查看 Grasshopper 与扩展插件的在线组件参考"),
            CanvasItem("mnuExportHelp", null, null, "Collect all help topics and create a local off-line help repository", "收集全部帮助主题并建立本地离线帮助库"),
            CanvasItem("mnuDownloadSDKDocs", null, null, "Download the Grasshopper SDK documentation", "下载 Grasshopper SDK 开发文档"),
            CanvasItem("mnuVersionHistory", null, null, "View the online version history records", "查看在线版本更新记录"),
            CanvasItem("mnuDocuments", null, null, "Access to all loaded Grasshopper document", "访问全部已加载的 Grasshopper 文档"),
            CanvasItem("mnuPreviewBoundary", null, null, "Draw a new preview boundary", "绘制新的预览边界")
        };

        /// <summary>
        /// Entry point for one editor. It returns quietly for a foreign, disposed or disposing
        /// editor, and a call from another thread is re-posted to the editor's thread. Any failure
        /// is logged and leaves the remaining texts as they were.
        /// </summary>
        public static void Apply(GH_DocumentEditor editor, LocalizationMode mode, bool localizeRibbonFlyouts)
        {
            if (!IsOfficialEditor(editor) || editor.IsDisposed || editor.Disposing) return;
            if (editor.InvokeRequired)
            {
                // BeginInvoke can throw when the editor's handle is gone; the call is then
                // dropped.
                try { editor.BeginInvoke(new Action(() => Apply(editor, mode, localizeRibbonFlyouts))); } catch { }
                return;
            }

            try
            {
                PodToolbarTranslator.Apply(editor, mode);
                SnappingGeckoMenuTranslator.Apply(editor, mode);
                // Must run before the ribbon steps below. Dropdown titles, panel bars and tooltips
                // all consult the verified set that this call rebuilds from the current catalog.
                RefreshVerifiedRibbonAssemblyScope();
                EditorBinding binding;
                // A binding is created once per editor and kept. Later calls only update its two
                // flags.
                if (!EditorBindings.TryGetValue(editor, out binding))
                {
                    binding = new EditorBinding(editor);
                    EditorBindings.Add(editor, binding);
                }
                // Set before the translators run, because the binding's event handlers and its
                // paint hook read these values on their next trigger.
                binding.Mode = mode;
                binding.LocalizeRibbonFlyouts = localizeRibbonFlyouts;
                TranslateCoreMenus(editor, mode);
                TranslateCoreTooltips(editor, mode);
                TranslateCanvasToolbar(editor, mode);
                TranslateOfficialDialogs(editor, mode);
                TranslateOpenRibbonDropdowns(mode, localizeRibbonFlyouts);
                // Invalidating the ribbon makes the paint hook redraw panel bars and tab captions
                // in the new mode.
                binding.RefreshRibbonPanelBars();
            }
            catch (Exception ex) { LocalizationRuntime.SafeLog("GH 官方菜单/设置界面文字切换失败，已保留原文", ex); }
        }

        /// <summary>
        /// Translates every open ribbon flyout. For each exact GH_RibbonDropdown that has a content
        /// panel, it hooks tooltips, re-renders the header when the flyout holds a verified proxy,
        /// and rewrites each component label whose text still equals its proxy's English name.
        /// </summary>
        private static void TranslateOpenRibbonDropdowns(LocalizationMode mode, bool localizeRibbonFlyouts)
        {
            // Existing tooltip bindings are updated or disposed first. Turning flyouts off or
            // choosing English therefore tears them down even when no flyout is open.
            UpdateRibbonDropdownTooltips(mode, localizeRibbonFlyouts);
            for (int i = 0; i < Application.OpenForms.Count; i++)
            {
                Form form = Application.OpenForms[i];
                // Exact type checks: subclasses of the dropdown form, or forms from another
                // assembly, are skipped.
                if (form == null || form.IsDisposed || form.Disposing || form.GetType() != typeof(GH_RibbonDropdown)
                    || form.GetType().Assembly != GrasshopperAssembly) continue;
                GH_RibbonDropdown dropdown = (GH_RibbonDropdown)form;
                Control content = ResolveExactControlMember(dropdown, "pnlContent");
                if (content == null || content.IsDisposed) continue;
                BindRibbonDropdownTooltip(dropdown, mode, localizeRibbonFlyouts);
                // The header is translated only when the flyout holds a verified proxy, so a panel
                // belonging to an unverified plug-in keeps its English title.
                if (DropdownContainsVerifiedRibbonProxy(content)) TranslateRibbonDropdownTitle(dropdown, mode, localizeRibbonFlyouts);
                foreach (Control control in content.Controls)
                {
                    GH_Label label = control as GH_Label;
                    IGH_ObjectProxy proxy = label == null ? null : label.Tag as IGH_ObjectProxy;
                    // Only plain GH_Label children tagged with an object proxy are candidates.
                    if (label == null || label.GetType() != typeof(GH_Label) || proxy == null) continue;
                    ComponentTranslation translation = LocalizationRuntime.Catalog == null ? null : LocalizationRuntime.Catalog.Resolve(proxy);
                    if (translation == null || string.IsNullOrWhiteSpace(translation.ChineseName)) continue;
                    // The state is keyed by the label itself. After the first rewrite, a label
                    // given a new English caption by its owner is picked up by AdoptOwnerChange.
                    TextState state = GetTextState(label, label.Text);
                    AdoptOwnerChange(state, label.Text);
                    string expected;
                    // Reading a proxy's description can throw; such a label is skipped.
                    try { expected = proxy.Desc == null ? null : proxy.Desc.Name; } catch { continue; }
                    // Prevents renaming a label that shows anything other than this component's
                    // English name, such as an unrelated caption.
                    if (!RibbonLabelMatchesProxy(state.Original, expected)) continue;
                    // English mode or disabled flyouts write back the remembered original.
                    // Otherwise the leading indentation is kept and the rest is replaced by the
                    // Chinese name.
                    string desired = !localizeRibbonFlyouts || mode == LocalizationMode.English
                        ? state.Original : ComposeRibbonLabel(state.Original, translation.ChineseName);
                    SetRememberedText(state, desired, delegate(string text) { label.Text = text; });
                }
                // Repaints the content panel and its children so the new captions show at once.
                content.Invalidate(true);
            }
        }

        /// <summary>
        /// Rebuilds the verified assembly set: every assembly containing at least one proxy the
        /// catalog resolves. With no catalog or no component server, the set ends up empty. One
        /// failing proxy only skips itself. If the enumeration itself throws, the assemblies found
        /// so far are kept and the failure is logged.
        /// </summary>
        private static void RefreshVerifiedRibbonAssemblyScope()
        {
            HashSet<Assembly> verified = new HashSet<Assembly>();
            TranslationCatalog catalog = LocalizationRuntime.Catalog;
            if (catalog != null)
            {
                try
                {
                    if (Instances.IsComponentServer)
                    {
                        foreach (IGH_ObjectProxy proxy in Instances.ComponentServer.ObjectProxies)
                        {
                            if (proxy == null) continue;
                            try
                            {
                                if (catalog.Resolve(proxy) == null) continue;
                                Type proxyType = proxy.Type;
                                if (proxyType != null && proxyType.Assembly != null) verified.Add(proxyType.Assembly);
                            }
                            catch { continue; }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LocalizationRuntime.SafeLog("GH 工具列已批准程序集范围刷新失败，第三方标题将保留英文", ex);
                }
            }
            // The new set is built outside the lock and copied in under it. Readers, who take the
            // same lock, therefore see either the old contents or the complete new ones.
            lock (VerifiedRibbonAssembliesLock)
            {
                VerifiedRibbonAssemblies.Clear();
                foreach (Assembly assembly in verified) VerifiedRibbonAssemblies.Add(assembly);
            }
        }

        /// <summary>
        /// Compares the type's assembly by reference against each verified assembly, holding the
        /// same lock as the refresh.
        /// </summary>
        private static bool IsVerifiedRibbonType(Type type)
        {
            if (type == null || type.Assembly == null) return false;
            lock (VerifiedRibbonAssembliesLock)
            {
                foreach (Assembly assembly in VerifiedRibbonAssemblies)
                    if (object.ReferenceEquals(assembly, type.Assembly)) return true;
            }
            return false;
        }

        /// <summary>
        /// A proxy counts as verified if the catalog resolves it directly, or if its type lives in
        /// a verified assembly. Untranslated components of a translated plug-in therefore still
        /// qualify. Any exception yields false.
        /// </summary>
        private static bool IsVerifiedRibbonProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return false;
            try
            {
                TranslationCatalog catalog = LocalizationRuntime.Catalog;
                if (catalog != null && catalog.Resolve(proxy) != null) return true;
                return IsVerifiedRibbonType(proxy.Type);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when at least one plain GH_Label in the flyout carries a verified proxy. Always
        /// false when there is no catalog.
        /// </summary>
        private static bool DropdownContainsVerifiedRibbonProxy(Control content)
        {
            if (content == null || LocalizationRuntime.Catalog == null) return false;
            foreach (Control control in content.Controls)
            {
                GH_Label label = control as GH_Label;
                IGH_ObjectProxy proxy = label == null ? null : label.Tag as IGH_ObjectProxy;
                if (label != null && label.GetType() == typeof(GH_Label) && IsVerifiedRibbonProxy(proxy)) return true;
            }
            return false;
        }


        /// <summary>
        /// Renders the flyout header in the chosen language. The header is an image made by the
        /// dropdown's private GenerateTitleImage from the owning panel's Name. The code therefore
        /// swaps the name to the desired text, invokes the method, and restores the name in the
        /// finally block whatever happens.
        /// </summary>
        private static void TranslateRibbonDropdownTitle(GH_RibbonDropdown dropdown, LocalizationMode mode, bool localizeRibbonFlyouts)
        {
            if (dropdown == null || dropdown.GetType() != typeof(GH_RibbonDropdown)) return;
            GH_RibbonPanel owner = ResolveExactField(dropdown, "m_owner") as GH_RibbonPanel;
            Control panelBar = ResolveExactControlMember(dropdown, "pnlBar");
            MethodInfo native = typeof(GH_RibbonDropdown).GetMethod("GenerateTitleImage",
                DeclaredInstance);
            // Every reflected piece must be present and exact; otherwise the header is left as
            // drawn.
            if (owner == null || owner.GetType() != typeof(GH_RibbonPanel) || panelBar == null
                || native == null || native.DeclaringType != typeof(GH_RibbonDropdown)) return;
            // On the first visit the state records the panel's current name as both original and
            // last rendered. An English pass over an untouched header therefore renders nothing.
            RibbonTitleState state = RibbonTitleStates.GetValue(dropdown, delegate(GH_RibbonDropdown key)
            {
                string original = owner.Name ?? string.Empty;
                return new RibbonTitleState { Original = original, LastRendered = original };
            });
            // After one failure, this dropdown's header is never retried.
            if (state.Failed) return;
            string current = owner.Name ?? string.Empty;
            // The owner renamed the panel since the last visit, so the new name is adopted and a
            // re-render is forced.
            if (!string.Equals(current, state.Original, StringComparison.Ordinal))
            { state.Original = current; state.LastRendered = null; }
            string chinese;
            string desired = localizeRibbonFlyouts && mode != LocalizationMode.English
                && RibbonPanelTranslations.TryGetValue(state.Original, out chinese) ? chinese : state.Original;
            // Skips the re-render when the header already shows the desired text. Example: after
            // the first pass turns the Curve panel's header Chinese, LastRendered holds that
            // Chinese text, so every later pass in the same mode returns here.
            if (string.Equals(desired, state.LastRendered, StringComparison.Ordinal)) return;
            Image previous = panelBar.BackgroundImage;
            bool completed = false;
            // LastRendered is updated only after the invoke returns. On an exception, Failed is
            // set and the error is logged.
            try { owner.Name = desired; native.Invoke(dropdown, null); completed = true; state.LastRendered = desired; }
            catch (Exception ex) { state.Failed = true; LocalizationRuntime.SafeLog("GH 工具栏展开面板标题汉化失败，已保留官方标题", ex); }
            finally { owner.Name = state.Original; }
            // The old header image is disposed only when a completed render actually replaced it.
            // An unchanged or failed render never disposes the image still on screen.
            if (completed && previous != null && !object.ReferenceEquals(previous, panelBar.BackgroundImage)) previous.Dispose();
            panelBar.Invalidate();
        }

        /// <summary>
        /// Leading whitespace on the label is ignored; the rest must match exactly,
        /// case-sensitively. An empty or blank proxy name never matches.
        /// </summary>
        private static bool RibbonLabelMatchesProxy(string labelText, string proxyName)
        {
            if (string.IsNullOrWhiteSpace(proxyName)) return false;
            return string.Equals((labelText ?? string.Empty).TrimStart(), proxyName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps the label's leading whitespace and replaces everything after it. Example: two
        /// spaces followed by an English name become those two spaces followed by the Chinese name.
        /// </summary>
        private static string ComposeRibbonLabel(string original, string chinese)
        {
            string source = original ?? string.Empty;
            int index = 0; while (index < source.Length && char.IsWhiteSpace(source[index])) index++;
            return source.Substring(0, index) + (chinese ?? string.Empty);
        }

        /// <summary>
        /// Returns the Chinese panel name only when flyouts are enabled, the mode is not English
        /// and the name is listed. Otherwise it returns the English name, or an empty string for
        /// null.
        /// </summary>
        private static string ComposeRibbonPanelBarTitle(string english, LocalizationMode mode, bool localizeRibbonFlyouts)
        {
            string source = english ?? string.Empty;
            string chinese;
            return localizeRibbonFlyouts && mode != LocalizationMode.English && RibbonPanelTranslations.TryGetValue(source, out chinese)
                ? chinese : source;
        }

        /// <summary>
        /// Same rule as for panel bars, but using the tab table.
        /// </summary>
        private static string ComposeRibbonTabDisplayTitle(string english, LocalizationMode mode, bool localizeRibbonFlyouts)
        {
            string source = english ?? string.Empty;
            string chinese;
            return localizeRibbonFlyouts && mode != LocalizationMode.English && RibbonTabTranslations.TryGetValue(source, out chinese)
                ? chinese : source;
        }

        /// <summary>
        /// Translates each listed member that can be reached from the editor's main menu strip,
        /// then passes the tutorial entries to DialogUiTranslator. When there is no main menu
        /// strip, nothing is done.
        /// </summary>
        private static void TranslateCoreMenus(GH_DocumentEditor editor, LocalizationMode mode)
        {
            MenuStrip main = editor.MainMenuStrip;
            if (main == null) return;
            foreach (string memberName in CoreMenuMemberNames)
            {
                ToolStripItem item = ResolveOfficialEditorMember<ToolStripItem>(editor, memberName);
                // Items found by name but hosted elsewhere, on another strip or detached, are left
                // alone.
                if (item != null && IsDescendantOf(item, main)) TranslateMenuItem(item, mode);
            }
            DialogUiTranslator.TranslateTutorialMenus(editor, mode);
        }

        /// <summary>
        /// Translates the canvas toolbar's button texts and tooltips from the specs. The toolbar
        /// must be an exact GH_Toolstrip from Grasshopper, and each item must be owned by it,
        /// directly or through nested dropdowns.
        /// </summary>
        private static void TranslateCanvasToolbar(GH_DocumentEditor editor, LocalizationMode mode)
        {
            GH_Toolstrip toolbar = ResolveOfficialEditorMember<GH_Toolstrip>(editor, "CanvasToolbar");
            if (toolbar == null || toolbar.GetType() != typeof(GH_Toolstrip) || toolbar.GetType().Assembly != GrasshopperAssembly) return;

            foreach (CanvasToolbarItemSpec spec in CanvasToolbarItemSpecs)
            {
                ToolStripItem item = ResolveOfficialEditorMember<ToolStripItem>(editor, spec.MemberName);
                if (item == null || !IsOwnedByToolStrip(item, toolbar)) continue;
                // Text and tooltip are checked independently. An item whose tooltip matches but
                // whose text does not still gets its tooltip translated.
                if (spec.ExpectedText != null)
                    ApplyExactText(TextStates, item, item.Text, spec.ExpectedText, spec.ChineseText, mode, delegate(string value) { item.Text = value; });
                if (spec.ExpectedToolTip != null)
                    ApplyExactText(ToolTipTextStates, item, item.ToolTipText, spec.ExpectedToolTip, spec.ChineseToolTip, mode, delegate(string value) { item.ToolTipText = value; });
            }
            toolbar.Invalidate();
        }

        /// <summary>
        /// Walks up from the item to its owner strip. When that strip is a dropdown, the walk moves
        /// to the dropdown's owner item and its strip, and so on, until the root is reached or the
        /// chain ends. An item in a submenu thus climbs to the submenu's owner item and then to
        /// that item's strip.
        /// </summary>
        private static bool IsOwnedByToolStrip(ToolStripItem item, ToolStrip root)
        {
            ToolStripItem current = item;
            while (current != null) { ToolStrip owner = current.Owner; if (owner == root) return true; ToolStripDropDown dropDown = owner as ToolStripDropDown; current = dropDown == null ? null : dropDown.OwnerItem; }
            return false;
        }

        /// <summary>
        /// Hit test for a ribbon tooltip. The panel must be exact, visible and contain the point,
        /// and the first visible exact item that contains the point is returned.
        /// </summary>
        private static GH_RibbonItem FindVisibleRibbonItem(GH_RibbonPanel panel, Point point)
        {
            if (panel == null || panel.GetType() != typeof(GH_RibbonPanel) || !panel.Visible || !panel.Contains(point)) return null;
            foreach (GH_RibbonItem item in panel.VisibleItems)
                if (item != null && item.GetType() == typeof(GH_RibbonItem) && item.Visible && item.Contains(point)) return item;
            return null;
        }

        /// <summary>
        /// English restores the remembered original. Otherwise the normalized original is looked up
        /// in MenuTranslations and, failing that, in the dynamic Close, Undo and Redo patterns. A
        /// caption with no translation keeps whatever it shows now.
        /// </summary>
        private static void TranslateMenuItem(ToolStripItem item, LocalizationMode mode)
        {
            TextState state = GetTextState(item, item.Text);
            AdoptOwnerChange(state, item.Text);
            string original = state.Original;
            if (mode == LocalizationMode.English) { SetRememberedText(state, original, delegate(string value) { item.Text = value; }); return; }
            string chinese;
            if (!MenuTranslations.TryGetValue(Normalize(original), out chinese)) { chinese = TranslateDynamicCoreCaption(item, original); if (chinese == null) return; }
            // Example: an ampersand before S in Save Document, a tab and Ctrl+S becomes, in
            // Chinese mode, the Chinese text, then (&S), then the same tab and shortcut.
            string translated = ComposeTranslated(chinese, original, mode);
            SetRememberedText(state, translated, delegate(string value) { item.Text = value; });
        }

        /// <summary>
        /// Finds any open settings or document-properties dialog by its exact Grasshopper type name
        /// and translates it in place.
        /// </summary>
        private static void TranslateOfficialDialogs(GH_DocumentEditor editor, LocalizationMode mode)
        {
            for (int index = 0; index < Application.OpenForms.Count; index++)
            {
                Form form = Application.OpenForms[index];
                if (IsExactGrasshopperType(form, "Grasshopper.GUI.GH_SettingsGUI")) TranslateSettingsGui(form, mode);
                else if (IsExactGrasshopperType(form, "Grasshopper.GUI.GH_DocumentPropertiesEditor")) TranslateDocumentProperties(form, mode);
            }
        }

        /// <summary>
        /// Lets callers outside this class translate a settings form they already hold. It returns
        /// false, and does nothing, for any other form.
        /// </summary>
        internal static bool RefreshSettingsForm(Form form, LocalizationMode mode)
        {
            if (!IsExactGrasshopperType(form, "Grasshopper.GUI.GH_SettingsGUI")) return false;
            TranslateSettingsGui(form, mode);
            return true;
        }

        /// <summary>
        /// Translates the settings dialog: first the window title, then every setting whose
        /// frontend object, Name and Category match a spec, including its group box caption and
        /// listed child controls. The categories of matched settings are collected, so the overlay
        /// paints only those names and plug-in categories stay English.
        /// </summary>
        private static void TranslateSettingsGui(Form form, LocalizationMode mode)
        {
            if (form == null || form.IsDisposed || form.Disposing) return;
            ApplyExactControlText(form, "Grasshopper Settings", "Grasshopper 设置", mode);
            IEnumerable settings = ResolveExactField(form, "m_settings") as IEnumerable;
            HashSet<string> officialCategories = new HashSet<string>(StringComparer.Ordinal);
            if (settings != null) foreach (object setting in settings)
            {
                if (!IsExactGrasshopperType(setting, "Grasshopper.GUI.GH_SettingsGUI+Setting")) continue;
                object frontend = ResolveExactField(setting, "m_setting");
                if (frontend == null || frontend.GetType().Assembly != GrasshopperAssembly) continue;
                SettingSpec spec;
                // The spec is found by the frontend object's type name and must also agree on Name
                // and Category, so the same type reused under another name is rejected.
                if (!SettingSpecs.TryGetValue(frontend.GetType().FullName, out spec) || !MatchesOfficialFrontend(frontend, spec)) continue;
                officialCategories.Add(spec.Category);
                GroupBox group = ResolveExactField(setting, "m_group") as GroupBox;
                if (group != null) ApplyExactControlText(group, spec.EnglishName, spec.ChineseName, mode);
                Control control = ResolveExactField(setting, "m_control") as Control;
                // The control hosting the options must be exactly the spec's control type before
                // any of its children are touched.
                if (control == null || !IsExactGrasshopperType(control, spec.ControlTypeName)) continue;
                foreach (ControlTextSpec textSpec in spec.Texts)
                {
                    Control target = ResolveExactControlMember(control, textSpec.MemberName);
                    if (target != null) ApplyExactControlText(target, textSpec.ExpectedEnglish, textSpec.Chinese, mode);
                }
            }
            SettingsCategoryOverlay overlay;
            // The overlay is created once per form and receives the current mode and categories on
            // every pass.
            if (!SettingsOverlays.TryGetValue(form, out overlay)) { overlay = new SettingsCategoryOverlay(form); SettingsOverlays.Add(form, overlay); }
            overlay.Update(mode, officialCategories);
        }

        /// <summary>
        /// Translates the document properties dialog: first its dynamic title, then each listed
        /// control whose text equals the expected English.
        /// </summary>
        private static void TranslateDocumentProperties(Form form, LocalizationMode mode)
        {
            if (form == null || form.IsDisposed || form.Disposing) return;
            TranslateDocumentPropertiesTitle(form, mode);
            foreach (ControlTextSpec spec in DocumentPropertyTexts)
            {
                Control control = ResolveExactControlMember(form, spec.MemberName);
                if (control != null) ApplyExactControlText(control, spec.ExpectedEnglish, spec.Chinese, mode);
            }
            form.Invalidate(true);
        }

        /// <summary>
        /// Only titles of the form Properties for followed by a document name are translated; any
        /// other title is left as it is. Example: Properties for bridge.gh becomes the Chinese
        /// label, a colon and bridge.gh. Bilingual mode appends a middle dot and the original
        /// title.
        /// </summary>
        private static void TranslateDocumentPropertiesTitle(Form form, LocalizationMode mode)
        {
            TextState state = GetTextState(form, form.Text);
            AdoptOwnerChange(state, form.Text);
            string original = state.Original ?? string.Empty;
            if (mode == LocalizationMode.English)
            { SetRememberedText(state, original, delegate(string value) { form.Text = value; }); return; }
            const string prefix = "Properties for ";
            // The prefix match ignores case, while the document name is taken unchanged from the
            // original.
            if (!original.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return;
            string documentName = original.Substring(prefix.Length);
            string chinese = string.IsNullOrWhiteSpace(documentName)
                ? "文档属性" : "文档属性：" + documentName;
            string translated = mode == LocalizationMode.Bilingual
                ? chinese + " · " + original : chinese;
            SetRememberedText(state, translated, delegate(string value) { form.Text = value; });
        }

        /// <summary>
        /// Keys the state by the control and writes back to its Text.
        /// </summary>
        private static void ApplyExactControlText(Control control, string expectedEnglish, string chinese, LocalizationMode mode)
        {
            ApplyExactText(control, control.Text, expectedEnglish, chinese, mode, delegate(string value) { control.Text = value; });
        }

        /// <summary>
        /// Uses the shared Text state table; tooltip callers must use the overload with
        /// ToolTipTextStates.
        /// </summary>
        private static void ApplyExactText(object key, string current, string expectedEnglish, string chinese, LocalizationMode mode, Action<string> setter)
        {
            ApplyExactText(TextStates, key, current, expectedEnglish, chinese, mode, setter);
        }

        /// <summary>
        /// The core rule: remember the original, adopt owner changes, and rewrite only when the
        /// original equals the expected English after Normalize, ignoring case. English writes the
        /// original back; other modes compose the text from the Chinese. Example: expected Cancel
        /// and a current &amp;Cancel normalize to the same text, so Chinese mode shows the Chinese
        /// followed by (&amp;C).
        /// </summary>
        private static void ApplyExactText(ConditionalWeakTable<object, TextState> states, object key, string current, string expectedEnglish, string chinese, LocalizationMode mode, Action<string> setter)
        {
            TextState state = GetTextState(states, key, current);
            AdoptOwnerChange(state, current);
            string original = state.Original ?? string.Empty;
            // 未知 Grasshopper 版本或未来社区版文字不可能被误读为已知官方文本。
            if (!string.Equals(Normalize(original), Normalize(expectedEnglish), StringComparison.OrdinalIgnoreCase)) return;
            string translated = mode == LocalizationMode.English ? original : ComposeTranslated(chinese, original, mode);
            SetRememberedText(state, translated, setter);
        }

        /// <summary>
        /// Reads the public Name and Category string properties of the frontend object. Name is
        /// compared after Normalize and Category exactly, both case-sensitively. Missing or
        /// non-string properties reject the match.
        /// </summary>
        private static bool MatchesOfficialFrontend(object frontend, SettingSpec spec)
        {
            Type type = frontend.GetType();
            if (type.FullName != spec.FrontendTypeName || type.Assembly != GrasshopperAssembly) return false;
            PropertyInfo nameProperty = type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
            PropertyInfo categoryProperty = type.GetProperty("Category", BindingFlags.Public | BindingFlags.Instance);
            if (nameProperty == null || categoryProperty == null || nameProperty.PropertyType != typeof(string) || categoryProperty.PropertyType != typeof(string)) return false;
            string name = nameProperty.GetValue(frontend, null) as string;
            string category = categoryProperty.GetValue(frontend, null) as string;
            return string.Equals(Normalize(name), Normalize(spec.EnglishName), StringComparison.Ordinal) && string.Equals(category, spec.Category, StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads a member declared on GH_DocumentEditor itself, trying a property before a field of
        /// the same name. It is returned only if assignable to T; anything else, including a
        /// reflection error, gives null.
        /// </summary>
        private static T ResolveOfficialEditorMember<T>(GH_DocumentEditor editor, string memberName) where T : class
        {
            if (!IsOfficialEditor(editor)) return null;
            try
            {
                PropertyInfo property = OfficialEditorType.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.DeclaringType == OfficialEditorType && typeof(T).IsAssignableFrom(property.PropertyType)) return property.GetValue(editor, null) as T;
                FieldInfo field = OfficialEditorType.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null && field.DeclaringType == OfficialEditorType && typeof(T).IsAssignableFrom(field.FieldType)) return field.GetValue(editor) as T;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Reads a field declared directly on the owner's runtime type, so inherited fields are not
        /// found, and only for owners from the Grasshopper assembly. Returns null if the field is
        /// absent or reading it fails.
        /// </summary>
        private static object ResolveExactField(object owner, string fieldName)
        {
            if (owner == null || owner.GetType().Assembly != GrasshopperAssembly) return null;
            try
            {
                Type type = owner.GetType();
                FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                return field != null && field.DeclaringType == type ? field.GetValue(owner) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves a child control by member name on the owner's exact type. It tries a
        /// Control-typed property first, then a field with the given name, then the same name with
        /// its leading underscores reduced to one. Example: pnlContent tries pnlContent and then
        /// _pnlContent, while _iconLabel tries _iconLabel twice.
        /// </summary>
        private static Control ResolveExactControlMember(Control owner, string memberName)
        {
            if (owner == null || owner.GetType().Assembly != GrasshopperAssembly) return null;
            Type type = owner.GetType();
            try
            {
                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.DeclaringType == type && typeof(Control).IsAssignableFrom(property.PropertyType)) return property.GetValue(owner, null) as Control;
                foreach (string candidate in new[] { memberName, "_" + memberName.TrimStart('_') })
                {
                    FieldInfo field = type.GetField(candidate, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    if (field != null && field.DeclaringType == type && typeof(Control).IsAssignableFrom(field.FieldType)) return field.GetValue(owner) as Control;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rejects subclasses and look-alike types from other assemblies.
        /// </summary>
        private static bool IsOfficialEditor(GH_DocumentEditor editor) { return editor != null && editor.GetType() == OfficialEditorType && editor.GetType().Assembly == GrasshopperAssembly; }
        /// <summary>
        /// Compares full type names, which use a plus sign for nested types such as the settings
        /// dialog's Setting and Category classes.
        /// </summary>
        private static bool IsExactGrasshopperType(object value, string fullName) { return value != null && value.GetType().Assembly == GrasshopperAssembly && string.Equals(value.GetType().FullName, fullName, StringComparison.Ordinal); }
        /// <summary>
        /// The same owner-chain walk as IsOwnedByToolStrip, here ending at the main menu strip.
        /// </summary>
        private static bool IsDescendantOf(ToolStripItem item, MenuStrip root)
        {
            ToolStripItem current = item;
            while (current != null)
            {
                ToolStrip owner = current.Owner;
                if (owner == root) return true;
                ToolStripDropDown dropDown = owner as ToolStripDropDown;
                current = dropDown == null ? null : dropDown.OwnerItem;
            }
            return false;
        }

        private static TextState GetTextState(object key, string original) { return GetTextState(TextStates, key, original); }
        /// <summary>
        /// Returns the existing state for the key, or creates one that records the given text as
        /// the original. The original is fixed on first sight and only AdoptOwnerChange replaces
        /// it.
        /// </summary>
        private static TextState GetTextState(ConditionalWeakTable<object, TextState> states, object key, string original)
        {
            TextState state;
            if (!states.TryGetValue(key, out state)) { state = new TextState { Original = original ?? string.Empty }; states.Add(key, state); }
            return state;
        }
        /// <summary>
        /// After a rewrite, a current text that differs from what was written means the owner
        /// changed it. That text becomes the new original and LastApplied is cleared. Before any
        /// rewrite, while LastApplied is null, nothing is adopted. Example: Undo Add X is written
        /// as its Chinese form, then Grasshopper sets Undo Move Y; the next pass records Undo Move
        /// Y as the original.
        /// </summary>
        private static void AdoptOwnerChange(TextState state, string current) { if (state.LastApplied != null && !string.Equals(current, state.LastApplied, StringComparison.Ordinal)) { state.Original = current ?? string.Empty; state.LastApplied = null; } }
        /// <summary>
        /// Records the written value so that the next pass can tell its own writes apart from the
        /// owner's.
        /// </summary>
        private static void SetRememberedText(TextState state, string value, Action<string> setter) { setter(value); state.LastApplied = value; }

        /// <summary>
        /// Builds the displayed caption. Leading whitespace is kept, and everything from the first
        /// tab on, such as a shortcut, is appended unchanged. Bilingual mode puts the Chinese, a
        /// middle dot and the English with its ampersand. Other non-English modes append the
        /// English mnemonic in parentheses so the access key still works.
        /// </summary>
        private static string ComposeTranslated(string chinese, string original, LocalizationMode mode)
        {
            string source = original ?? string.Empty;
            int leadingCount = 0;
            while (leadingCount < source.Length && char.IsWhiteSpace(source[leadingCount])) leadingCount++;
            string leading = source.Substring(0, leadingCount);
            string body = source.Substring(leadingCount);
            int tabIndex = body.IndexOf('\t');
            string display = tabIndex >= 0 ? body.Substring(0, tabIndex) : body;
            string suffix = tabIndex >= 0 ? body.Substring(tabIndex) : string.Empty;
            if (mode == LocalizationMode.Bilingual) return leading + chinese + " · " + display + suffix;
            char mnemonic = FindMnemonic(display);
            // Example: an ampersand before E in Edit gives the Chinese followed by (&E). A caption
            // with no mnemonic gets no parentheses.
            return leading + chinese + (mnemonic == '\0' ? string.Empty : "(&" + char.ToUpperInvariant(mnemonic) + ")") + suffix;
        }

        /// <summary>
        /// Produces the comparison key. Accelerators are removed, leading spaces dropped and any
        /// text after a tab cut off, then trailing periods, ellipsis characters and surrounding
        /// spaces are removed. Example: &amp;Preferences... followed by a tab and Ctrl+P gives
        /// Preferences. Null gives an empty string.
        /// </summary>
        private static string Normalize(string text)
        {
            string normalized = RemoveAccelerators(text).TrimStart();
            int tabIndex = normalized.IndexOf('\t');
            if (tabIndex >= 0) normalized = normalized.Substring(0, tabIndex);
            return normalized.Trim().TrimEnd('.', '…').Trim();
        }

        /// <summary>
        /// Drops single ampersands and turns each doubled ampersand into one literal ampersand. A
        /// lone ampersand at the end is dropped.
        /// </summary>
        private static string RemoveAccelerators(string text)
        {
            string source = text ?? string.Empty; StringBuilder output = new StringBuilder(source.Length);
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] != '&') { output.Append(source[index]); continue; }
                if (index + 1 < source.Length && source[index + 1] == '&') { output.Append('&'); index++; }
            }
            return output.ToString();
        }

        /// <summary>
        /// Returns the character after the first single ampersand, skipping escaped double
        /// ampersands. A lone ampersand at the very end, or none at all, yields the null character.
        /// </summary>
        private static char FindMnemonic(string text)
        {
            string source = text ?? string.Empty;
            for (int index = 0; index + 1 < source.Length; index++)
            {
                if (source[index] != '&') continue;
                if (source[index + 1] == '&') { index++; continue; }
                return source[index + 1];
            }
            return '\0';
        }

        /// <summary>
        /// Table of the settings dialog's entries. The first argument is the key matched against
        /// the type of the m_setting object and the second is the type the hosting control must
        /// have. They are followed by the category, the English and Chinese group titles, and the
        /// child control texts.
        /// </summary>
        private static Dictionary<string, SettingSpec> BuildSettingSpecs()
        {
            SettingSpec[] specs =
            {
                Setting("Grasshopper.GUI.GH_AlignWidgetSettingsUI", "Grasshopper.GUI.SettingsControls.GH_AlignWidgetFrontEnd", "Widgets", "Align", "对齐", Text("checkShow", "Show Align widget", "显示对齐小工具")),
                Setting("Grasshopper.GUI.GH_AuthorSettingsUI", "Grasshopper.GUI.SettingsControls.GH_AuthorSettings_FrontEnd", "Author", "Author", "作者", Text("NameLabel", "Name", "姓名"), Text("CompnayLabel", "Company", "公司"), Text("CopyrightLabel", "Copyright", "版权"), Text("AddressLabel", "Address", "地址"), Text("WebsiteLabel", "Website", "网站"), Text("EmailLabel", "E-mail", "电子邮箱"), Text("PhoneLabel", "Phone", "电话")),
                Setting("Grasshopper.GUI.GH_AutoSaveSettingsUI", "Grasshopper.GUI.SettingsControls.GH_AutoSaveSettingsFrontEnd", "Files", "AutoSave", "自动保存", Text("checkEnable", "Enable AutoSave", "启用自动保存"), Text("checkDocumentUnload", "On document unload event", "卸载文档时保存"), Text("checkObjectAdded", "On object added event", "添加对象时保存"), Text("checkObjectDeleted", "On object deleted event", "删除对象时保存"), Text("checkDataMapping", "On data mapping event", "数据映射时保存"), Text("checkConnector", "On wire event", "连线变化时保存"), Text("checkObjectChanged", "On object changed event", "对象变化时保存"), Text("btnDeleteRecoveryFiles", "Delete", "删除"), Text("btnDeleteUnassociatedFiles", "Delete", "删除"), Text("btnShowRecoveryFolder", "Show", "显示")),
                Setting("Grasshopper.GUI.GH_CanvasOverlaySettingsUI", "Grasshopper.GUI.SettingsControls.GH_CanvasOverlaySettingsFrontEnd", "Interface", "Overlay Graphics", "叠加图形", Text("checkDisplayIncompatible", "Display Incompatible", "显示不兼容标记"), Text("checkDisplayObsolete", "Display Obsolete", "显示过时标记")),
                Setting("Grasshopper.GUI.GH_CanvasZuiSettingsUI", "Grasshopper.GUI.SettingsControls.GH_ZuiZoomFrontEnd", "Widgets", "Zooming widgets", "缩放小工具", Text("ZuiLabel", "Set the zoom level at which Canvas ZUI elements are shown/hidden.", "设置画布 ZUI 元素显示或隐藏的缩放级别。")),
                Setting("Grasshopper.GUI.GH_CapsuleDisabledPaletteSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings", "Palette", "Disabled Capsule", "禁用组件配色"), Setting("Grasshopper.GUI.GH_CapsuleErrorPaletteSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings", "Palette", "Error Capsule", "错误组件配色"), Setting("Grasshopper.GUI.GH_CapsuleHiddenPaletteSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings", "Palette", "Hidden Capsule", "隐藏组件配色"), Setting("Grasshopper.GUI.GH_CapsuleStandardPaletteSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings", "Palette", "Standard Capsule", "标准组件配色"), Setting("Grasshopper.GUI.GH_CapsuleWarningPaletteSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings", "Palette", "Warning Capsule", "警告组件配色"),
                Setting("Grasshopper.GUI.GH_CompassWidgetSettingsUI", "Grasshopper.GUI.SettingsControls.GH_CompassWidgetFrontEnd", "Widgets", "Compass", "指南针", Text("checkShow", "Show Compass widget", "显示指南针小工具"), Text("checkDrawObjects", "Draw object bubbles", "显示对象气泡"), Text("checkDrawSelected", "Only draw selected objects", "仅显示所选对象")),
                Setting("Grasshopper.GUI.GH_ComponentMenuSettingsUI", "Grasshopper.GUI.SettingsControls.GH_ObjectMenuSettingsFrontEnd", "Interface", "Context Menus", "右键菜单", Text("checkShowParameterSubMenu", "Show Parameter submenus", "显示参数子菜单")),
                Setting("Grasshopper.GUI.GH_DefaultPreviewSettingsUI", "Grasshopper.GUI.SettingsControls.GH_DefaultPreviewColourSettingsFrontEnd", "Viewport", "Default Template Materials", "默认模板材质", Text("LabelSelected", "Selected", "已选择"), Text("LabelNormal", "Normal", "普通")),
                Setting("Grasshopper.GUI.GH_DocumentPreviewSettingsUI", "Grasshopper.GUI.SettingsControls.GH_DocumentPreviewColourSettingsFrontEnd", "Viewport", "Document Materials", "文档材质", Text("LabelSelected", "Selected", "已选择"), Text("LabelNormal", "Normal", "普通")),
                Setting("Grasshopper.GUI.GH_FontConsoleSettingsUI", "Grasshopper.GUI.SettingsControls.GH_FontFamilySettingsFrontEnd", "Fonts", "Console Font", "控制台字体"), Setting("Grasshopper.GUI.GH_FontScriptSettingsUI", "Grasshopper.GUI.SettingsControls.GH_FontFamilySettingsFrontEnd", "Fonts", "Script Font", "脚本字体"), Setting("Grasshopper.GUI.GH_FontStandardSettingsUI", "Grasshopper.GUI.SettingsControls.GH_FontFamilySettingsFrontEnd", "Fonts", "Standard Font", "标准字体"),
                Setting("Grasshopper.GUI.GH_FormattingSettingsUI", "Grasshopper.GUI.SettingsControls.GH_NumberFormattingSettingsFrontEnd", "Display", "Formatting", "数值格式", Text("CheckInteger", "Special case integers", "整数特殊处理"), Text("CheckPi", "Special case Pi", "圆周率特殊处理"), Text("labelDecimals", "D - Decimals", "十进制小数位"), Text("labelScientificDecimals", "E - Decimals", "科学计数法小数位"), Text("LabelWarning", "Changes to formatting will not take effect until the solution is recomputed.", "重新计算后，格式更改才会生效。"), Text("Label2", "E - Upper", "大写 E"), Text("Label1", "E - Lower", "小写 e")),
                Setting("Grasshopper.GUI.GH_GHALoadSettingsUI", "Grasshopper.GUI.SettingsControls.GH_GHALoadingOptionsFrontEnd", "Solver", "Plug-in Loading", "插件加载"),
                Setting("Grasshopper.GUI.GH_GumballAndMeshingSettingsUI", "Grasshopper.GUI.SettingsControls.GH_PreviewSettingsFrontEnd", "Viewport", "Preview Display", "预览显示", Text("GumballCheck", "Display Gumballs", "显示操纵轴"), Text("NoMeshRadio", "No preview meshes", "不生成预览网格"), Text("SmoothMeshRadio", "Smooth preview meshes", "平滑预览网格"), Text("CoarseMeshRadio", "Coarse preview meshes", "粗略预览网格"), Text("RhinoMeshRadio", "Rhino preview meshes", "使用 Rhino 预览网格"), Text("CustomMeshRadio", "Custom preview meshes", "自定义预览网格")),
                Setting("Grasshopper.GUI.GH_MarkovWidgetSettingsUI", "Grasshopper.GUI.SettingsControls.GH_MarkovWidgetSettingFrontEnd", "Widgets", "Markov", "马尔可夫建议", Text("checkShow", "Show Markov widget", "显示马尔可夫建议小工具"), Text("labelSuggestions", "Suggestions", "建议数量"), Text("labelCorner", "Docking corner", "停靠角落")),
                Setting("Grasshopper.GUI.GH_MenuShortcutSettingsUI", "Grasshopper.GUI.SettingsControls.GH_MenuShortcutFrontEnd", "Interface", "Shortcuts", "快捷键"),
                Setting("Grasshopper.GUI.GH_MessagesWidgetSettingsUI", "Grasshopper.GUI.SettingsControls.GH_MessageWidgetFrontEnd", "Widgets", "Messages", "消息", Text("checkShow", "Show Messages widget", "显示消息小工具")),
                Setting("Grasshopper.GUI.GH_MRUSettingsUI", "Grasshopper.GUI.SettingsControls.GH_RecentFilesSettingsFrontEnd", "Files", "Recent Files", "最近使用的文件", Text("RemoveAllFiles", "Remove all files", "移除全部文件"), Text("RemoveMissingFiles", "Remove missing files", "移除丢失的文件")),
                Setting("Grasshopper.GUI.GH_ProfilerWidgetSettingsUI", "Grasshopper.GUI.SettingsControls.GH_ProfilerWidgetFrontEnd", "Widgets", "Profiler", "性能分析器", Text("checkShow", "Show Profiler widget", "显示性能分析器小工具")),
                Setting("Grasshopper.GUI.GH_PruderySettingsUI", "Grasshopper.GUI.SettingsControls.GH_PruderySettingsFrontEnd", "Interface", "Content Filter", "内容过滤"),
                Setting("Grasshopper.GUI.GH_RibbonSettingsUI", "Grasshopper.GUI.SettingsControls.GH_RibbonSettingsFrontEnd", "Interface", "Ribbon", "功能区", Text("checkShowAll", "Show obscure components", "显示隐藏组件"), Text("checkShowSeparators", "Show icon separators", "显示图标分隔线"), Text("checkShowRibbon", "Show component tabs", "显示组件选项卡"), Text("CheckShowIcons", "Show tab icons", "显示选项卡图标")),
                Setting("Grasshopper.GUI.GH_SolverSettingsUI", "Grasshopper.GUI.SettingsControls.GH_SolverSettings_FrontEnd", "Solver", "Solver", "求解器", Text("checkEnableSolver", "Enable Solver", "启用求解器"), Text("checkSolverUndo", "Solver Undo", "求解器撤销")),
                Setting("Grasshopper.GUI.GH_TemplatePathSettingsUI", "Grasshopper.GUI.SettingsControls.GH_TemplateFileSettings", "Files", "Template File", "模板文件", Text("InfoLabel", "Template to use when creating a new file.", "新建文件时使用的模板。")),
                Setting("Grasshopper.GUI.GH_TooltipWiggleSettingsUI", "Grasshopper.GUI.SettingsControls.GH_TooltipSettings_FrontEnd", "Interface", "Tooltips", "工具提示")
            };
            // Add is used instead of the indexer, so a repeated key throws during type
            // initialization rather than overwriting an earlier spec.
            Dictionary<string, SettingSpec> result = new Dictionary<string, SettingSpec>(StringComparer.Ordinal);
            foreach (SettingSpec spec in specs) result.Add(spec.FrontendTypeName, spec);
            return result;
        }

        /// <summary>
        /// A null params array becomes an empty one, so spec.Texts can be enumerated without a null
        /// check.
        /// </summary>
        private static SettingSpec Setting(string frontendTypeName, string controlTypeName, string category, string englishName, string chineseName, params ControlTextSpec[] texts) { return new SettingSpec { FrontendTypeName = frontendTypeName, ControlTypeName = controlTypeName, Category = category, EnglishName = englishName, ChineseName = chineseName, Texts = texts ?? new ControlTextSpec[0] }; }
        private static ControlTextSpec Text(string memberName, string expectedEnglish, string chinese) { return new ControlTextSpec { MemberName = memberName, ExpectedEnglish = expectedEnglish, Chinese = chinese }; }
        /// <summary>
        /// Either the text pair or the tooltip pair may be null to leave that property untouched.
        /// </summary>
        private static CanvasToolbarItemSpec CanvasItem(string memberName, string expectedText, string chineseText, string expectedToolTip, string chineseToolTip) { return new CanvasToolbarItemSpec { MemberName = memberName, ExpectedText = expectedText, ChineseText = chineseText, ExpectedToolTip = expectedToolTip, ChineseToolTip = chineseToolTip }; }
        /// <summary>
        /// Removes the entry only while it still points at this binding, so disposing an older
        /// binding cannot drop a newer one for the same editor.
        /// </summary>
        private static void RemoveBinding(GH_DocumentEditor editor, EditorBinding binding) { EditorBinding current; if (EditorBindings.TryGetValue(editor, out current) && object.ReferenceEquals(current, binding)) EditorBindings.Remove(editor); }

        /// <summary>
        /// Translates the Widgets submenu entries that are tagged with Grasshopper's own widget
        /// objects, matched by widget type name. The expected English is the widget's own Name, so
        /// an item is rewritten only while its text equals that name. Unrecognized widgets are left
        /// as they are.
        /// </summary>
        private static void TranslateWidgetMenu(GH_DocumentEditor editor, LocalizationMode mode)
        {
            ToolStripMenuItem widgets = ResolveOfficialEditorMember<ToolStripMenuItem>(editor, "mnuWidgets"); if (widgets == null) return;
            foreach (ToolStripItem item in widgets.DropDownItems)
            {
                IGH_Widget widget = item.Tag as IGH_Widget; if (widget == null || widget.GetType().Assembly != GrasshopperAssembly) continue;
                string chinese = null;
                switch (widget.GetType().FullName) { case "Grasshopper.GUI.Widgets.GH_CompassWidget": chinese = "指南针"; break; case "Grasshopper.GUI.Widgets.GH_AlignWidget": chinese = "对齐"; break; case "Grasshopper.GUI.Widgets.GH_MarkovWidget": chinese = "马尔可夫建议"; break; case "Grasshopper.GUI.Widgets.GH_ProfilerWidget": chinese = "性能分析器"; break; case "Grasshopper.GUI.Widgets.GH_MessageWidget": chinese = "消息气泡"; break; }
                if (chinese != null) ApplyExactText(item, item.Text, widget.Name, chinese, mode, delegate(string value) { item.Text = value; });
            }
        }

        /// <summary>
        /// Handles captions with variable parts: Close followed by the document name, and Undo or
        /// Redo followed by the action name. It returns null when neither pattern applies, and the
        /// caller then leaves the item untouched.
        /// </summary>
        private static string TranslateDynamicCoreCaption(ToolStripItem item, string original)
        {
            if (string.IsNullOrEmpty(original)) return null;
            // Matches on the item's Name property. A document titled unnamed is shown with the
            // Chinese word for unnamed.
            if (item.Name == "mnuClose" && original.StartsWith("Close ", StringComparison.Ordinal)) { string title = original.Substring(6); return "关闭 " + (title == "unnamed" ? "未命名" : title); }
            string prefix = item.Name == "mnuUndo" ? "Undo " : item.Name == "mnuRedo" ? "Redo " : null; if (prefix == null || !original.StartsWith(prefix, StringComparison.Ordinal)) return null;
            string action = original.Substring(prefix.Length); string[] known = { "Add ", "Delete ", "Move ", "Change ", "Set " }; string[] localized = { "添加 ", "删除 ", "移动 ", "更改 ", "设置 " };
            // The first matching verb is translated. Its subject is replaced by the first catalog
            // entry whose English name equals it exactly; an unknown subject stays English.
            for (int index = 0; index < known.Length; index++) if (action.StartsWith(known[index], StringComparison.Ordinal))
            { string subject = action.Substring(known[index].Length); TranslationCatalog catalog = LocalizationRuntime.Catalog; if (catalog != null) foreach (ComponentTranslation entry in catalog.Entries) if (entry.EnglishName == subject && !string.IsNullOrEmpty(entry.ChineseName)) { subject = entry.ChineseName; break; } action = localized[index] + subject; break; }
            string nestedChinese;
            // The whole action is also looked up as a menu caption. Example: Undo Paste matches no
            // verb, but Paste is found here, giving the Undo prefix plus the Chinese for Paste.
            if (MenuTranslations.TryGetValue(Normalize(action), out nestedChinese)) action = nestedChinese;
            return (prefix == "Undo " ? "撤销：" : "重做：") + action;
        }

        /// <summary>
        /// Switches every binding to English with flyouts off and disposes all flyout tooltip
        /// bindings, which restores the native tooltips. Captions are not rewritten here; that
        /// needs another Apply.
        /// </summary>
        internal static void RestoreRibbonDropdownTooltips()
        {
            foreach (EditorBinding binding in EditorBindings.Values) { binding.Mode = LocalizationMode.English; binding.LocalizeRibbonFlyouts = false; }
            UpdateRibbonDropdownTooltips(LocalizationMode.English, false);
        }

        /// <summary>
        /// Iterates over a copy because Dispose removes the binding from RibbonDropdownTooltips. A
        /// binding is disposed when flyouts are off, the mode is English or its dropdown is gone;
        /// otherwise it takes the new mode.
        /// </summary>
        private static void UpdateRibbonDropdownTooltips(LocalizationMode mode, bool enabled)
        {
            foreach (RibbonDropdownTooltipBinding binding in new List<RibbonDropdownTooltipBinding>(RibbonDropdownTooltips.Values))
            {
                if (!enabled || mode == LocalizationMode.English || binding.IsDisposed) binding.Dispose();
                else binding.Mode = mode;
            }
        }

        /// <summary>
        /// Creates a flyout's tooltip binding only once. This requires its content panel to sit
        /// directly in the dropdown, its native tooltip to be an exact ToolTip and its owner an
        /// exact panel. Later calls refresh the mode and hook any labels added since.
        /// </summary>
        private static void BindRibbonDropdownTooltip(GH_RibbonDropdown dropdown, LocalizationMode mode, bool enabled)
        {
            if (!enabled || mode == LocalizationMode.English || dropdown == null || dropdown.GetType() != typeof(GH_RibbonDropdown) || dropdown.IsDisposed) return;
            RibbonDropdownTooltipBinding binding;
            if (!RibbonDropdownTooltips.TryGetValue(dropdown, out binding))
            {
                Control content = ResolveExactControlMember(dropdown, "pnlContent");
                ToolTip native = ResolveExactField(dropdown, "_FlyoutTooltip") as ToolTip;
                GH_RibbonPanel owner = ResolveExactField(dropdown, "m_owner") as GH_RibbonPanel;
                if (content == null || content.Parent != dropdown || native == null || native.GetType() != typeof(ToolTip) || owner == null || owner.GetType() != typeof(GH_RibbonPanel)) return;
                binding = new RibbonDropdownTooltipBinding(dropdown, content, owner, native); RibbonDropdownTooltips.Add(dropdown, binding);
            }
            binding.Mode = mode; binding.AttachLabels();
        }

        /// <summary>
        /// Bilingual mode shows the Chinese with the original on the next line; other modes show
        /// the Chinese alone. Blank Chinese keeps the original.
        /// </summary>
        private static string RibbonTooltipText(string chinese, string original, LocalizationMode mode)
        {
            if (string.IsNullOrWhiteSpace(chinese)) return original;
            return mode == LocalizationMode.Bilingual
                ? chinese + Environment.NewLine + original : chinese;
        }

        /// <summary>
        /// Translates menu item tooltips. Each item's owner chain is climbed to the top-level
        /// strip, which must belong to this editor's form, so items on other forms are skipped.
        /// </summary>
        private static void TranslateCoreTooltips(GH_DocumentEditor editor, LocalizationMode mode)
        {
            foreach (CanvasToolbarItemSpec spec in CoreTooltipSpecs)
            {
                ToolStripItem item = ResolveOfficialEditorMember<ToolStripItem>(editor, spec.MemberName);
                if (item == null || item.Owner == null) continue;
                ToolStrip owner = item.Owner;
                while (owner is ToolStripDropDown && ((ToolStripDropDown)owner).OwnerItem != null) owner = ((ToolStripDropDown)owner).OwnerItem.Owner;
                if (owner == null || owner.FindForm() != editor) continue;
                ApplyExactText(ToolTipTextStates, item, item.ToolTipText, spec.ExpectedToolTip, spec.ChineseToolTip, mode, delegate(string value) { item.ToolTipText = value; });
            }
        }

        /// <summary>
        /// Per-editor glue created by Apply. It hooks events so the translators run again when
        /// Grasshopper rebuilds text: opening a menu root, clicking Preferences or Document
        /// Properties, clicking the ribbon, showing a ribbon tooltip and painting the ribbon. Apply
        /// sets Mode and LocalizeRibbonFlyouts, and every event reads them. The binding lives until
        /// the editor is disposed.
        /// </summary>
        private sealed class EditorBinding : IDisposable
        {
            private readonly GH_DocumentEditor _editor;
            /// <summary>
            /// The timers drive a fixed number of repeated passes after a trigger, since the dialog
            /// or flyout may appear a moment after the click.
            /// </summary>
            private readonly Timer _dialogProbe;
            private readonly Timer _ribbonProbe;
            private readonly List<ToolStripMenuItem> _menuRoots = new List<ToolStripMenuItem>();
            private readonly ToolStripItem _preferences;
            private readonly ToolStripItem _documentProperties;
            private readonly ToolStripMenuItem _dialogRoot;
            private readonly GH_Ribbon _ribbon;
            private readonly GH_TooltipComponent _ribbonTooltip;
            private readonly RibbonPanelBarWindow _ribbonPanelBarWindow;
            /// <summary>
            /// Passes still to run for the dialog and ribbon probes, decremented on each tick.
            /// </summary>
            private int _remainingDialogPasses;
            private int _remainingRibbonPasses;
            private bool _disposed;
            /// <summary>
            /// Private hit test for the tab caption under a point. When the method is absent this
            /// is null, and caption tooltips are not translated.
            /// </summary>
            private static readonly MethodInfo RibbonTabAtPointMethod = typeof(GH_Ribbon).GetMethod("TabAtPoint", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Point) }, null);

            /// <summary>
            /// An exception while hooking disposes the half-built binding, undoing the hooks made
            /// so far, and is rethrown to Apply, which logs it.
            /// </summary>
            public EditorBinding(GH_DocumentEditor editor)
            {
                _editor = editor;
                _dialogProbe = new Timer { Interval = 75 };
                _dialogProbe.Tick += DialogProbeTick;
                _ribbonProbe = new Timer { Interval = 40 };
                _ribbonProbe.Tick += RibbonProbeTick;
                try
                {
                    _ribbon = ResolveOfficialEditorMember<GH_Ribbon>(editor, "Ribbon");
                    if (_ribbon != null && _ribbon.GetType() == typeof(GH_Ribbon)
                        && _ribbon.GetType().Assembly == GrasshopperAssembly)
                    {
                        _ribbon.MouseClick += RibbonMouseClick;
                        _ribbonTooltip = ResolveExactField(_ribbon, "_GH_Tooltip")
                            as GH_TooltipComponent;
                        if (_ribbonTooltip != null && _ribbonTooltip.GetType()
                            == typeof(GH_TooltipComponent)
                            && _ribbonTooltip.GetType().Assembly == GrasshopperAssembly)
                        {
                            _ribbonTooltip.PopulateTooltip += RibbonTooltipPopulate;
                        }
                        // The paint hook reads the mode and the flag through delegates, so it
                        // follows later changes without being notified.
                        _ribbonPanelBarWindow = new RibbonPanelBarWindow(_ribbon,
                            delegate { return this.Mode; },
                            delegate { return this.LocalizeRibbonFlyouts; });
                    }
                    _preferences = ResolveOfficialEditorMember<ToolStripItem>(editor, "mnuPreferences");
                    _documentProperties = ResolveOfficialEditorMember<ToolStripItem>(editor, "mnuDocumentProperties");
                    AttachDialogItem(_preferences); AttachDialogItem(_documentProperties);
                    // Opening any of these menus re-runs the menu and tooltip translators; the
                    // File menu also starts dialog passes.
                    string[] rootNames = { "mnuFile", "mnuEdit", "mnuView", "mnuDisplay", "mnuSolution", "mnuHelp", "mnuWidgets" };
                    foreach (string rootName in rootNames)
                    {
                        ToolStripMenuItem root = ResolveOfficialEditorMember<ToolStripMenuItem>(editor, rootName);
                        if (root == null) continue;
                        root.DropDown.Opening += MenuRootDropDownOpening; _menuRoots.Add(root);
                        if (string.Equals(rootName, "mnuFile", StringComparison.Ordinal)) _dialogRoot = root;
                    }
                    _editor.Disposed += EditorDisposed;
                }
                catch { Dispose(); throw; }
            }
            public LocalizationMode Mode { get; set; }
            public bool LocalizeRibbonFlyouts { get; set; }
            /// <summary>
            /// Triggers a repaint, during which the paint hook draws the translated panel and tab
            /// names.
            /// </summary>
            public void RefreshRibbonPanelBars() { if (_ribbon != null && !_ribbon.IsDisposed) _ribbon.Invalidate(); }

            private void AttachDialogItem(ToolStripItem item)
            {
                if (item == null) return;
                item.MouseDown += DialogItemMouseDown;
                item.Click += DialogItemClick;
            }

            private void DetachDialogItem(ToolStripItem item)
            {
                if (item == null) return;
                item.MouseDown -= DialogItemMouseDown;
                item.Click -= DialogItemClick;
            }
            private void DialogItemMouseDown(object sender, MouseEventArgs e) { RequestDialogPasses(); }
            private void DialogItemClick(object sender, EventArgs e) { RequestDialogPasses(); }
            /// <summary>
            /// Translates open dialogs now and restarts the probe. With 24 passes and a 75 ms
            /// timer, 23 ticks re-translate and the 24th stops the timer, about 1.8 s after the
            /// trigger. A second trigger from MouseDown or Click only resets the count.
            /// </summary>
            private void RequestDialogPasses()
            {
                if (_disposed) return; _remainingDialogPasses = 24; TranslateOfficialDialogs(_editor, Mode); _dialogProbe.Stop(); _dialogProbe.Start();
            }
            /// <summary>
            /// A failing pass stops the probe; the dialog keeps whatever was already applied.
            /// </summary>
            private void DialogProbeTick(object sender, EventArgs e)
            {
                if (_disposed || _editor.IsDisposed || --_remainingDialogPasses <= 0)
                { _dialogProbe.Stop(); return; }
                try { TranslateOfficialDialogs(_editor, Mode); }
                catch (Exception ex) { _dialogProbe.Stop(); LocalizationRuntime.SafeLog("GH 官方设置窗口汉化探测已安全停止", ex); }
            }

            private void RibbonMouseClick(object sender, MouseEventArgs e) { RequestRibbonPasses(); }
            /// <summary>
            /// Rewrites the ribbon's own tooltip just before it shows. Three cases are tried in
            /// order: a tab caption under the point, a panel bar of the active tab, and a component
            /// item. Each changes the title only while it still equals the English name, so
            /// tooltips altered elsewhere are left alone.
            /// </summary>
            private void RibbonTooltipPopulate(object sender,
                GH_TooltipDisplayEventArgs e)
            {
                if (_disposed || e == null || !LocalizeRibbonFlyouts
                    || Mode == LocalizationMode.English || _ribbon == null
                    || !object.ReferenceEquals(e.Control, _ribbon)) return;
                try
                {
                    GH_RibbonTab captionTab = RibbonTabAtPointMethod != null
                        && RibbonTabAtPointMethod.DeclaringType == typeof(GH_Ribbon)
                        ? RibbonTabAtPointMethod.Invoke(_ribbon, new object[] { e.Point })
                        as GH_RibbonTab : null;
                    // Caption case: the tab must hold a verified proxy. Returning afterwards, even
                    // when the title did not match, keeps a caption tooltip from being treated as
                    // a panel or an item.
                    if (captionTab != null && captionTab.GetType() == typeof(GH_RibbonTab)
                        && TabContainsVerifiedRibbonProxy(captionTab))
                    {
                        if (string.Equals(e.Title, captionTab.NameFull, StringComparison.Ordinal))
                        {
                            string tabChinese;
                            if (RibbonTabTranslations.TryGetValue(captionTab.NameFull,
                                out tabChinese))
                            {
                                e.Title = ComposeTooltipTitle(tabChinese,
                                    captionTab.NameFull, Mode);
                            }
                            // The body is replaced by a summary counting panels and all their
                            // items. Example: three panels with 10, 12 and 5 items give 3 panels
                            // and 27 components.
                            int componentCount = 0;
                            foreach (GH_RibbonPanel panel in captionTab.Panels)
                                if (panel != null)
                                    componentCount += panel.AllItems.Count;
                            e.Text = "此工具列包含 " + captionTab.Panels.Count
                                + " 个面板和 " + componentCount + " 个电池。";
                        }
                        return;
                    }

                    GH_RibbonTab tab = _ribbon.ActiveTab;
                    if (tab == null || tab.GetType() != typeof(GH_RibbonTab)) return;
                    foreach (GH_RibbonPanel panel in tab.Panels)
                    {
                        if (panel == null || panel.GetType() != typeof(GH_RibbonPanel))
                            continue;
                        // The panel bar case takes priority over items of the same panel. The
                        // title is rewritten only if the panel's name is listed.
                        if (panel.PanelBarRegion().Contains(e.Point)
                            && PanelContainsVerifiedRibbonProxy(panel))
                        {
                            string panelChinese;
                            if (RibbonPanelTranslations.TryGetValue(panel.Name,
                                out panelChinese)
                                && string.Equals(e.Title, panel.Name,
                                    StringComparison.Ordinal))
                            {
                                e.Title = ComposeTooltipTitle(panelChinese,
                                    panel.Name, Mode);
                            }
                            return;
                        }
                        GH_RibbonItem item = FindVisibleRibbonItem(panel, e.Point);
                        if (item == null || item.GetType() != typeof(GH_RibbonItem))
                            continue;

                        IGH_ObjectProxy proxy = item.Proxy;
                        ComponentTranslation translation = LocalizationRuntime.Catalog == null
                            ? null : LocalizationRuntime.Catalog.Resolve(proxy);
                        string englishName = proxy == null || proxy.Desc == null
                            ? null : proxy.Desc.Name;
                        // Item case: an item without a translation, or whose title is not its
                        // English name, leaves the tooltip as it is. The search stops at the first
                        // item hit.
                        if (translation == null
                            || !string.Equals(e.Title, englishName, StringComparison.Ordinal))
                        {
                            return;
                        }

                        e.Title = ComposeTooltipTitle(translation.ChineseName,
                            englishName, Mode);
                        // The description replaces the body only when the catalog provides one.
                        if (!string.IsNullOrWhiteSpace(translation.Description))
                        {
                            e.Text = UiTextTranslator.RibbonTooltipText(
                                translation.Description, e.Text, Mode);
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    LocalizationRuntime.SafeLog("GH 工具列提示汉化失败，已保留官方英文", ex);
                }
            }

            private static string ComposeTooltipTitle(string chinese,
                string english, LocalizationMode mode)
            {
                return mode == LocalizationMode.Bilingual
                    ? chinese + " · " + english : chinese;
            }

            /// <summary>
            /// True when any panel of the tab holds a verified proxy; this decides whether the
            /// tab's caption is translated.
            /// </summary>
            internal static bool TabContainsVerifiedRibbonProxy(GH_RibbonTab tab)
            {
                if (tab == null) return false;
                foreach (GH_RibbonPanel panel in tab.Panels)
                    if (PanelContainsVerifiedRibbonProxy(panel)) return true;
                return false;
            }

            /// <summary>
            /// Checks every item of the panel, hidden ones included. Always false when there is no
            /// catalog.
            /// </summary>
            internal static bool PanelContainsVerifiedRibbonProxy(GH_RibbonPanel panel)
            {
                if (panel == null || LocalizationRuntime.Catalog == null) return false;
                foreach (GH_RibbonItem item in panel.AllItems)
                    if (item != null && UiTextTranslator.IsVerifiedRibbonProxy(item.Proxy)) return true;
                return false;
            }

            /// <summary>
            /// The same pattern for flyouts: 8 passes at 40 ms give one immediate pass and 7 ticked
            /// ones, and the 8th tick stops the timer about 320 ms after the click. A failure of
            /// the immediate pass is logged, and the ticks still retry.
            /// </summary>
            private void RequestRibbonPasses()
            {
                if (_disposed) return;
                _remainingRibbonPasses = 8;
                _ribbonProbe.Stop();
                _ribbonProbe.Start();
                try { UiTextTranslator.TranslateOpenRibbonDropdowns(Mode, LocalizeRibbonFlyouts); }
                catch (Exception ex) { LocalizationRuntime.SafeLog("GH 工具栏展开面板首遍汉化失败，已安排安全重试", ex); }
            }
            private void RibbonProbeTick(object sender, EventArgs e)
            {
                if (_disposed || _editor.IsDisposed || --_remainingRibbonPasses <= 0)
                { _ribbonProbe.Stop(); return; }
                try { TranslateOpenRibbonDropdowns(Mode, LocalizeRibbonFlyouts); }
                catch (Exception ex) { _ribbonProbe.Stop(); LocalizationRuntime.SafeLog("GH 工具栏展开面板汉化已安全停止", ex); }
            }
            /// <summary>
            /// Runs before the dropdown is shown, so the menu appears already translated, including
            /// captions Grasshopper rebuilt since the last pass.
            /// </summary>
            private void MenuRootDropDownOpening(object sender, EventArgs e) { if (_disposed) return; TranslateCoreMenus(_editor, Mode); TranslateCoreTooltips(_editor, Mode); TranslateWidgetMenu(_editor, Mode); if (_dialogRoot != null && object.ReferenceEquals(sender, _dialogRoot.DropDown)) RequestDialogPasses(); }
            /// <summary>
            /// Disposes all flyout tooltip bindings, not only this editor's, and then this binding.
            /// </summary>
            private void EditorDisposed(object sender, EventArgs e)
            {
                UpdateRibbonDropdownTooltips(LocalizationMode.English, false);
                Dispose();
            }
            /// <summary>
            /// Idempotent. It restores the companion translators, stops and releases both timers,
            /// unhooks every event, ends the paint hook and removes the binding from
            /// EditorBindings.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return; _disposed = true;
                PodToolbarTranslator.Restore(_editor);
                SnappingGeckoMenuTranslator.Restore(_editor);
                _dialogProbe.Stop(); _dialogProbe.Tick -= DialogProbeTick; _dialogProbe.Dispose();
                _ribbonProbe.Stop(); _ribbonProbe.Tick -= RibbonProbeTick; _ribbonProbe.Dispose();
                if (_ribbon != null) _ribbon.MouseClick -= RibbonMouseClick;
                if (_ribbonTooltip != null)
                    _ribbonTooltip.PopulateTooltip -= RibbonTooltipPopulate;
                if (_ribbonPanelBarWindow != null) _ribbonPanelBarWindow.Dispose();
                DetachDialogItem(_preferences); DetachDialogItem(_documentProperties);
                foreach (ToolStripMenuItem root in _menuRoots) root.DropDown.Opening -= MenuRootDropDownOpening;
                _menuRoots.Clear(); _editor.Disposed -= EditorDisposed;
                RemoveBinding(_editor, this);
            }
        }

        /// <summary>
        /// Subclasses the ribbon's window handle to catch paint messages. While Grasshopper paints,
        /// verified panels of the active tab and verified tabs carry their translated names.
        /// Afterwards the English names are put back, so outside painting those objects keep their
        /// English names.
        /// </summary>
        private sealed class RibbonPanelBarWindow : NativeWindow, IDisposable
        {
            /// <summary>
            /// Win32 messages for painting and for printing into a device context. All other
            /// messages pass through untouched.
            /// </summary>
            private const int WmPaint = 0x000F, WmPrint = 0x0317, WmPrintClient = 0x0318;
            private readonly GH_Ribbon _ribbon;
            private readonly Func<LocalizationMode> _mode;
            private readonly Func<bool> _enabled;
            /// <summary>
            /// _renderingLocalizedNames prevents a paint message that arrives during painting from
            /// applying the names a second time.
            /// </summary>
            private bool _disposed, _renderingLocalizedNames;
            public RibbonPanelBarWindow(GH_Ribbon ribbon, Func<LocalizationMode> mode,
                Func<bool> enabled)
            {
                _ribbon = ribbon; _mode = mode; _enabled = enabled;
                _ribbon.HandleCreated += RibbonHandleCreated;
                _ribbon.HandleDestroyed += RibbonHandleDestroyed;
                _ribbon.Disposed += RibbonDisposed;
                // If the handle already exists it is adopted now; otherwise RibbonHandleCreated
                // does it later.
                if (_ribbon.IsHandleCreated) AssignHandle(_ribbon.Handle);
            }
            protected override void WndProc(ref Message message)
            {
                // Non-paint messages, English mode, disabled flyouts and nested calls go straight
                // to the default handling.
                if (_disposed || _renderingLocalizedNames || (message.Msg != WmPaint
                    && message.Msg != WmPrint && message.Msg != WmPrintClient)
                    || _mode() == LocalizationMode.English || !_enabled())
                {
                    base.WndProc(ref message); return;
                }

                List<RibbonPanelNameState> changedPanels =
                    new List<RibbonPanelNameState>();
                List<RibbonTabNameState> changedTabs =
                    new List<RibbonTabNameState>();
                _renderingLocalizedNames = true;
                try
                {
                    // A failure while renaming undoes the changes made so far and clears the
                    // lists. The paint then runs fully in English, and the finally block has
                    // nothing left to restore.
                    try { ApplyLocalizedNames(changedPanels, changedTabs); }
                    catch (Exception ex)
                    {
                        RestoreTabNames(changedTabs); RestorePanelNames(changedPanels);
                        changedTabs.Clear(); changedPanels.Clear();
                        LocalizationRuntime.SafeLog("GH 工具列底部分组标签汉化失败，已保留官方英文", ex);
                    }
                    // The native painting happens here, between renaming and restoring.
                    base.WndProc(ref message);
                }
                finally
                {
                    // Names are restored even if painting throws. Tabs are restored before panels,
                    // the reverse of the order in which they were applied.
                    RestoreTabNames(changedTabs);
                    RestorePanelNames(changedPanels);
                    _renderingLocalizedNames = false;
                }
            }
            /// <summary>
            /// Renames only verified panels of the active tab and records each change with its
            /// previous name. Unchanged names are not recorded.
            /// </summary>
            private void ApplyLocalizedNames(List<RibbonPanelNameState> changedPanels,
                List<RibbonTabNameState> changedTabs)
            {
                GH_RibbonTab tab = _ribbon.ActiveTab;
                if (tab == null || tab.GetType() != typeof(GH_RibbonTab)) return;
                LocalizationMode mode = _mode(); bool localize = _enabled();
                foreach (GH_RibbonPanel panel in tab.Panels)
                {
                    if (panel == null || panel.GetType() != typeof(GH_RibbonPanel)
                        || !EditorBinding.PanelContainsVerifiedRibbonProxy(panel)) continue;
                    string original = panel.Name ?? string.Empty;
                    string desired = UiTextTranslator.ComposeRibbonPanelBarTitle(
                        original, mode, localize);
                    if (!string.Equals(original, desired, StringComparison.Ordinal))
                    {
                        changedPanels.Add(new RibbonPanelNameState(panel, original));
                        panel.Name = desired;
                    }
                }
                ApplyLocalizedTabNames(mode, localize, changedTabs);
            }
            /// <summary>
            /// Renames tab captions through the backing field, which must be a string field
            /// declared on GH_RibbonTab; otherwise tab captions stay English.
            /// </summary>
            private void ApplyLocalizedTabNames(LocalizationMode mode,
                bool enabled, List<RibbonTabNameState> changed)
            {
                if (RibbonTabFullNameField == null
                    || RibbonTabFullNameField.DeclaringType != typeof(GH_RibbonTab)
                    || RibbonTabFullNameField.FieldType != typeof(string)) return;
                foreach (GH_RibbonTab tab in _ribbon.Tabs)
                {
                    if (tab == null || tab.GetType() != typeof(GH_RibbonTab)
                        || !EditorBinding.TabContainsVerifiedRibbonProxy(tab)) continue;
                    string original = tab.NameFull ?? string.Empty;
                    string desired = UiTextTranslator.ComposeRibbonTabDisplayTitle(
                        original, mode, enabled);
                    if (!string.Equals(original, desired, StringComparison.Ordinal))
                    {
                        changed.Add(new RibbonTabNameState(tab, original));
                        RibbonTabFullNameField.SetValue(tab, desired);
                    }
                }
            }
            /// <summary>
            /// Walks the list backwards, so if an object appears twice, the earliest recorded
            /// original is written last. Each failure is logged and the remaining names are still
            /// restored.
            /// </summary>
            private static void RestorePanelNames(List<RibbonPanelNameState> changed)
            {
                if (changed == null) return;
                for (int index = changed.Count - 1; index >= 0; index--)
                {
                    RibbonPanelNameState state = changed[index];
                    try { if (state.Panel != null) state.Panel.Name = state.Original; }
                    catch (Exception ex) { LocalizationRuntime.SafeLog("GH 工具列底部分组英文键恢复失败", ex); }
                }
            }
            /// <summary>
            /// The same backwards restore for tab names, written through the backing field.
            /// </summary>
            private static void RestoreTabNames(List<RibbonTabNameState> changed)
            {
                if (changed == null || RibbonTabFullNameField == null) return;
                for (int index = changed.Count - 1; index >= 0; index--)
                {
                    RibbonTabNameState state = changed[index];
                    try { if (state.Tab != null) RibbonTabFullNameField.SetValue(state.Tab, state.Original); }
                    catch (Exception ex) { LocalizationRuntime.SafeLog("GH 工具列标签英文键恢复失败", ex); }
                }
            }
            /// <summary>
            /// Reattaches after the ribbon recreates its handle.
            /// </summary>
            private void RibbonHandleCreated(object sender, EventArgs e)
            {
                if (!_disposed && Handle == IntPtr.Zero && _ribbon.IsHandleCreated) AssignHandle(_ribbon.Handle);
            }
            /// <summary>
            /// Detaches when the ribbon's handle is destroyed, so the subclass is not left on it.
            /// </summary>
            private void RibbonHandleDestroyed(object sender, EventArgs e) { if (Handle != IntPtr.Zero) ReleaseHandle(); }
            private void RibbonDisposed(object sender, EventArgs e) { Dispose(); }
            /// <summary>
            /// Idempotent. It unhooks the ribbon events and releases the handle if still attached.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return; _disposed = true;
                _ribbon.HandleCreated -= RibbonHandleCreated;
                _ribbon.HandleDestroyed -= RibbonHandleDestroyed;
                _ribbon.Disposed -= RibbonDisposed;
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }
        }

        /// <summary>
        /// A renamed panel paired with its name from before the paint pass.
        /// </summary>
        private sealed class RibbonPanelNameState
        {
            public RibbonPanelNameState(GH_RibbonPanel panel, string original)
            { Panel = panel; Original = original; }
            public GH_RibbonPanel Panel { get; }
            public string Original { get; }
        }

        /// <summary>
        /// A renamed tab paired with its full name from before the paint pass.
        /// </summary>
        private sealed class RibbonTabNameState
        {
            public RibbonTabNameState(GH_RibbonTab tab, string original)
            { Tab = tab; Original = original; }
            public GH_RibbonTab Tab { get; }
            public string Original { get; }
        }

        /// <summary>
        /// Header state for one flyout: the panel name taken as the original, the text last
        /// rendered into the header image, and whether rendering failed.
        /// </summary>
        private sealed class RibbonTitleState
        {
            public string Original, LastRendered;
            public bool Failed;
        }

        /// <summary>
        /// Paints translated category names onto the settings dialog's category panel. It hooks the
        /// panel's Paint event and handles each category that is both official and listed. For each
        /// one it erases the name box, redraws the active dent or hover highlight, and draws the
        /// composed text. Grasshopper's private category list and active and hover fields are read
        /// on every paint, so selection and hover are followed without further hooks.
        /// </summary>
        private sealed class SettingsCategoryOverlay : IDisposable
        {
            private readonly Form _form;
            private readonly Control _panel;
            private LocalizationMode _mode;
            private HashSet<string> _officialCategories = new HashSet<string>(StringComparer.Ordinal);
            private bool _disposed;
            /// <summary>
            /// Without a PanelCategories control no paint hook is installed, and the overlay does
            /// nothing.
            /// </summary>
            public SettingsCategoryOverlay(Form form) { _form = form; _panel = ResolveExactControlMember(form, "PanelCategories"); if (_panel != null) _panel.Paint += PanelPaint; _form.Disposed += FormDisposed; }
            /// <summary>
            /// Invalidates only when the mode or the set of categories changed, and keeps its own
            /// copy of that set.
            /// </summary>
            public void Update(LocalizationMode mode, HashSet<string> officialCategories) { bool changed = _mode != mode || _officialCategories == null || !_officialCategories.SetEquals(officialCategories ?? new HashSet<string>()); _mode = mode; _officialCategories = officialCategories == null ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(officialCategories, StringComparer.Ordinal); if (changed && _panel != null && !_panel.IsDisposed) _panel.Invalidate(); }
            /// <summary>
            /// On an exception the handler unhooks itself, so from the next paint on the dialog
            /// shows only its own drawing.
            /// </summary>
            private void PanelPaint(object sender, PaintEventArgs e) { try { RenderCategories(e); } catch (Exception ex) { if (_panel != null) _panel.Paint -= PanelPaint; LocalizationRuntime.SafeLog("GH 首选项分类文字覆盖层已安全停用", ex); } }
            private void RenderCategories(PaintEventArgs e)
            {
                // English mode, a disposed overlay or no official categories leave the native
                // drawing alone.
                if (_disposed || _mode == LocalizationMode.English || _officialCategories.Count == 0) return;
                IEnumerable categories = ResolveExactField(_form, "m_categories") as IEnumerable; if (categories == null) return;
                object active = ResolveExactField(_form, "m_activeCategory"), hover = ResolveExactField(_form, "m_hoverCategory");
                foreach (object category in categories)
                {
                    if (!IsExactGrasshopperType(category, "Grasshopper.GUI.GH_SettingsGUI+Category")) continue;
                    string englishName = ReadExactCategoryValue<string>(category, "Name");
                    Rectangle nameBox = ReadExactCategoryValue<Rectangle>(category, "NameBox");
                    Rectangle bounds = ReadExactCategoryValue<Rectangle>(category, "Bounds");
                    string chinese;
                    // Skips categories with no name, an empty name box, no matched setting or no
                    // translation.
                    if (string.IsNullOrEmpty(englishName) || nameBox.Width <= 0 || nameBox.Height <= 0 || !_officialCategories.Contains(englishName) || !CategoryTranslations.TryGetValue(englishName, out chinese)) continue;
                    var saved = e.Graphics.Save();
                    try
                    {
                        // The clip and fill hide the English name already drawn inside the box.
                        e.Graphics.SetClip(nameBox); using (var erase = new SolidBrush(_form.BackColor)) e.Graphics.FillRectangle(erase, nameBox);
                        if (category == active) GH_GraphicsUtil.DentHorizontal(e.Graphics, bounds);
                        // The hover pill is one pixel shorter than the bounds and widened by 5
                        // pixels on each side. Example: bounds of 120 by 20 give a 130 by 19
                        // rectangle, filled and outlined with Grasshopper's highlight brush and
                        // pen.
                        if (category == hover) { Rectangle pill = bounds; pill.Height = Math.Max(0, pill.Height - 1); pill.Inflate(5, 0); using (Brush fill = GH_GraphicsUtil.HighlightBrush()) using (Pen pen = GH_GraphicsUtil.HighlightPen()) { e.Graphics.FillRectangle(fill, pill); e.Graphics.DrawRectangle(pen, pill); } }
                    }
                    finally { e.Graphics.Restore(saved); }
                    // The text is laid out in the name box on a single line, vertically centered,
                    // and ends in an ellipsis when too long.
                    using (StringFormat format = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) e.Graphics.DrawString(ComposeTranslated(chinese, englishName, _mode), _form.Font, SystemBrushes.ControlText, nameBox, format);
                }
            }
            /// <summary>
            /// Reads a property declared on the category's exact type whose type is exactly T.
            /// Otherwise it returns default(T), for example an empty rectangle that the caller then
            /// skips.
            /// </summary>
            private static T ReadExactCategoryValue<T>(object category, string propertyName)
            { try { Type type = category.GetType(); PropertyInfo property = type.GetProperty(propertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); return property != null && property.DeclaringType == type && property.PropertyType == typeof(T) ? (T)property.GetValue(category, null) : default(T); } catch { return default(T); } }
            private void FormDisposed(object sender, EventArgs e) { Dispose(); }
            public void Dispose() { if (_disposed) return; _disposed = true; if (_panel != null) _panel.Paint -= PanelPaint; _form.Disposed -= FormDisposed; }
        }

        /// <summary>
        /// Original is the owner's text. LastApplied is what this class last wrote, or null before
        /// any write and after an owner change has been adopted.
        /// </summary>
        private sealed class TextState { public string Original, LastApplied; }
        /// <summary>
        /// FrontendTypeName is the dictionary key and the type of the m_setting object;
        /// ControlTypeName is the type the hosting control must have.
        /// </summary>
        private sealed class SettingSpec { public string FrontendTypeName, ControlTypeName, Category, EnglishName, ChineseName; public ControlTextSpec[] Texts; }
        private sealed class ControlTextSpec { public string MemberName, ExpectedEnglish, Chinese; }
        private sealed class CanvasToolbarItemSpec { public string MemberName, ExpectedText, ChineseText, ExpectedToolTip, ChineseToolTip; }

        /// <summary>
        /// Replaces the native flyout tooltip with a second ToolTip for translated components.
        /// While the pointer moves over a label whose native tooltip still shows the proxy's
        /// English name and description, the native tooltip is deactivated and the display tooltip
        /// shows the translation. Leaving the label, any mismatch or a mode change brings back the
        /// native tooltip with its remembered Active state.
        /// </summary>
        private sealed class RibbonDropdownTooltipBinding : IDisposable
        {
            private readonly GH_RibbonDropdown _dropdown;
            private readonly Control _content;
            private readonly GH_RibbonPanel _panel;
            /// <summary>
            /// _display copies the native delays, animation, balloon style and colours.
            /// </summary>
            private readonly ToolTip _native, _display;
            private readonly HashSet<GH_Label> _labels = new HashSet<GH_Label>();
            private GH_Label _activeLabel;
            /// <summary>
            /// _nativeActive is the native Active value captured at suppression; _suppressed says
            /// the native tooltip is currently switched off by this binding.
            /// </summary>
            private bool _nativeActive, _suppressed, _disposed;
            private LocalizationMode _mode;

            internal RibbonDropdownTooltipBinding(GH_RibbonDropdown dropdown, Control content,
                GH_RibbonPanel panel, ToolTip native)
            {
                _dropdown = dropdown; _content = content; _panel = panel; _native = native;
                _display = new ToolTip { Active = false, AutoPopDelay = native.AutoPopDelay,
                    InitialDelay = native.InitialDelay, ReshowDelay = native.ReshowDelay,
                    UseAnimation = native.UseAnimation, UseFading = native.UseFading,
                    ShowAlways = native.ShowAlways, IsBalloon = native.IsBalloon,
                    BackColor = native.BackColor, ForeColor = native.ForeColor };
                _display.Popup += DisplayPopup;
                _dropdown.Disposed += DropdownDisposed;
            }
            internal bool IsDisposed { get { return _disposed || _dropdown.IsDisposed; } }
            /// <summary>
            /// A mode change restores the native tooltip first, so nothing in the old language
            /// stays on screen.
            /// </summary>
            internal LocalizationMode Mode { set { if (_mode == value) return; RestoreNative(); _mode = value; } }
            /// <summary>
            /// Hooks each new plain GH_Label once, since the set rejects repeats, and preassigns
            /// the translated text to labels that resolve.
            /// </summary>
            internal void AttachLabels()
            {
                foreach (Control item in _content.Controls)
                {
                    GH_Label label = item as GH_Label;
                    if (label == null || label.GetType() != typeof(GH_Label) || !_labels.Add(label)) continue;
                    label.MouseMove += LabelMouseMove; label.MouseLeave += LabelMouseLeave;
                    label.ParentChanged += LabelParentChanged; label.Disposed += LabelDisposed;
                    ComponentTranslation translation; IGH_ObjectProxy proxy;
                    if (TryResolve(label, out proxy, out translation))
                        _display.SetToolTip(label, RibbonTooltipText(translation.Description,
                            proxy.Desc.Description, _mode));
                }
            }
            /// <summary>
            /// A label qualifies only if it is alive and still in this content panel inside this
            /// dropdown. It must also be tagged with a proxy belonging to one of this panel's
            /// items, and the catalog must give that proxy a Chinese name.
            /// </summary>
            private bool TryResolve(GH_Label label, out IGH_ObjectProxy proxy,
                out ComponentTranslation translation)
            {
                proxy = null; translation = null;
                if (_disposed || _mode == LocalizationMode.English || label == null
                    || label.GetType() != typeof(GH_Label) || label.IsDisposed
                    || label.Parent != _content || _content.Parent != _dropdown) return false;
                proxy = label.Tag as IGH_ObjectProxy;
                if (proxy == null) return false;
                bool owned = false;
                foreach (GH_RibbonItem item in _panel.AllItems)
                    if (item != null && item.GetType() == typeof(GH_RibbonItem) && item.Proxy == proxy)
                    { owned = true; break; }
                if (!owned) return false;
                translation = LocalizationRuntime.Catalog == null ? null : LocalizationRuntime.Catalog.Resolve(proxy);
                return translation != null && !string.IsNullOrWhiteSpace(translation.ChineseName);
            }
            /// <summary>
            /// Runs on every mouse move. With a button pressed, or on any mismatch, it restores the
            /// native tooltip. If the native tooltip was inactive when first checked, nothing is
            /// shown.
            /// </summary>
            private void LabelMouseMove(object sender, MouseEventArgs e)
            {
                try
                {
                    GH_Label label = sender as GH_Label;
                    IGH_ObjectProxy proxy; ComponentTranslation translation;
                    // The native title and text must still equal the proxy's English name and
                    // description, which shows that this label's native tooltip is the one being
                    // replaced.
                    if (e.Button != MouseButtons.None || !TryResolve(label, out proxy, out translation)
                        || !string.Equals(_native.ToolTipTitle, proxy.Desc.Name, StringComparison.Ordinal)
                        || !string.Equals(_native.GetToolTip(label), proxy.Desc.Description, StringComparison.Ordinal))
                    { RestoreNative(); return; }
                    if (!_suppressed)
                    {
                        _nativeActive = _native.Active;
                        if (!_nativeActive) return;
                        _native.Active = false; _suppressed = true;
                    }
                    _activeLabel = label;
                    string title = _mode == LocalizationMode.Bilingual
                        ? translation.ChineseName + " · " + proxy.Desc.Name : translation.ChineseName;
                    // Title and text are assigned only when they differ from what is already set.
                    if (_display.ToolTipTitle != title) _display.ToolTipTitle = title;
                    string text = RibbonTooltipText(translation.Description, proxy.Desc.Description, _mode);
                    if (_display.GetToolTip(label) != text) _display.SetToolTip(label, text);
                    _display.Active = true;
                }
                catch (Exception ex) { RestoreNative(); LocalizationRuntime.SafeLog("GH 展开列表提示汉化失败，已恢复原生提示", ex); }
            }
            /// <summary>
            /// The last check before the display tooltip appears. It is cancelled, and the native
            /// tooltip restored, unless suppression is on and the label, the native texts and the
            /// display text all still match.
            /// </summary>
            private void DisplayPopup(object sender, PopupEventArgs e)
            {
                try
                {
                    GH_Label label = e.AssociatedControl as GH_Label;
                    IGH_ObjectProxy proxy; ComponentTranslation translation;
                    if (!_suppressed || !TryResolve(label, out proxy, out translation)
                        || !string.Equals(_native.ToolTipTitle, proxy.Desc.Name, StringComparison.Ordinal)
                        || !string.Equals(_native.GetToolTip(label), proxy.Desc.Description, StringComparison.Ordinal)
                        || !string.Equals(_display.GetToolTip(label), RibbonTooltipText(translation.Description,
                        proxy.Desc.Description, _mode), StringComparison.Ordinal))
                    { e.Cancel = true; RestoreNative(); }
                }
                catch { e.Cancel = true; RestoreNative(); }
            }
            private void LabelMouseLeave(object sender, EventArgs e) { RestoreNative(); }
            private void DropdownDisposed(object sender, EventArgs e) { Dispose(); }
            /// <summary>
            /// A label moved out of the content panel is unhooked.
            /// </summary>
            private void LabelParentChanged(object sender, EventArgs e)
            { GH_Label label = sender as GH_Label; if (label != null && label.Parent != _content) DetachLabel(label); }
            private void LabelDisposed(object sender, EventArgs e) { DetachLabel(sender as GH_Label); }
            /// <summary>
            /// Unhooks a label once. If it was the active label the native tooltip is restored
            /// first, and its display text is cleared unless the label is being disposed.
            /// </summary>
            private void DetachLabel(GH_Label label)
            {
                if (label == null || !_labels.Remove(label)) return;
                if (object.ReferenceEquals(label, _activeLabel)) RestoreNative();
                label.MouseMove -= LabelMouseMove; label.MouseLeave -= LabelMouseLeave;
                label.ParentChanged -= LabelParentChanged; label.Disposed -= LabelDisposed;
                if (!label.IsDisposed && !label.Disposing) _display.SetToolTip(label, null);
            }
            /// <summary>
            /// Hides the display tooltip. If suppression is on, it reactivates the native tooltip
            /// with the remembered value, but only while it is still inactive.
            /// </summary>
            private void RestoreNative()
            {
                _activeLabel = null; _display.Active = false;
                if (!_suppressed) return;
                if (!_native.Active) _native.Active = _nativeActive;
                _suppressed = false;
            }
            /// <summary>
            /// Restores the native tooltip before marking itself disposed. It then unhooks every
            /// label through a copy of the set, releases the display tooltip and removes itself
            /// from RibbonDropdownTooltips.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return; RestoreNative(); _disposed = true;
                foreach (GH_Label label in new List<GH_Label>(_labels)) DetachLabel(label);
                _dropdown.Disposed -= DropdownDisposed; _display.Popup -= DisplayPopup;
                _display.Dispose(); RibbonDropdownTooltips.Remove(_dropdown);
            }
        }
    }
}
