/*
 * Turns the English captions, tooltips and default names of specific Grasshopper canvas objects
 * into English, Chinese or a combined "Chinese · English" text, depending on LocalizationMode.
 * Each of the three internal entry points first pins down the target: its exact runtime type, the
 * assembly that declares it, and its ComponentGuid. It then looks the original text up in a
 * per-object ordinal dictionary, and TryCompose shapes the result. A shared table of extra menu
 * texts, keyed by type full name, is consulted before the per-object tables. All state is static
 * read-only dictionaries and GUIDs built once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Elrivia.GhTutor
{
    internal static class SpecialContextMenuTranslations
    {
        /// <summary>
        /// Picks one of four caption tables by matching a "FullName:ComponentGuid" string, with the
        /// GUID in "D" format, against fixed identities. It only tries this once
        /// DialogUiTranslator.IsOfficialGalapagos accepts the type. An accepted type whose identity
        /// matches no case leaves captions null and returns false. TryTranslateToolTip relies on
        /// the returned reference being the shared static instance.
        /// </summary>
        private static bool TryGalapagosCaptions(IGH_DocumentObject target, out Dictionary<string, string> captions)
        {
            captions = null;
            if (target == null || !DialogUiTranslator.IsOfficialGalapagos(target.GetType())) { return false; }

            string identity = target.GetType().FullName + ":" + target.ComponentGuid.ToString("D");
            switch (identity)
            {
                case "GalapagosComponents.GalapagosGeneListObject:21553c44-ea62-475e-a8bb-62b2a3ee5ca5":
                    captions = GenePoolCaptions;
                    break;
                case "GalapagosComponents.GalapagosFitnessLandscape:fe9db51e-1ac6-4298-b9dc-6acf3008c8f2":
                    captions = FitnessLandscapeCaptions;
                    break;
                case "GalapagosComponents.Galapagos_NumberCollection:6d62dc91-25dc-415c-a3b3-03d0a39c575a":
                    captions = NumberCollectionCaptions;
                    break;
                case "GalapagosComponents.GalapagosObject:e6dd2904-14bc-455b-8376-948bf2e3a7bc":
                    captions = GalapagosCaptions;
                    break;
            }

            return captions != null;
        }

        /// <summary>
        /// Serves both captions and tooltips, since TryTranslate and TryTranslateToolTip both call
        /// it before their own tables. The continuity-level check runs first, so it applies even to
        /// types absent from ExtraMenuTypes. Otherwise the target's full type name must be listed
        /// in ExtraMenuTypes and must also pass TranslationCatalog.IsTrustedOfficialCoreType.
        /// </summary>
        private static bool TryTranslateNativeExtra(IGH_DocumentObject target, string original, LocalizationMode mode, out string translated)
        {
            translated = null;
            if (TryTranslateContinuityLevel(target, original, mode, out translated)) { return true; }
            if (target == null || string.IsNullOrEmpty(original)
                || !ExtraMenuTypes.Contains(target.GetType().FullName)
                || !TranslationCatalog.IsTrustedOfficialCoreType(target.GetType()))
            {
                return false;
            }
            string chinese;
            // Keys in the shared table use the single ellipsis character, so "Set Local Image..."
            // and "Set Local Image…" both match. The unmodified original still goes to TryCompose,
            // so English output keeps the caller's spelling.
            return NativeExtraMenuTexts.TryGetValue(original.Replace("...", "…"), out chinese)
                && TryCompose(original, chinese, mode, out translated);
        }

        /// <summary>
        /// Translates the three continuity choices only for an exact Param_Integer (subclasses fail
        /// the type comparison). That parameter must be the second input of a component whose full
        /// type name is the curve-discontinuity component. Reaching the owner requires both
        /// Attributes and Attributes.Parent to be non-null.
        /// </summary>
        private static bool TryTranslateContinuityLevel(IGH_DocumentObject target, string original, LocalizationMode mode, out string translated)
        {
            translated = null;
            if (target == null || target.GetType() != typeof(Param_Integer)) { return false; }
            IGH_Param param = (IGH_Param)target;
            GH_Component owner = param.Attributes == null || param.Attributes.Parent == null
                ? null : param.Attributes.Parent.DocObject as GH_Component;
            // ReferenceEquals requires that this very parameter object sits at input index 1, not
            // merely some integer input of the same component. The count check keeps the index
            // access in range.
            if (owner == null || owner.GetType().FullName != "AnalysisComponents.Component_CurveDiscontinuity"
                || !TranslationCatalog.IsTrustedOfficialCoreType(owner.GetType())
                || owner.Params.Input.Count < 2 || !ReferenceEquals(owner.Params.Input[1], param))
            {
                return false;
            }
            string chinese;
            switch (original)
            {
                case "C1 (tangency)": chinese = "C1（切向连续）"; break;
                case "C2 (curvature)": chinese = "C2（曲率连续）"; break;
                case "C∞ (analytic)": chinese = "C∞（解析连续）"; break;
                // Any other value, including null or empty, falls to default and returns false,
                // because a switch on a null string matches no case label.
                default: return false;
            }
            return TryCompose(original, chinese, mode, out translated);
        }

        /// <summary>
        /// Builds the table behind NativeExtraMenuTexts from tab-separated lines, each holding the
        /// English text then the Chinese text. It runs once, during static initialization.
        /// </summary>
        private static Dictionary<string, string> ExtraMenuTexts()
        {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in @"Set Layer	设置图层
Leave One	保留一个
Cull All	全部剔除
Average	取平均点
Cull all coincident points except one	每组重合点仅保留一个，其余剔除
Cull all coincident points	剔除所有重合点
Merge all coincident points into one	将每组重合点合并为一个平均位置点
Variable Parameters	可变端口
Make volatile data permanent and disconnect all sources	将临时数据内置保存，并断开全部来源连接
LayerPath	图层路径
PlotWeight	打印线宽
LayerIsExpanded	展开图层
DisplayColour	显示颜色
PlotColour	打印颜色
Locked	锁定
Default	默认
Graph types	图形类型
None	无
Bezier	贝塞尔
Conic	圆锥曲线
Gaussian	高斯
Linear	线性
Parabola	抛物线
Perlin	柏林噪声
Power	幂函数
Sinc	辛克函数
Sine	正弦
Sine Summation	正弦叠加
Square Root	平方根
Repeat First	重复首项
Repeat Last	重复末项
Interpolate	插值匹配
Wrap	循环重复
Flip	往返重复
Trim Start	裁去开头
Trim End	裁去末尾
Integer Numbers	仅生成整数
Union Box	合并包围盒
Flatten Inputs	合并输入为单列表
Holistic	全部组合
Diagonal	排除同索引组合
Coincident	排除重复索引
Lower Triangle	下三角
Lower Triangle (strict)	严格下三角
Upper Triangle	上三角
Upper Triangle (strict)	严格上三角
Synchronize	同步文件变化
Select one existing file	选择一个已有文件
Select new file location	选择新文件位置
Select many existing files	选择多个已有文件
Select a directory	选择文件夹
Set Local Image…	设置本地图像…
Add Local Image…	添加本地图像…
Set Online Image…	设置网络图像…
Add Online Image…	添加网络图像…
Mapping Editor…	映射编辑器…
Create Null Mapping	创建原样映射
Create Flatten Mapping	创建扁平化映射
Create Graft Mapping	创建接枝映射
Create Trim Mapping	创建路径裁剪映射
Create Reverse Mapping	创建反序映射
Create Renumber Mapping	创建重新编号映射
Attributes	草图属性
Send to Rhino	发送到犀牛
Load from Rhino	从犀牛载入
Colour	颜色
Commit changes	确认更改
Cancel changes	取消更改
Invert	反转布尔值
Set Data Item	设置数据项
Set Multiple Data Items	设置多个数据项
Open the mapping editor	打开映射编辑器
Create a mapping which doesn't change the tree	创建保持数据树不变的映射
Create a mapping which flattens the entire tree	创建将整棵数据树合并为单列表的映射
Create a mapping which grafts all the items in the tree	创建将每个数据项放入独立分支的映射
Create a mapping which trims the last elements in all paths	创建裁去所有路径末尾层级的映射
Create a mapping which reverses the item order in all branches	创建反转各分支数据顺序的映射
Create a mapping which renumbers all branches	创建对所有分支重新编号的映射
When checked, only integers are outputted	勾选后只输出整数
When checked, a single box for all items in each list is returned	勾选后为每个列表中的全部对象生成一个整体包围盒
When checked, all input data will be flattened	勾选后将所有输入数据合并为单列表
When checked, this parameter triggers an update when the file(s) on the disk change.	勾选后，磁盘上的文件发生变化时会自动更新此参数。
Remove items from the beginning of long lists.	从较长列表的开头移除多余项。
Remove items from the end of long lists.	从较长列表的末尾移除多余项。
Remove interspersed items from long lists.	从较长列表中间隔移除多余项。
Repeat the first item in short lists.	重复较短列表的第一项。
Repeat the last item in short lists.	重复较短列表的最后一项。
Repeat all items in short lists.	按比例重复较短列表中的各项。
Repeat the entire list over and over again.	循环重复整个列表。
Repeat the entire list back and forth.	正序与倒序交替重复整个列表。
Create all possible combinations.	生成所有可能的组合。
This reflects the fundamental interconnectedness of all things.	按全部数据项之间的关系生成组合。
Do not create those combinations where all items have the same index.	排除所有数据项索引均相同的组合。
Do not create those combinations where any two items have the same index.	排除任意两个数据项索引相同的组合。
Only create combinations in the Lower Triangular Matrix.	只生成下三角矩阵范围内的组合。
Only create combinations in the Strictly Lower Triangular Matrix.	只生成严格下三角矩阵范围内的组合。
Only create combinations in the Upper Triangular Matrix.	只生成上三角矩阵范围内的组合。
Only create combinations in the Strictly Upper Triangular Matrix.	只生成严格上三角矩阵范围内的组合。
Set a single local image location.	设置一个本地图像路径。
Add a local image location to this Image Resource.	向此图像资源添加一个本地图像路径。
Set a single online image url location.	设置一个网络图像地址。
Add an online image url to this Image Resource.	向此图像资源添加一个网络图像地址。".Split('\n'))
            {
                // TrimEnd removes a trailing carriage return in case the verbatim literal was
                // saved with CRLF line endings. A line without a tab would make parts[1] throw,
                // and Add throws on a duplicate key. Either failure would surface as a
                // type-initialization error and disable the whole class, so each new line needs
                // exactly one tab and a new English key.
                string[] parts = pair.TrimEnd('\r').Split('\t');
                result.Add(parts[0], parts[1]);
            }
            // Adds the two-line tooltip as one key joined by "\r\n", separate from its two halves
            // above. It is added here because the split on '\n' could never produce it as one
            // line.
            result.Add("Create all possible combinations.\r\nThis reflects the fundamental interconnectedness of all things.", "生成所有可能的组合，包含全部数据项之间的组合关系。");
            return result;
        }

        /// <summary>
        /// Translates a default name only while the object still carries it: Name, NickName and the
        /// original text must all equal the default. A renamed object, for example NickName "Temp",
        /// therefore keeps its name untouched.
        /// </summary>
        internal static bool TryTranslateDefaultNameEditor(IGH_DocumentObject target, string original, LocalizationMode mode, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(original)) { return false; }

            if (IsExactPanel(target) && string.Equals(target.Name, "Panel", StringComparison.Ordinal)
                && string.Equals(original, "Panel", StringComparison.Ordinal) && string.Equals(target.NickName, "Panel", StringComparison.Ordinal))
            {
                return TryCompose(original, "文本面板", mode, out translated);
            }

            // Name must be exactly "Image Sampler", but the original and the NickName may each
            // independently be "Image" or "Image Sampler". For example, NickName "Image" with
            // original "Image Sampler" still yields 图像采样器.
            if (IsExactImageSampler(target) && string.Equals(target.Name, "Image Sampler", StringComparison.Ordinal)
                && (string.Equals(original, "Image", StringComparison.Ordinal) || string.Equals(original, "Image Sampler", StringComparison.Ordinal))
                && (string.Equals(target.NickName, "Image", StringComparison.Ordinal) || string.Equals(target.NickName, "Image Sampler", StringComparison.Ordinal)))
            {
                return TryCompose(original, "图像采样器", mode, out translated);
            }

            return IsExactNumberSlider(target) && string.Equals(target.Name, "Number Slider", StringComparison.Ordinal)
                && string.Equals(target.NickName, "Number Slider", StringComparison.Ordinal)
                && string.Equals(original, "Number Slider", StringComparison.Ordinal)
                && TryCompose(original, "数字滑块", mode, out translated);
        }

        /// <summary>
        /// Tries a fixed sequence and returns at the first hit: expression-parameter commit and
        /// cancel texts, vector Unitize, angle Degrees, the shared extra-menu table, the target's
        /// own caption table, and finally the parsed "Disentangle (n)" cluster caption. The order
        /// matters where texts overlap. "Commit changes" also appears in the slider and panel
        /// tables, but for expression parameters it is answered here first.
        /// </summary>
        internal static bool TryTranslate(IGH_DocumentObject target, string original, LocalizationMode mode, out string translated)
        {
            translated = null;
            // The `is` test is false for null, so GetType is only called on a non-null target. The
            // assembly comparison limits this branch to expression parameters defined by
            // Grasshopper itself.
            if (target is IGH_ExpressionParameter && target.GetType().Assembly == GrasshopperAssembly)
            {
                if (original == "Commit changes") { return TryCompose(original, "确认更改", mode, out translated); }
                if (original == "Cancel changes") { return TryCompose(original, "取消更改", mode, out translated); }
            }
            if (target != null && target.GetType() == typeof(Param_Vector) && original == "Unitize")
            {
                return TryCompose(original, "单位化", mode, out translated);
            }
            // The exact-type test runs before the cast, so the cast cannot fail. AngleParameter
            // restricts "Degrees" to number parameters flagged as angles.
            if (target != null && target.GetType() == typeof(Param_Number)
                && ((Param_Number)target).AngleParameter && original == "Degrees")
            {
                return TryCompose(original, "角度制（°）", mode, out translated);
            }

            if (TryTranslateNativeExtra(target, original, mode, out translated)) { return true; }

            Dictionary<string, string> captions;
            // Returns false for any target with no caption table, and for empty text, before the
            // dictionary lookup.
            if (!TryResolveTargetCaptions(target, out captions) || string.IsNullOrEmpty(original)) { return false; }
            string chinese;
            if (captions.TryGetValue(original, out chinese)) { return TryCompose(original, chinese, mode, out translated); }

            int count;
            // Only reached for cluster captions missing from ClusterCaptions, which holds the
            // plain "Disentangle". Any text passing both StartsWith and EndsWith is at least 14
            // characters long, because the prefix itself ends in "(", so the Substring length is
            // never negative.
            const string prefix = "Disentangle (";
            // Example: "Disentangle (3)" has prefix length 13 and total length 15, so
            // Substring(13, 1) gives "3" and the result is 解除实例关联（3）. NumberStyles.None rejects
            // signs, spaces and separators, so "Disentangle ( 3)" and "Disentangle (-1)" fail.
            // "Disentangle ()" parses an empty string and fails, and count > 0 excludes zero.
            return IsExactCluster(target) && original.StartsWith(prefix, StringComparison.Ordinal)
                && original.EndsWith(")", StringComparison.Ordinal)
                && int.TryParse(original.Substring(prefix.Length, original.Length - prefix.Length - 1),
                    NumberStyles.None, CultureInfo.InvariantCulture, out count)
                && count > 0
                && TryCompose(original, "解除实例关联（" + count.ToString(CultureInfo.InvariantCulture) + "）", mode, out translated);
        }

        /// <summary>
        /// Checks the shared extra-menu table first, then one tooltip table chosen by exact
        /// identity. Cluster wins over group, and panels and number sliders share PanelToolTips.
        /// </summary>
        internal static bool TryTranslateToolTip(IGH_DocumentObject target, string original, LocalizationMode mode, out string translated)
        {
            translated = null;
            if (TryTranslateNativeExtra(target, original, mode, out translated)) { return true; }
            if (string.IsNullOrEmpty(original)) { return false; }
            string chinese;
            Dictionary<string, string> toolTips = IsExactCluster(target) ? ClusterToolTips
                : IsExactGroup(target) ? GroupToolTips
                : IsExactPanel(target) || IsExactNumberSlider(target) ? PanelToolTips : null;
            Dictionary<string, string> galapagosCaptions;
            // Among the identities TryGalapagosCaptions accepts, only the one mapped to
            // GalapagosCaptions gets tooltips. The reference comparison tells it apart from the
            // other three tables, whose objects get no tooltip translation here.
            if (toolTips == null && TryGalapagosCaptions(target, out galapagosCaptions)
                && ReferenceEquals(galapagosCaptions, GalapagosCaptions))
            {
                toolTips = GalapagosToolTips;
            }
            if (toolTips == null || !toolTips.TryGetValue(original, out chinese)) { return false; }
            return TryCompose(original, chinese, mode, out translated);
        }

        /// <summary>
        /// Returns the caption table for the first identity that matches, in the order listed. Five
        /// Grasshopper core objects are checked by HasExactIdentity, then the loft-options
        /// parameter, and finally TryGalapagosCaptions. True means a table was found, not that the
        /// text is in it.
        /// </summary>
        private static bool TryResolveTargetCaptions(IGH_DocumentObject target, out Dictionary<string, string> captions)
        {
            captions = null;
            if (IsExactPanel(target)) { captions = PanelCaptions; return true; }
            if (IsExactImageSampler(target)) { captions = ImageSamplerCaptions; return true; }
            if (IsExactGroup(target)) { captions = GroupCaptions; return true; }
            if (IsExactNumberSlider(target)) { captions = NumberSliderCaptions; return true; }
            if (IsExactCluster(target)) { captions = ClusterCaptions; return true; }
            // The loft-options parameter is matched by full type name, a fixed ComponentGuid and
            // DialogUiTranslator.IsOfficialSurfaceAssembly. Its type is also listed in
            // ExtraMenuTypes, so its texts reach the shared table before LoftCaptions.
            if (target != null && target.GetType().FullName == "SurfaceComponents.SurfaceComponents.Param_LoftOptions"
                && target.ComponentGuid == new Guid("a8da9901-f5fb-49ec-9cd1-dfa7b788263e")
                && DialogUiTranslator.IsOfficialSurfaceAssembly(target.GetType()))
            {
                captions = LoftCaptions;
                return true;
            }
            return TryGalapagosCaptions(target, out captions);
        }

        private static bool IsExactPanel(IGH_DocumentObject target)
        {
            return HasExactIdentity(target, typeof(GH_Panel), PanelComponentGuid);
        }

        private static bool IsExactImageSampler(IGH_DocumentObject target)
        {
            return HasExactIdentity(target, typeof(GH_ImageSampler), ImageSamplerComponentGuid);
        }

        private static bool IsExactGroup(IGH_DocumentObject target)
        {
            return HasExactIdentity(target, typeof(GH_Group), GroupComponentGuid);
        }

        private static bool IsExactNumberSlider(IGH_DocumentObject target)
        {
            return HasExactIdentity(target, typeof(GH_NumberSlider), NumberSliderComponentGuid);
        }

        private static bool IsExactCluster(IGH_DocumentObject target)
        {
            return HasExactIdentity(target, typeof(GH_Cluster), ClusterComponentGuid);
        }

        /// <summary>
        /// Shared by all the IsExact* checks. The runtime type must equal expectedType exactly, so
        /// subclasses fail. It must also come from the assembly that holds GH_Panel, and the
        /// instance's ComponentGuid must equal expectedGuid.
        /// </summary>
        private static bool HasExactIdentity(IGH_DocumentObject target, Type expectedType, Guid expectedGuid)
        {
            if (target == null || expectedType == null) { return false; }
            Type actualType = target.GetType();
            if (actualType != expectedType || actualType.Assembly != GrasshopperAssembly) { return false; }
            // An exception thrown while reading ComponentGuid is treated as a non-match, so the
            // lookup yields false instead of propagating the error.
            try
            {
                return target.ComponentGuid == expectedGuid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every successful translation passes through here. English returns the original text,
        /// Chinese returns the table text, and Bilingual joins them, for example 文本面板 · Panel. Any
        /// other mode value returns false with translated left null, so callers report no
        /// translation.
        /// </summary>
        private static bool TryCompose(string original, string chinese, LocalizationMode mode, out string translated)
        {
            translated = null;
            switch (mode)
            {
                case LocalizationMode.English: translated = original; return true;
                case LocalizationMode.Chinese: translated = chinese; return true;
                case LocalizationMode.Bilingual: translated = chinese + " · " + original; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Every table uses ordinal comparison, so keys must match the caption exactly, including
        /// case, the single "…" character and any embedded "\r\n".
        /// </summary>
        private static readonly Dictionary<string, string> GenePoolCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Edit…", "编辑基因池…" }, { "Randomize 1%", "随机变异 1%" },
            { "Randomize 10%", "随机变异 10%" }, { "Randomize 100%", "全部随机化" }
        };
        private static readonly Dictionary<string, string> FitnessLandscapeCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Remap Terrain", "重新映射地形" }, { "Blank Display", "空白显示" }, { "Elevation Display", "显示高程" },
            { "Basin Display", "显示盆地" }, { "Feature Display", "显示特征" },
            { "Slope Display", "显示坡度" }, { "Direction Display", "显示方向" },
            { "No Contours", "不显示等高线" }, { "Few Contours", "少量等高线" },
            { "Some Contours", "适量等高线" }, { "Many Contours", "大量等高线" }
        };
        private static readonly Dictionary<string, string> NumberCollectionCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Mutation Range", "变异范围" }
        };
        /// <summary>
        /// TryTranslateToolTip compares this instance by reference to decide whether
        /// GalapagosToolTips applies, so it must stay a distinct shared object.
        /// </summary>
        private static readonly Dictionary<string, string> GalapagosCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "All Sliders", "所有滑块" }, { "Selected Sliders", "选中的滑块" },
            { "Remove Slider", "移除滑块连接" }, { "Remove All", "移除全部连接" }
        };
        private static readonly Dictionary<string, string> GalapagosToolTips = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Create a link to all the Number Slider objects in the document", "连接文档中的所有数字滑块。" },
            { "Create a link to all the selected Number Slider objects in the document", "连接文档中选中的数字滑块。" },
            { "Remove all gene associations", "移除全部基因连接。" }
        };
        /// <summary>
        /// Full type names whose menu texts and tooltips are looked up in NativeExtraMenuTexts. A
        /// name must also pass TranslationCatalog.IsTrustedOfficialCoreType before the table is
        /// consulted.
        /// </summary>
        private static readonly HashSet<string> ExtraMenuTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "Grasshopper.Kernel.Special.GH_Group", "Grasshopper.Kernel.Special.GH_GraphMapper",
            "Grasshopper.Kernel.Special.GH_PathMapper", "Grasshopper.Kernel.Special.GH_Markup",
            "Grasshopper.Kernel.Parameters.Param_FilePath", "Grasshopper.Kernel.Parameters.Param_Boolean",
            "Grasshopper.Kernel.Parameters.Param_GenericObject", "Grasshopper.Rhinoceros.Model.Params.Param_ModelLayer",
            "IOComponents.ImageUri.ImageUriResource",
            "MathComponents.FunctionComponents.Component_Random",
            "MathComponents.ArrayComponents.Component_MatchListShortest",
            "MathComponents.ArrayComponents.Component_MatchListLongest",
            "MathComponents.ArrayComponents.Component_MatchListCrossReference",
            "MathComponents.MergeComponents.Component_Entwine",
            "VectorComponents.PointComponents.Component_CullDuplicate",
            "SurfaceComponents.PrimitiveComponents.Component_BoundingBox",
            "SurfaceComponents.SurfaceComponents.Param_LoftOptions"
        };
        /// <summary>
        /// Static initializers run in textual order. ExtraMenuTexts uses no other static field, so
        /// this field can be initialized before those declared below it.
        /// </summary>
        private static readonly Dictionary<string, string> NativeExtraMenuTexts = ExtraMenuTexts();
        /// <summary>
        /// The assembly every exact-identity check and the expression-parameter branch compare
        /// against; any Grasshopper core type would identify the same assembly.
        /// </summary>
        private static readonly Assembly GrasshopperAssembly = typeof(GH_Panel).Assembly;
        private static readonly Dictionary<string, string> LoftCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Loft options", "放样选项" }
        };
        /// <summary>
        /// Fixed ComponentGuid values that HasExactIdentity requires alongside the exact type. An
        /// object of the right type reporting another GUID gets no translation.
        /// </summary>
        private static readonly Guid PanelComponentGuid = new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c");
        private static readonly Guid ImageSamplerComponentGuid = new Guid("d69a3494-785b-4beb-969b-d2373f65abfd");
        private static readonly Guid GroupComponentGuid = new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596");
        private static readonly Guid NumberSliderComponentGuid = new Guid("57da07bd-ecab-415d-9d86-af36d7073abc");
        private static readonly Guid ClusterComponentGuid = new Guid("f31d8d7a-7536-4ac8-9c96-fde6ecda4d0a");
        /// <summary>
        /// "Export &amp;&amp; Reference…" keeps the doubled ampersand, because lookup compares the
        /// caption text character for character.
        /// </summary>
        private static readonly Dictionary<string, string> ClusterCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Preview Contents", "预览封包内容" }, { "Edit Cluster…", "编辑封包…" },
            { "Properties…", "属性…" }, { "Assign Password…", "设置密码…" }, { "Change Password…", "更改密码…" },
            { "Explode Cluster", "炸开封包" }, { "Disentangle", "解除实例关联" },
            { "Export…", "导出…" }, { "Export && Reference…", "导出并引用…" },
            { "Update", "更新" }, { "Internalise", "内置封包" }
        };
        /// <summary>
        /// Several keys contain "\r\n" and match only a two-line tooltip with those exact line
        /// breaks. One translation likewise keeps "\r\n" to preserve its two-line layout.
        /// </summary>
        private static readonly Dictionary<string, string> ClusterToolTips = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Open the cluster as a document", "将封包作为文档打开" },
            { "Modify the properties of this cluster", "修改此封包的属性" },
            { "Protect this cluster with a password", "为此封包设置保护密码" },
            { "Change the password of this cluster", "更改此封包的密码" },
            { "Explode the cluster and re-insert the contents back into the document", "炸开封包，并将内部对象放回当前文档" },
            { "Draw preview of components inside this cluster", "显示此封包内部电池的预览" },
            { "Sever ties between this instance and any other\r\ninstances of this cluster within the document.", "解除此实例与文档中同一封包其他实例的关联。" },
            { "This cluster is not entangled with any other clusters.", "此封包未与其他封包实例关联。" },
            { "Create a new *.ghcluster file based on this cluster.", "将此封包导出为新的 *.ghcluster 文件。" },
            { "Create a new *.ghcluster file based on this cluster\r\nand immediately link to that file.", "将此封包导出为新的 *.ghcluster 文件，并立即建立文件引用。" },
            { "This cluster is already up to date.", "此封包已是最新版本。" },
            { "Update the cluster to the most recent version of the referenced file.", "将此封包更新为引用文件的最新版本。" },
            { "This cluster is not referenced and therefore cannot be updated.", "此封包未引用外部文件，因此无需更新。" },
            { "This cluster targets a reference file which no longer exists.\r\nClick here to target a different file.", "此封包引用的文件已不存在。\r\n点击此处选择其他文件。" },
            { "Dereference this cluster from the target file and make it local.", "解除此封包对外部文件的引用，将其内置到当前文档。" }
        };
        private static readonly Dictionary<string, string> GroupCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Select all", "全选组内对象" }, { "Box outline", "方框轮廓" },
            { "Blob outline", "贴合轮廓" }, { "Rectangle outline", "矩形轮廓" }, { "Ungroup", "取消群组" },
            { "Add to group", "添加到群组" }, { "Remove from group", "从群组移除" },
            { "Colour", "颜色" }, { "Make Colour Default", "将颜色设为默认" }
        };
        private static readonly Dictionary<string, string> NumberSliderCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Slider type", "滑块类型" }, { "Floating point", "浮点数" }, { "Integers", "整数" },
            { "Odd numbers", "奇数" }, { "Even numbers", "偶数" }, { "Edit…", "编辑…" },
            { "Edit Snapping…", "编辑吸附…" }, { "Values", "数值" }, { "Expression", "表达式" },
            { "Expression Editor", "表达式编辑器" }, { "Animate…", "生成动画…" },
            { "Publish To Remote Panel", "发布到远程面板" }, { "Commit changes", "确认更改" },
            { "Cancel changes", "取消更改" }
        };
        private static readonly Dictionary<string, string> GroupToolTips = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Add all selected objects to this group", "将所有选中对象添加到此群组" },
            { "Remove all selected objects from this group", "从此群组移除所有选中对象" }
        };
        /// <summary>
        /// "Commit changes" and "Cancel changes" here and in NumberSliderCaptions are only reached
        /// when TryTranslate's expression-parameter branch has not already answered.
        /// </summary>
        private static readonly Dictionary<string, string> PanelCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Edit Notes…", "编辑文本…" }, { "Multiline Data", "多行数据" },
            { "Wrap Items", "条目换行" }, { "Special codes", "特殊代码" },
            { "Draw Paths", "显示路径" }, { "Draw Indices", "显示索引" }, { "Align Left", "左对齐" },
            { "Align Center", "居中对齐" }, { "Align Right", "右对齐" }, { "Font Settings", "字体设置" },
            { "Script", "手写体" }, { "Monospace", "等宽字体" }, { "Serif", "衬线字体" },
            { "Sans Serif", "无衬线字体" }, { "Sans Serif (Humanist)", "人文无衬线字体" },
            { "Custom Font…", "自定义字体…" }, { "Colour", "颜色" },
            { "Adjust Defaults", "调整默认值" }, { "Make Colour Default", "将颜色设为默认" },
            { "Make Font Default", "将字体设为默认" }, { "Make Font Global", "将字体应用到当前文档所有面板" },
            { "Stream Contents", "将内容实时写入文件" }, { "Stream Destination", "输出文件位置" },
            { "Copy All Content", "复制全部内容" },
            { "Copy Data Only", "仅复制数据" }, { "Publish To Remote Panel", "发布到远程面板" },
            { "Commit changes", "确认更改" }, { "Cancel changes", "取消更改" }
        };
        /// <summary>
        /// Shared by panels and number sliders through TryTranslateToolTip, so a key added here
        /// applies to both.
        /// </summary>
        private static readonly Dictionary<string, string> PanelToolTips = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Make the background colour of this panel the default for all future panels.", "将当前面板的背景颜色设为以后新建面板的默认颜色。" },
            { "Make the font settings of this panel the default for all standard panels.", "将当前面板的字体设置设为以后新建标准面板的默认字体。" },
            { "Assign the font in this panel to all other panels in the same document.", "将当前面板的字体应用到同一文档中的所有其他面板。" },
            { "Publish this item to the remote control panel.", "将此项发布到远程控制面板。" }
        };
        /// <summary>
        /// Caption table for the exact image sampler. "Flip" and "Interpolate" also appear in the
        /// shared table, but that table applies only to types listed in ExtraMenuTypes, so these
        /// entries govern the sampler.
        /// </summary>
        private static readonly Dictionary<string, string> ImageSamplerCaptions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Image…", "选择图像…" }, { "Clamp", "边界钳制" }, { "Tile", "平铺" }, { "Flip", "翻转" },
            { "Filter", "采样通道" }, { "Colour", "颜色" }, { "Red", "红色" }, { "Green", "绿色" }, { "Blue", "蓝色" },
            { "Alpha (transparency)", "Alpha（透明度）" }, { "Hue", "色相" }, { "Saturation", "饱和度" },
            { "Value (brightness)", "明度（亮度）" }, { "Interpolate", "插值" }, { "Settings…", "设置…" }
        };
    }
}
