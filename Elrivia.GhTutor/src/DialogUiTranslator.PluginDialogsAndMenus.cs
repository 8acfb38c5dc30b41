/*
 * Translates English UI text in Grasshopper dialogs, bundled plug-in editors and certain pop-up
 * menus into Chinese, but only after checking that each window is the expected one by type name,
 * assembly identity and file location. Several builders fill a caller-supplied dictionary from
 * tab-separated "English\tChinese" lines, and the first pair for any key is the one kept. Targeted
 * helpers handle captions that contain variable parts, such as plug-in file names or version
 * suffixes, and return null when the text is not recognized. Bindings for menus and controls are
 * kept in the MenuControlBindings, MarkupMenus and PodPositionMenus dictionaries so that later
 * calls can re-apply or restore them. The refresh passes restore and drop tracked menus that have
 * become disposed or hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    internal static partial class DialogUiTranslator
    {
        /// <summary>
        /// Builds the lookup used by TranslateLunchBoxChoice. Keys are compared ordinally, so
        /// "berry" or "Berry " would not be found.
        /// </summary>
        private static Dictionary<string, string> BuildLunchBoxChoices()
        {
            Dictionary<string, string> choices = new Dictionary<string, string>(StringComparer.Ordinal);
            AddExternalEntries(choices,
                "Berry\t浆果色\n" +
                "Bright\t明亮色\n" +
                "Bright Pastel\t明亮柔和色\n" +
                "Chocolate\t巧克力色\n" +
                "Earth Tones\t大地色\n" +
                "Excel\tExcel 配色\n" +
                "Fire\t火焰色\n" +
                "Grayscale\t灰度\n" +
                "Light\t浅色\n" +
                "Pastel\t柔和色\n" +
                "Sea Green\t海绿色\n" +
                "Semi-Transparent\t半透明\n" +
                "Bar\t条形图\n" +
                "Column\t柱形图\n" +
                "Line\t折线图\n" +
                "Point\t散点图\n" +
                "Spline\t平滑曲线图\n" +
                "Stacked Area\t堆积面积图\n" +
                "Stacked Column\t堆积柱形图\n" +
                "Stacked Bar\t堆积条形图\n" +
                "Step Line\t阶梯折线图");
            return choices;
        }
        /// <summary>
        /// Returns null both for a null source and for any text missing from LunchBoxChoices, so
        /// null means there is no translation.
        /// </summary>
        private static string TranslateLunchBoxChoice(string source)
        {
            string translated;
            return source != null && LunchBoxChoices.TryGetValue(source, out translated) ? translated : null;
        }
        /// <summary>
        /// Parses one pair per line after stripping carriage returns. For "Berry\tX" the tab sits
        /// at index 5, giving key "Berry" and value "X". A line whose tab index is 0 or -1 is
        /// skipped. An existing key is never overwritten, so the first pair wins, including pairs
        /// already in texts.
        /// </summary>
        private static void AddExternalEntries(Dictionary<string, string> texts, string entries)
        {
            foreach (string line in entries.Replace("\r", "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && !texts.ContainsKey(line.Substring(0, tab)))
                    texts.Add(line.Substring(0, tab), line.Substring(tab + 1));
            }
        }
        /// <summary>
        /// True only for the conflict dialog type defined in OfficialAssembly itself; a same-named
        /// type from another assembly does not match.
        /// </summary>
        private static bool IsExternalFileConflictDialog(Type type)
        {
            return type.Assembly == OfficialAssembly && type.FullName ==
                "Grasshopper.GUI.GH_ExternalFileConflictDialog";
        }
        /// <summary>
        /// Matches the two editor forms by exact full name, and only when IsOfficialGalapagos
        /// accepts their assembly.
        /// </summary>
        private static bool IsGalapagosDialog(Type type)
        {
            return (type.FullName == "GalapagosComponents.GalapagosEditor"
                || type.FullName == "GalapagosComponents.GalapagosGeneListEditor")
                && IsOfficialGalapagos(type);
        }
        /// <summary>
        /// Same test as IsGalapagosDialog, applied to the two embedded settings controls rather
        /// than to top-level forms.
        /// </summary>
        private static bool IsGalapagosControl(Type type)
        {
            return (type.FullName == "GalapagosComponents.Galapagos_NumericSettingsUI"
                || type.FullName == "GalapagosComponents.Galapagos_MutationUI")
                && IsOfficialGalapagos(type);
        }
        /// <summary>
        /// Requires the GalapagosComponents assembly to pass every IsBundledDialogAssembly check
        /// with the given token.
        /// </summary>
        internal static bool IsOfficialGalapagos(Type type)
        {
            return IsBundledDialogAssembly(type, "GalapagosComponents",
                "DD-A4-F5-EC-2C-D8-08-03");
        }
        /// <summary>
        /// Accepts an assembly only when all of these hold: its simple name equals assemblyName;
        /// its version equals OfficialAssembly's version and has major 8; its token text equals
        /// publicKey; the official token text equals the fixed value; and its file is &lt;official
        /// folder&gt;\Components\&lt;assemblyName&gt;.gha. Any exception while reading names,
        /// tokens or locations makes the result false instead of propagating.
        /// </summary>
        private static bool IsBundledDialogAssembly(
            Type type, string assemblyName, string publicKey)
        {
            try
            {
                AssemblyName assembly = type.Assembly.GetName();
                AssemblyName official = OfficialAssembly.GetName();
                // BitConverter.ToString formats the token bytes as upper-case hex pairs joined by
                // hyphens, which is the form the publicKey argument must use.
                if (assembly.Name != assemblyName
                    || assembly.Version != official.Version
                    || assembly.Version.Major != 8
                    || BitConverter.ToString(assembly.GetPublicKeyToken()) != publicKey
                    || BitConverter.ToString(official.GetPublicKeyToken())
                        != "DD-A4-F5-EC-2C-D8-08-03")
                    return false;
                // The expected path is built next to OfficialAssembly. Both paths are normalized
                // with GetFullPath and compared ignoring case, as Windows file names are.
                string expected = Path.Combine(Path.GetDirectoryName(OfficialAssembly.Location),
                    "Components", assemblyName + ".gha");
                return string.Equals(Path.GetFullPath(type.Assembly.Location),
                    Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// Adds the Galapagos editor strings under the same rules as AddExternalEntries: the first
        /// pair per key wins and entries already present are kept. Keys include full tooltip
        /// sentences as well as short labels, so the whole text must match, including any trailing
        /// period.
        /// </summary>
        private static void AddGalapagosTexts(Dictionary<string, string> texts)
        {
            string[] entries = (
                "Galapagos Editor\tGalapagos 遗传算法求解器\n" +
                "GeneList Editor\t基因池编辑器\n" +
                "Gene Count\t基因数量\n" +
                "Decimals\t小数位数\n" +
                "Minimum\t最小值\n" +
                "Display Options\t显示选项\n" +
                "Display\t显示\n" +
                "Display All Genomes\t显示全部基因组\n" +
                "Display the top 50% of Genomes\t显示排名前 50% 的基因组\n" +
                "Display the top 25% of Genomes\t显示排名前 25% 的基因组\n" +
                "Display the top 10% of Genomes\t显示排名前 10% 的基因组\n" +
                "Reinstate\t应用所选基因组\n" +
                "Reinstate Selected Genome in Grasshopper\t在 Grasshopper 中恢复所选基因组的参数值。\n" +
                "Add additional mutations to the population\t为种群增加额外变异。\n" +
                "Skip to the next Annealing Track\t跳到下一条退火轨迹。\n" +
                "Evolutionary Solver\t进化求解器\n" +
                "Use the Evolutionary Solver\t使用进化求解器。\n" +
                "Annealing Solver\t退火求解器\n" +
                "Use the Simulated Annealing Solver\t使用模拟退火求解器。\n" +
                "Start Solver\t开始求解\n" +
                "Start From Slider Setup\t从当前滑块值开始\n" +
                "Start the solver based on the current slider values\t以当前滑块数值为起点开始求解。\n" +
                "Start From Selected Genome\t从所选基因组开始\n" +
                "Start the solver based on the current Genome\t以当前基因组为起点开始求解。\n" +
                "Stop Solver\t停止求解\n" +
                "About...\t关于…\n" +
                "Preview Off\t关闭预览\n" +
                "Do not display any genomes in the Rhino viewport\t不在 Rhino 视口显示基因组。\n" +
                "Preview Best Genomes\t预览更优基因组\n" +
                "Only display better genomes in the Rhino viewport\t仅在 Rhino 视口显示更优的基因组。\n" +
                "Preview All Genomes\t预览全部基因组\n" +
                "Display all genomes in the Rhino viewport\t在 Rhino 视口显示全部基因组。\n" +
                "Options\t选项\n" +
                "Solvers\t求解器\n" +
                "Record\t记录\n" +
                "Temperature\t温度\n" +
                "Initial energy state (logarithmic percentage)\t初始能量状态（对数百分比）。\n" +
                "Cooling\t降温系数\n" +
                "Decay factor for energy at every new jump\t每次跳转时的能量衰减系数。\n" +
                "Drift Rate\t漂移率\n" +
                "Chances that a lattice jump includes an additional dimension\t格点跳转时额外增加一个维度的概率。\n" +
                "Inbreeding\t近亲交配\n" +
                "Gene blending\t基因混合\n" +
                "Inbreeding factor (-100% is fully zoo-philic, +100% is fully incestuous)\t交配相似度：-100% 选择差异最大的个体，+100% 选择最相似的个体。\n" +
                "Maintain\t保留比例\n" +
                "Specifies what percentage of individuals can be carried over to a new generation\t可直接保留到下一代的个体比例。\n" +
                "Initial Boost\t首代倍数\n" +
                "Population multiplication factor for first generation\t第一代种群数量的放大倍数。\n" +
                "Population\t种群数量\n" +
                "Number of individuals per generation\t每一代的个体数量。\n" +
                "Max. Stagnant\t停滞代数\n" +
                "Maximum number of stagnant generations before the solver aborts\t连续多少代没有改善后停止求解。\n" +
                "Generic\t通用设置\n" +
                "Max. Duration\t最长时长\n" +
                "Runtime Limit\t限时运行\n" +
                "Hours\t小时\n" +
                "Minutes\t分钟\n" +
                "Specifies the number of minutes of the runtime limit\t运行时限中的分钟数。\n" +
                "Specifies the number of hours of the runtime limit\t运行时限中的小时数。\n" +
                "Fitness\t适应度\n" +
                "Threshold\t阈值\n" +
                "Acceptable fitness (leave blank to disable)\t可接受的适应度，留空则不使用此条件。\n" +
                "Enable\t启用\n" +
                "Abort solutions after the specified time has passed\t达到设定时限后停止求解。\n" +
                "Fitness goal value\t适应度目标值；可用旁边按钮选择最小化或最大化。\n" +
                "Maximize fitness\t使适应度最大化。\n" +
                "Minimize fitness\t使适应度最小化。\n" +
                "Strength\t强度\n" +
                "Frequency\t频率\n" +
                "Strength (percentage) of mutation.\t变异强度（百分比）。\n" +
                "The frequency defines the average group size of genomes that receive a single mutation\t平均每多少个基因组发生一次变异。\n" +
                "Remove this Mutator\t移除此变异器。")
                .Replace("\r", "").Split('\n');
            // A line is skipped unless it has at least one character before its first tab;
            // everything after that tab becomes the value.
            foreach (string line in entries)
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && !texts.ContainsKey(line.Substring(0, tab)))
                    texts.Add(line.Substring(0, tab), line.Substring(tab + 1));
            }
        }
        /// <summary>
        /// Matches the two GhPython forms by full name and requires their assembly to pass
        /// IsBundledDialogAssembly under the GhPython name.
        /// </summary>
        private static bool IsGhPythonDialog(Type type)
        {
            return (type.FullName == "GhPython.Forms.PythonScriptForm"
                || type.FullName == "GhPython.Forms.CompilationDetailsForm")
                && IsBundledDialogAssembly(type, "GhPython", "");
        }
        /// <summary>
        /// Handles two menu items whose text carries a dynamic suffix. For "Version: X" the
        /// 9-character prefix is replaced and X is kept; "IronPython version: X" is handled the
        /// same way with its 20-character prefix. Any other item, or an owner that is not a
        /// GhPython form, falls through to TranslateText. owner must be non-null whenever text is,
        /// and item must be non-null when the owner is a GhPython form.
        /// </summary>
        private static string TranslateGhPythonMenu(
            Control owner, ToolStripItem item, string text)
        {
            if (text == null) return null;
            if (IsGhPythonDialog(owner.GetType()))
            {
                if (item.Name == "versionToolStripMenuItem"
                    && text.StartsWith("Version: ", StringComparison.Ordinal))
                    return "版本：" + text.Substring(9);
                if (item.Name == "pythonVersionToolStripMenuItem"
                    && text.StartsWith("IronPython version: ", StringComparison.Ordinal))
                    return "IronPython 版本：" + text.Substring(20);
            }
            return TranslateText(text);
        }
        /// <summary>
        /// Loads the GhPython editor strings. An ampersand marks a mnemonic key and "&amp;&amp;" is
        /// a literal ampersand; the Chinese values move the mnemonic into a trailing "(&amp;X)".
        /// </summary>
        private static void AddGhPythonTexts(Dictionary<string, string> texts)
        {
            foreach (string line in (
                "Grasshopper Python Script Editor\tGrasshopper Python 脚本编辑器\n" +
                "GhPython Compilation Details\tGhPython 编译设置\n" +
                "Compile\t编译\nCompile...\t编译…\nTest\t运行测试\nOutput\t输出\n" +
                "Help\t帮助\nAutoSolve\t自动求解\nIteration\t迭代\nMessage\t消息\n" +
                "&File\t文件(&F)\n&Test\t运行测试(&T)\n" +
                "&OK (Test and Close)\t测试并关闭(&O)\n" +
                "&Import From...\t导入脚本(&I)…\n&Export As....\t导出脚本(&E)…\n" +
                "&Save (Test and Save definition)\t测试并保存文档(&S)\n" +
                "&Close...\t关闭(&C)…\n&Edit\t编辑(&E)\n&Undo\t撤销(&U)\n&Redo\t重做(&R)\n" +
                "Cu&t\t剪切(&T)\n&Copy\t复制(&C)\n&Paste\t粘贴(&P)\n" +
                "Select &All\t全选(&A)\n&Tools\t工具(&T)\n&Find && Replace...\t查找和替换(&F)…\n" +
                "Font &Options...\t字体设置(&O)…\nSet &Template Code\t设置模板代码(&T)\n" +
                "Mode\t模式\nProcedural Script Mode\t普通脚本模式\n" +
                "Uses the customary simple mode. Variables are given in the scope, and will be taken from it\t使用常规脚本模式，直接读取和输出作用域中的变量。\n" +
                "GH_Component SDK Mode\tGH_Component 开发模式\n" +
                "Uses a GH_Component-derived class that can also be used to compile.\t使用继承自 GH_Component 的类，也可将其编译为电池。\n" +
                "Output panel prints as text\t以文字显示输出面板\n" +
                "&Copy Compilable Code...\t复制可编译代码(&C)…\n&Help\t帮助(&H)\n" +
                "GhPython Component Help\tGhPython 电池帮助\n" +
                "&Help for rhinoscriptsyntax\trhinoscriptsyntax 帮助(&H)\n&Samples\t示例(&S)\n" +
                "rhinoscriptsyntax basics\trhinoscriptsyntax 基础\n" +
                "RhinoCommon basics\tRhinoCommon 基础\n" +
                "Standard Grasshopper functions\tGrasshopper 标准函数\n" +
                "&Rhino.Python Forum\tRhino.Python 论坛(&R)\n" +
                "&Grasshopper Developer Forum\tGrasshopper 开发者论坛(&G)\n" +
                "&Python.org Documentation\tPython.org 文档(&P)\n" +
                "Category\t分类\nSubcategory\t子分类\nGuid\t标识 GUID\n" +
                "The description will appear when you hover over the middle of the component.\t鼠标停在电池中部时显示此说明。\n" +
                "Nickname is the abbreviation used on the component.\t电池显示的简称。\n" +
                "Choose a name for the component.\t为电池设置名称。\n" +
                "Pick a category from the exising ones, or type a new one.\t选择现有分类，或输入新的分类名称。\n" +
                "A unique ID. You can change it later if you copy the code.\t电池的唯一标识；复制代码后可另行更改。\n" +
                "Pick a subcategory from exising ones, or type a new one.\t选择现有子分类，或输入新的子分类名称。\n" +
                "The icon will be automatically transformed in text.\t图标将自动转换为可嵌入代码的文字数据。")
                .Replace("\r", "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && !texts.ContainsKey(line.Substring(0, tab)))
                    texts.Add(line.Substring(0, tab), line.Substring(tab + 1));
            }
            // These two keys contain line breaks, which the loop above cannot express because it
            // strips every "\r" and splits on "\n", so they are set directly. The indexer
            // overwrites any existing value.
            texts["Icon\r\n"] = "图标";
            texts["Icon\r"] = "图标";
        }
        /// <summary>
        /// Only the icon picker class defined in OfficialAssembly matches.
        /// </summary>
        private static bool IsIconPicker(Type type)
        {
            return type.Assembly == OfficialAssembly && type.FullName == "Grasshopper.GUI.GH_IconPicker";
        }
        /// <summary>
        /// Translates the tooltip of one of four labels in the icon picker and returns null for
        /// anything else. The owner must be the official icon picker and the control must be the
        /// official GH_Label. The control's Name selects the expected English and Chinese pair.
        /// </summary>
        private static string TranslateIconPickerTip(Control owner, Control control, string text)
        {
            if (!IsIconPicker(owner.GetType()) || control.GetType().Assembly != OfficialAssembly
                || control.GetType().FullName != "Grasshopper.GUI.GH_Label")
                return null;
            string english;
            string chinese;
            switch (control.Name)
            {
                case "lblBrowse":
                    english = "Browse for Icon files…";
                    chinese = "浏览图标文件…";
                    break;
                case "lblIcon":
                    english = "The current icon image";
                    chinese = "当前图标图像";
                    break;
                case "lblVariations":
                    english = "Show Icon Variations…";
                    chinese = "显示图标变体…";
                    break;
                case "lblLibrary":
                    english = "Show Icon Library…";
                    chinese = "显示图标库…";
                    break;
                default:
                    return null;
            }
            // Confirms the label really belongs to this picker: the picker type must declare a
            // field named "_" plus the control name, for example "_lblBrowse", that holds this
            // very control.
            FieldInfo field = owner.GetType().GetField("_" + control.Name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // The text must equal the English exactly, including the single ellipsis character;
            // otherwise null is returned and the text is left alone.
            return field != null && field.GetValue(owner) == control && text == english ? chinese : null;
        }
        /// <summary>
        /// The image gallery editor type is looked up by its full name but must come from the
        /// CurveComponents assembly.
        /// </summary>
        private static bool IsImageGalleryDialog(Type type)
        {
            return type.FullName == "OtherComponents.ImageGalleryEditor"
                && IsBundledDialogAssembly(type, "CurveComponents",
                    "DD-A4-F5-EC-2C-D8-08-03");
        }
        /// <summary>
        /// Builds captions for the plug-in load protection dialog from the owner's m_name field.
        /// With m_name "Foo", plugin is "Foo.gha", and a ButtonLoad caption of "Load Foo.gha this
        /// time" yields "仅本次加载 Foo.gha". Unknown control names or texts return null.
        /// </summary>
        private static string TranslateLoadProtectionCaption(
            Control owner, Control control, string text)
        {
            FieldInfo field = owner.GetType().GetField("m_name", BindingFlags.Instance
                | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            string name = field == null ? null : field.GetValue(owner) as string;
            // If the field is missing or its value is not a string, the name falls back to
            // "<gha>". The caption checks below then still run, but they only match texts built
            // with that placeholder.
            if (name == null) name = "<gha>";
            string plugin = name + ".gha";
            // The info label is compared with LoadProtectionExplanation formatted with the bare
            // name, while the button captions use the name with the .gha extension.
            if (control.Name == "InfoLabel"
                && text == string.Format(LoadProtectionExplanation, name))
            {
                return "插件 " + plugin + " 已启用加载保护，需要您的许可才能加载。\r\n\r\n"
                    + "如果不允许加载，本次 Grasshopper 会话将无法使用该插件提供的所有电池。";
            }
            if (control.Name == "ButtonLoadAlways"
                && text == "Load " + plugin + " and don't ask again")
                return "加载 " + plugin + "，以后不再询问";
            if (control.Name == "ButtonLoad" && text == "Load " + plugin + " this time")
                return "仅本次加载 " + plugin;
            if (control.Name == "ButtonOmit" && text == "Do not load " + plugin + " this time")
                return "本次不加载 " + plugin;
            return null;
        }
        /// <summary>
        /// Loads strings for the developer settings, load protection, component ID conflict, image
        /// gallery and script editor windows. " seconds" with a leading space and "seconds" are
        /// separate keys, so both label spellings are covered.
        /// </summary>
        private static void AddLibraryDialogTexts(Dictionary<string, string> texts)
        {
            foreach (string line in
                ("Settings\t设置\nGrasshopper Developer settings\tGrasshopper 开发者设置\n" +
                    "Assembly Loading\t程序集加载\nMemory load *.GHA assemblies using COFF byte arrays\t通过 COFF 字节数组将 *.GHA 程序集加载到内存\n" +
                    "Library Folders\t组件库文件夹\nAdd Folder\t添加文件夹\nValid Folders\t有效文件夹\n" +
                    "View all folder that are actually loaded\t查看实际加载的全部文件夹。\n" +
                    "Grasshopper Plug-in Load Protection\tGrasshopper 插件加载保护\nComponent ID conflict\t电池标识冲突\n" +
                    "Name:\t名称：\nType:\t类型：\nAssembly:\t程序集：\nVersion:\t版本：\n" +
                    "Skip All\t全部跳过\nReplace All\t全部替换\n" +
                    "Conflicting Component\t发生冲突的电池\nLoaded Component\t已加载的电池\n" +
                    "Randomize order\t随机播放顺序\n" +
                    "If checked, the image order will be randomized.\t勾选后随机排列图片顺序。\n" +
                    "Use remote images\t使用网络图片\n" +
                    "If checked, downloaded images will be shown.\t勾选后显示下载的图片。\n" +
                    "Cycle delay\t切换间隔\nseconds\t秒\n" +
                    "Seconds between image queries.\t两次获取图片之间的间隔秒数。\n" +
                    "Use local images\t使用本地图片\n" +
                    "If checked, embedded images will be shown.\t勾选后显示嵌入的图片。\n" +
                    "Enter a collection of image urls (one per line)\t输入图片网址，每行一个。\n" +
                    "Remote Image Urls\t网络图片网址\nLocal Image Data\t本地图片数据\n" +
                    "Drag+Drop any images from your computer into this field to embed them.\t将电脑上的图片拖入此处，即可嵌入图片。\n" +
                    "Image Gallery Editor\t图片库编辑器\n" +
                    "Cycle Delay:\t切换间隔：\n seconds\t 秒\n" +
                    "Browse\t浏览\nApply\t应用\nScript Editor\t脚本编辑器\n" +
                    "Recover from cache\t从缓存恢复\n" +
                    "Recover a script from the cache\t从缓存中恢复脚本。\n" +
                    "Cache\t缓存\nStore the current script in the cache\t将当前脚本存入缓存。\n" +
                    "Assign the current script to the component\t将当前脚本应用到电池。")
                .Replace("\r", "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && !texts.ContainsKey(line.Substring(0, tab)))
                    texts.Add(line.Substring(0, tab), line.Substring(tab + 1));
            }
            // Keys containing "\r\n" are assigned directly after the loop, since the loop strips
            // carriage returns and splits on line feeds.
            texts["While debugging custom component libraries, disable this option in order to hit breakpoints in your code.\r\nBy default, COFF loading is enabled since it improves path fidelity and circumvents certain non-administrator issues."] =
                "调试自定义组件库时，请关闭此选项，以便命中代码断点。\r\nCOFF 加载默认开启，可提高路径准确性，并避免部分非管理员权限问题。";
            texts["Grasshopper has been asked to load multiple components that share " +
                "the same ID. These components cannot co-exist and one of them must be " +
                "discarded.\r\n\r\nThis error most commonly happens when you have the " +
                "same plug-in (or different versions of the same plug-in) installed more " +
                "than once.\r\n\r\nYou will not be asked again for this component library."] =
                "Grasshopper 正在加载多个标识相同的电池。这些电池无法同时存在，" +
                "必须舍弃其中一个。\r\n\r\n通常是因为同一插件或该插件的不同版本被重复安装。" +
                "\r\n\r\n本次不再询问此组件库中的其他冲突。";
        }
        /// <summary>
        /// Matches the loft options control only when its assembly passes
        /// IsOfficialSurfaceAssembly.
        /// </summary>
        private static bool IsLoftMenuControl(Type type)
        {
            return type.FullName == "SurfaceComponents.SurfaceComponents.LoftOptionsUI"
                && IsOfficialSurfaceAssembly(type);
        }
        internal static bool IsOfficialSurfaceAssembly(Type type)
        {
            return IsBundledDialogAssembly(type, "SurfaceComponents",
                "DD-A4-F5-EC-2C-D8-08-03");
        }
        /// <summary>
        /// Translates a loft options control or an embedded value editor. Returns false for null,
        /// disposed or disposing controls and for every other type. A DialogBinding is created on
        /// the first call for a control and kept in MenuControlBindings, so later calls
        /// re-translate through the same binding.
        /// </summary>
        internal static bool TranslateMenuControl(Control control, LocalizationMode mode)
        {
            if (control == null || control.IsDisposed || control.Disposing
                || (!IsLoftMenuControl(control.GetType())
                    && !IsEmbeddedValueEditor(control.GetType())))
                return false;
            DialogBinding binding;
            if (!MenuControlBindings.TryGetValue(control, out binding))
            {
                binding = new DialogBinding(control);
                MenuControlBindings.Add(control, binding);
            }
            binding.Translate(mode);
            return true;
        }
        /// <summary>
        /// Restores a control's binding and forgets it, so a later TranslateMenuControl call
        /// creates a fresh one. Null or untracked controls are ignored.
        /// </summary>
        internal static void RestoreMenuControl(Control control)
        {
            if (control == null) return;
            DialogBinding binding;
            if (!MenuControlBindings.TryGetValue(control, out binding)) return;
            binding.Restore();
            MenuControlBindings.Remove(control);
        }
        /// <summary>
        /// Adds the loft option labels under the same first-pair-wins rule.
        /// </summary>
        private static void AddLoftMenuTexts(Dictionary<string, string> texts)
        {
            foreach (string line in ("Count\t数量\nAlign sections\t对齐截面\n" +
                "Closed loft\t闭合放样\nLoose\t松弛\nTight\t紧致\nUniform\t均匀\n" +
                "Straight\t直线段\nDevelopable\t可展开\nRebuild\t重建\nRefit\t重新拟合")
                .Replace("\r", "").Split('\n'))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && !texts.ContainsKey(line.Substring(0, tab)))
                    texts.Add(line.Substring(0, tab), line.Substring(tab + 1));
            }
        }
        /// <summary>
        /// Offers every visible drop-down menu to both the markup translator and the pod position
        /// translator; each ignores menus it does not recognize.
        /// </summary>
        private static void RefreshMarkupMenus(LocalizationMode mode)
        {
            // Tracked markup menus that are disposed or hidden are restored first. The keys are
            // copied because RestoreMarkupMenu removes entries while the loop runs.
            foreach (ToolStripDropDown menu in new List<ToolStripDropDown>(MarkupMenus.Keys))
                if (menu.IsDisposed || !menu.Visible) RestoreMarkupMenu(menu);
            // Any exception during reflection or translation is swallowed, and menus not yet
            // handled are left as they are.
            try
            {
                // ToolStripManager keeps its tool strips in a non-public static ToolStrips
                // property, read here by reflection. If that property is missing or its value is
                // not an IList, nothing is translated.
                PropertyInfo property = typeof(ToolStripManager).GetProperty("ToolStrips",
                    BindingFlags.NonPublic | BindingFlags.Static);
                IList menus = property == null ? null : property.GetValue(null, null) as IList;
                if (menus == null) return;
                // Visible menus are gathered before any translation starts, so the manager's list
                // is not walked while menu texts change.
                List<ToolStripDropDown> visible = new List<ToolStripDropDown>();
                for (int index = 0; index < menus.Count; index++)
                {
                    ToolStripDropDown menu = menus[index] as ToolStripDropDown;
                    if (menu != null && !menu.IsDisposed && menu.Visible) visible.Add(menu);
                }
                foreach (ToolStripDropDown menu in visible)
                {
                    TranslateMarkupMenu(menu, mode);
                    TranslatePodPositionMenu(menu, mode);
                }
            }
            catch { }
        }
        /// <summary>
        /// Returns true only for a live markup dash menu. On first sight, the item texts must equal
        /// MarkupDashEnglish in order, and one TextBinding per item is stored in MarkupMenus; later
        /// calls re-apply the stored bindings. If the owner check fails for a menu that is already
        /// tracked, its bindings are restored and dropped.
        /// </summary>
        internal static bool TranslateMarkupMenu(ToolStripDropDown menu, LocalizationMode mode)
        {
            Form owner;
            TextBinding[] bindings;
            bool alreadyPatched = menu != null && MarkupMenus.TryGetValue(menu, out bindings);
            if (!TryGetMarkupMenuOwner(menu, out owner))
            {
                if (alreadyPatched) RestoreMarkupMenu(menu);
                return false;
            }
            if (!MarkupMenus.TryGetValue(menu, out bindings))
            {
                // TryGetMarkupMenuOwner has already required the item count to equal
                // MarkupDashEnglish.Length, so this indexing stays in range.
                for (int index = 0; index < MarkupDashEnglish.Length; index++)
                    if (menu.Items[index].Text != MarkupDashEnglish[index]) return false;
                bindings = new TextBinding[MarkupDashEnglish.Length];
                for (int index = 0; index < bindings.Length; index++)
                {
                    ToolStripItem item = menu.Items[index];
                    string original = MarkupDashEnglish[index];
                    string chinese = MarkupDashChinese[index];
                    // Each iteration declares its own item, original and chinese, so every closure
                    // captures that iteration's values. Translate yields the Chinese only for the
                    // exact English text and null for anything else.
                    bindings[index] = new TextBinding {
                        Owner = item, Key = "Text", Original = original, Applied = original,
                        Get = () => item.Text, Set = value => { item.Text = value; },
                        Translate = value => value == original ? chinese : null };
                }
                MarkupMenus.Add(menu, bindings);
            }
            // If the menu's items were replaced after the bindings were made, the old bindings are
            // restored, the menu is dropped and false is returned; a later call can then rebuild
            // them.
            for (int index = 0; index < bindings.Length; index++)
                if (bindings[index].Owner != menu.Items[index])
                {
                    RestoreMarkupMenu(menu);
                    return false;
                }
            foreach (TextBinding binding in bindings) binding.Apply(mode);
            return true;
        }
        /// <summary>
        /// Recognizes a markup dash menu by its wiring rather than its text. The menu must be
        /// exactly ToolStripDropDown with MarkupDashEnglish.Length items. Each item must be an
        /// exact ToolStripMenuItem with no sub-items, tag or image, whose Click event has one
        /// EventHandler. That handler's target must be a live GH_MarkupAttributesDialog from
        /// OfficialAssembly, and its method must be the one declared there under MarkupDashMethods
        /// at the same index. All items must point to one dialog, which is returned in owner.
        /// </summary>
        private static bool TryGetMarkupMenuOwner(ToolStripDropDown menu, out Form owner)
        {
            owner = null;
            if (menu == null || menu.IsDisposed || menu.GetType() != typeof(ToolStripDropDown)
                || menu.Items.Count != MarkupDashEnglish.Length) return false;
            // Any reflection failure makes the menu unrecognized.
            try
            {
                // The static key for the Click event is looked up under "EventClick", "s_clickEvent"
                // and "ClickEvent". If no such field exists, the menu is not recognized.
                FieldInfo clickField = typeof(ToolStripItem).GetField("EventClick", BindingFlags.Static
                    | BindingFlags.NonPublic) ?? typeof(ToolStripItem).GetField("s_clickEvent",
                    BindingFlags.Static | BindingFlags.NonPublic) ?? typeof(ToolStripItem).GetField("ClickEvent",
                    BindingFlags.Static | BindingFlags.NonPublic);
                // Component.Events is the non-public list that holds each component's handlers,
                // keyed by the static field found above.
                PropertyInfo eventsProperty = typeof(System.ComponentModel.Component)
                    .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
                if (clickField == null || eventsProperty == null) return false;
                for (int index = 0; index < MarkupDashEnglish.Length; index++)
                {
                    ToolStripMenuItem item = menu.Items[index] as ToolStripMenuItem;
                    if (item == null || item.GetType() != typeof(ToolStripMenuItem)
                        || item.HasDropDownItems || item.Tag != null || item.Image != null)
                        return false;
                    System.ComponentModel.EventHandlerList events = eventsProperty
                        .GetValue(item, null) as System.ComponentModel.EventHandlerList;
                    Delegate handler = events == null ? null : events[clickField.GetValue(null)];
                    if (!(handler is EventHandler) || handler.GetInvocationList().Length != 1)
                        return false;
                    Form current = handler.Target as Form;
                    if (current == null || current.IsDisposed || current.Disposing
                        || current.GetType().Assembly != OfficialAssembly
                        || current.GetType().FullName != "Grasshopper.GUI.GH_MarkupAttributesDialog"
                        || handler.Method != current.GetType().GetMethod(
                            MarkupDashMethods[index], BindingFlags.Instance | BindingFlags.Public
                            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) return false;
                    // The first item fixes owner; any later item bound to a different dialog
                    // instance rejects the whole menu.
                    if (owner == null) owner = current;
                    else if (!ReferenceEquals(owner, current)) return false;
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Restores the stored texts and removes the menu from MarkupMenus. Untracked menus are
        /// ignored.
        /// </summary>
        private static void RestoreMarkupMenu(ToolStripDropDown menu)
        {
            TextBinding[] bindings;
            if (!MarkupMenus.TryGetValue(menu, out bindings)) return;
            foreach (TextBinding binding in bindings) binding.Restore();
            MarkupMenus.Remove(menu);
        }
        /// <summary>
        /// Works on a copy of the keys because RestoreMarkupMenu removes each entry.
        /// </summary>
        private static void RestoreMarkupMenus()
        {
            foreach (ToolStripDropDown menu in new List<ToolStripDropDown>(MarkupMenus.Keys))
                RestoreMarkupMenu(menu);
        }
        /// <summary>
        /// Recognizes and translates the pod position menu of five commands. Stale entries are
        /// purged first and a tracked menu has its bindings re-applied. A new menu is accepted only
        /// if its commands match PodPositionEnglish in order and each has a single Click handler
        /// passing the checks below.
        /// </summary>
        internal static bool TranslatePodPositionMenu(ToolStripDropDown menu, LocalizationMode mode)
        {
            // The dictionary is copied before entries are removed; disposed or hidden menus get
            // their texts restored and are dropped.
            foreach (KeyValuePair<ToolStripDropDown, TextBinding[]> stale in
                new List<KeyValuePair<ToolStripDropDown, TextBinding[]>>(PodPositionMenus))
                if (stale.Key.IsDisposed || !stale.Key.Visible)
                {
                    foreach (TextBinding binding in stale.Value) binding.Restore();
                    PodPositionMenus.Remove(stale.Key);
                }
            if (menu == null || menu.IsDisposed) return false;
            TextBinding[] bindings;
            if (PodPositionMenus.TryGetValue(menu, out bindings))
            {
                foreach (TextBinding binding in bindings) binding.Apply(mode);
                return true;
            }
            // Every item must be a ToolStripMenuItem or a separator; any other kind rejects the
            // menu.
            List<ToolStripMenuItem> commands = new List<ToolStripMenuItem>();
            foreach (ToolStripItem item in menu.Items)
            {
                ToolStripMenuItem command = item as ToolStripMenuItem;
                if (command != null) commands.Add(command);
                else if (!(item is ToolStripSeparator)) return false;
            }
            // Exactly five commands are required with at most six items in all, so at most one
            // separator may appear.
            if (commands.Count != 5 || menu.Items.Count > 6) return false;
            {
                // Uses the same click-key lookup as TryGetMarkupMenuOwner.
                FieldInfo clickField = typeof(ToolStripItem).GetField("EventClick",
                    BindingFlags.Static | BindingFlags.NonPublic)
                    ?? typeof(ToolStripItem).GetField("s_clickEvent",
                        BindingFlags.Static | BindingFlags.NonPublic)
                    ?? typeof(ToolStripItem).GetField("ClickEvent",
                        BindingFlags.Static | BindingFlags.NonPublic);
                if (clickField == null) return false;
                PropertyInfo eventsProperty = typeof(System.ComponentModel.Component)
                    .GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic);
                object owner = null;
                for (int index = 0; index < commands.Count; index++)
                {
                    // Commands are matched by position, so the first must carry
                    // PodPositionEnglish[0], the second PodPositionEnglish[1], and so on.
                    if (commands[index].Text != PodPositionEnglish[index]
                        || commands[index].HasDropDownItems) return false;
                    System.ComponentModel.EventHandlerList events = eventsProperty
                        .GetValue(commands[index], null) as System.ComponentModel.EventHandlerList;
                    Delegate handler = events == null ? null : events[clickField.GetValue(null)];
                    if (handler == null || handler.GetInvocationList().Length != 1) return false;
                    Delegate action = handler.GetInvocationList()[0];
                    // Each handler's target must have this exact type name and come from the
                    // pinned assembly. The method must be declared on that type and named
                    // PodPositionHandlers[index]. The check below requires all five commands to
                    // share one target instance.
                    if (action.Target == null
                        || action.Target.GetType().FullName != "pOd.LevinButton.About+<>c"
                        || !PodToolbarTranslator.IsPinnedAssembly(action.Target.GetType().Assembly)
                        || action.Method.DeclaringType != action.Target.GetType()
                        || action.Method.Name != PodPositionHandlers[index]) return false;
                    // The first handler's target becomes owner; every later target must be that
                    // same instance.
                    if (owner != null && !ReferenceEquals(owner, action.Target)) return false;
                    owner = action.Target;
                }
                // Bindings are built only after all five commands pass, so a rejected menu is left
                // untouched. Each binding is applied as soon as it is created.
                bindings = new TextBinding[commands.Count];
                for (int index = 0; index < commands.Count; index++)
                {
                    ToolStripMenuItem item = commands[index];
                    string english = PodPositionEnglish[index];
                    string chinese = PodPositionChinese[index];
                    bindings[index] = new TextBinding {
                        Owner = item, Key = "Text", Original = english, Applied = english,
                        Get = () => item.Text, Set = value => { item.Text = value; },
                        Translate = value => value == english ? chinese : null };
                    bindings[index].Apply(mode);
                }
            }
            // Recording the menu lets the next call re-apply these bindings without checking the
            // handlers again.
            PodPositionMenus.Add(menu, bindings);
            return true;
        }
        /// <summary>
        /// Restores every pod position menu, then clears the dictionary once enumeration has
        /// finished, so the collection is not modified while it is being walked.
        /// </summary>
        private static void RestorePodPositionMenus()
        {
            foreach (TextBinding[] bindings in PodPositionMenus.Values)
                foreach (TextBinding binding in bindings) binding.Restore();
            PodPositionMenus.Clear();
        }
    }
}
