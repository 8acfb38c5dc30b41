/*
 * Swaps the text of a native Panel's private display stack for a single paint. TryApply checks the
 * exact panel and attribute types and the reflected private members, then chooses between two
 * paths. One translates the placeholder message of an empty panel. The other translates value
 * lines using the map from CollectDataDescriptions. It rebuilds the stack with CreateStack, edits
 * matching items, rebuilds the layout cache and returns a PaintState; disposing that state puts
 * the earlier stack back. When nothing changes or anything fails, it returns null with the
 * original stack in place. TranslateDescription and TranslateDate turn the English text of native
 * values into Chinese.
 */
using Grasshopper.Kernel.Special;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elrivia.GhTutor
{
    /// <summary>Temporarily replaces native Panel labels for a single paint pass.</summary>
    internal static partial class PanelDisplayTranslator
    {
        private const BindingFlags InstancePrivate = BindingFlags.Instance | BindingFlags.NonPublic;
        private const string EmptyDataMessage = "No data was collected…";
        private const string DefaultNoteMessage = "Double click to edit panel content…";
        /// <summary>
        /// Reflected handles to private GH_PanelAttributes members. Any of them may be null if the
        /// names are absent, which TryApply checks before use.
        /// </summary>
        private static readonly FieldInfo StackField = typeof(GH_PanelAttributes).GetField("m_stack", InstancePrivate);
        private static readonly MethodInfo CreateStackMethod = typeof(GH_PanelAttributes).GetMethod("CreateStack", InstancePrivate, null, System.Type.EmptyTypes, null);
        private static readonly System.Type ValueItemType = typeof(GH_PanelAttributes).GetNestedType("PanelEntryItem", BindingFlags.NonPublic);
        private static readonly System.Type FillItemType = typeof(GH_PanelAttributes).GetNestedType("PanelFillItem", BindingFlags.NonPublic);
        /// <summary>
        /// Short type names that count as native values. They are matched only together with
        /// Grasshopper's assembly and the Types namespace.
        /// </summary>
        private static readonly HashSet<string> NativeDataTypes = new HashSet<string>(System.StringComparer.Ordinal)
        {
            "GH_Curve", "GH_Brep", "GH_Surface", "GH_Mesh", "GH_SubD", "GH_Arc", "GH_Circle", "GH_Rectangle", "GH_Box",
            "GH_Line", "GH_Point", "GH_Vector", "GH_Plane", "GH_Boolean", "GH_Time", "GH_Transform", "GH_Number",
            "GH_Integer", "GH_ComplexNumber", "GH_Interval", "GH_Interval2D", "GH_Colour"
        };
        /// <summary>
        /// Keys of fallbacks already logged. Access is locked so each key is logged once.
        /// </summary>
        private static readonly HashSet<string> ReportedFallbacks = new HashSet<string>(System.StringComparer.Ordinal);

        internal static System.IDisposable TryApply(Grasshopper.Kernel.IGH_DocumentObject documentObject, LocalizationMode mode)
        {
            if (mode == LocalizationMode.Off || documentObject == null || documentObject.GetType() != typeof(GH_Panel) || documentObject.Attributes == null || documentObject.Attributes.GetType() != typeof(GH_PanelAttributes)) return null;
            // If a reflected member is missing or the stack field has a different type, the
            // mismatch is logged once and the native display is kept.
            if (StackField == null || CreateStackMethod == null || ValueItemType == null || StackField.FieldType != typeof(Grasshopper.GUI.StringDisplay.GH_StringList<Grasshopper.GUI.StringDisplay.GH_FormattedListItem>))
            {
                ReportFallback(typeof(GH_PanelAttributes), "当前版本的原生绘制缓存接口不匹配，保留原显示");
                return null;
            }
            GH_Panel panel = (GH_Panel)documentObject;
            // emptyData is a wired or single-line panel with no data. emptyNote is an unwired
            // multiline panel that still shows the default edit prompt.
            bool emptyData = (panel.SourceCount != 0 || !panel.Properties.Multiline) && panel.VolatileData != null && panel.VolatileData.IsEmpty;
            bool emptyNote = panel.SourceCount == 0 && panel.Properties.Multiline && panel.UserText == DefaultNoteMessage;
            bool fillingPlaceholder = emptyData || emptyNote;
            Dictionary<string, string> values = fillingPlaceholder ? null : CollectDataDescriptions(panel, mode);
            // The placeholder path needs the fill item type. The value path needs at least one
            // translated line.
            if (fillingPlaceholder ? FillItemType == null : values == null || values.Count == 0) return null;

            GH_PanelAttributes attributes = (GH_PanelAttributes)documentObject.Attributes;
            // The current stack is kept so it can be restored after painting or on failure.
            object original = StackField.GetValue(attributes);
            object painted = null;
            bool completed = false;
            try
            {
                // CreateStack stores a freshly built stack in the field. That new object is what
                // gets edited and painted.
                CreateStackMethod.Invoke(attributes, null);
                painted = StackField.GetValue(attributes);
                Grasshopper.GUI.StringDisplay.GH_StringList<Grasshopper.GUI.StringDisplay.GH_FormattedListItem> stack = painted as Grasshopper.GUI.StringDisplay.GH_StringList<Grasshopper.GUI.StringDisplay.GH_FormattedListItem>;
                if (stack == null) return null;
                bool changed = false;
                foreach (Grasshopper.GUI.StringDisplay.GH_FormattedListItem item in stack)
                {
                    if (fillingPlaceholder)
                    {
                        string originalMessage = emptyNote ? DefaultNoteMessage : EmptyDataMessage;
                        // Only a stack made of a single fill item whose text is exactly the
                        // English placeholder is changed.
                        if (stack.Count != 1 || item == null || item.GetType() != FillItemType || !string.Equals(((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text, originalMessage, System.StringComparison.Ordinal)) continue;
                        string chinese = emptyNote ? "双击编辑面板内容…" : "未收集到数据…";
                        string translatedMessage = mode == LocalizationMode.Bilingual ? chinese + " · " + originalMessage : chinese;
                        if (!string.Equals(translatedMessage, ((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text, System.StringComparison.Ordinal)) { ((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text = translatedMessage; changed = true; }
                        continue;
                    }
                    if (item == null || item.GetType() != ValueItemType) continue;
                    string translated;
                    // Items are matched by their full text against the map, which is why
                    // CollectDataDescriptions drops text that several values share.
                    if (values.TryGetValue(((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text, out translated) && !string.Equals(translated, ((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text, System.StringComparison.Ordinal))
                    {
                        ((Grasshopper.GUI.StringDisplay.GH_SimpleListItem)item).Text = translated;
                        changed = true;
                    }
                }
                // With no change, returning here lets the finally block restore the original
                // stack.
                if (!changed) return null;
                // The layout cache is rebuilt for the new text before painting.
                stack.BuildCache(attributes.ContentBounds);
                completed = true;
                return new PaintState(attributes, original, painted);
            }
            catch (System.Exception exception)
            {
                LocalizationRuntime.SafeLog("Panel 数据描述显示汉化失败，已保留原显示", exception);
                return null;
            }
            finally
            {
                // On failure or no change, the original stack goes back unless the field now holds
                // some other object than the stack built here.
                if (!completed && (painted == null || StackField.GetValue(attributes) == painted)) StackField.SetValue(attributes, original);
            }
        }

        internal static bool IsNativeDescriptionValue(Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo == null) return false;
            System.Type type = goo.GetType();
            // All three checks must hold: Grasshopper's assembly, the Types namespace and a listed
            // name.
            return type.Assembly == typeof(Grasshopper.Kernel.Types.GH_Curve).Assembly && type.Namespace == "Grasshopper.Kernel.Types" && NativeDataTypes.Contains(type.Name);
        }

        /// <summary>
        /// Puts the original stack back once painting is done.
        /// </summary>
        private sealed class PaintState : System.IDisposable
        {
            private readonly GH_PanelAttributes _attributes;
            private readonly object _original;
            private readonly object _painted;
            private bool _disposed;

            public PaintState(GH_PanelAttributes attributes, object original, object painted)
            {
                _attributes = attributes; _original = original; _painted = painted;
            }

            public void Dispose()
            {
                // Dispose acts only once, so repeated calls are harmless.
                if (_disposed) return;
                _disposed = true;
                // If native code replaced the cache, leave that newer cache in place.
                if (StackField.GetValue(_attributes) == _painted) StackField.SetValue(_attributes, _original);
            }
        }

        private static void ReportFallback(System.Type type, string reason)
        {
            // The key combines the type and the reason. The set membership test inside the lock
            // decides whether this key is new.
            string key = type.FullName + ": " + reason;
            lock (ReportedFallbacks) { if (!ReportedFallbacks.Add(key)) return; }
            LocalizationRuntime.SafeLog("Panel 显示汉化覆盖记录：" + key, null);
        }

        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "Referenced", "引用" }, { "Null", "空" }, { "Invalid", "无效" }, { "Circular", "圆形" }, { "Arc-like", "圆弧" },
            { "Elliptical", "椭圆" }, { "Line-like", "直线型" }, { "Linear", "线性" }, { "Polyline", "折线" }, { "Closed", "闭合" },
            { "Open", "开放" }, { "Periodic", "周期" }, { "Planar", "平面" }, { "Trimmed", "修剪" }, { "Untrimmed", "未修剪" },
            { "Singular", "退化" }, { "Flat", "扁平" }, { "Curve", "曲线" }, { "Edge", "边缘曲线" }, { "Brep", "边界表示体" },
            { "Surface", "曲面" }, { "PolySurface", "多重曲面" }, { "Mesh", "网格" }, { "SubD", "细分曲面" }, { "Sub-D", "细分曲面" },
            { "Box", "长方体" }, { "Point", "点" }, { "Line", "直线" }, { "Vector", "向量" }, { "Plane", "平面" }, { "Arc", "圆弧" },
            { "Circle", "圆" }
        };
        /// <summary>
        /// Zero or more listed adjectives followed by one noun. Every word it can match is a key of
        /// Words, so the lookup in TranslateDescription cannot miss.
        /// </summary>
        private static readonly Regex SimpleDescription = new Regex("^(?:(?:Referenced|Null|Invalid|Circular|Arc-like|Elliptical|Line-like|Linear|Polyline|Closed|Open|Periodic|Planar|Trimmed|Untrimmed|Singular|Flat) )*(?:Curve|Edge|Brep|Surface|PolySurface|Mesh|SubD|Sub-D|Box|Point|Line|Vector|Plane|Arc|Circle)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The native text has two spaces between the vertex and face counts.
        /// </summary>
        private static readonly Regex MeshDescription = new Regex(@"^(Referenced )?Mesh \(V:([0-9]+)  F:([0-9]+)\)$", RegexOptions.CultureInvariant);
        private static readonly Regex SubDDescription = new Regex(@"^(Closed|Open) (?:single face Sub-D|SubD with ([0-9]+) faces)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The shape name may be followed by its bracketed measures with or without a space. The
        /// measures are copied and only their labels are translated.
        /// </summary>
        private static readonly Regex MeasuredDescription = new Regex(@"^(Line|Arc|Circle|Rectangle)(\(.*\)| \(.*\))$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 2 holds the bracketed parameters and group 3 the optional axis suffix such as "
        /// about +Z".
        /// </summary>
        private static readonly Regex TransformationDescription = new Regex(@"^(Move|Rotate|Scale|ScaleNU|Scale2D (?:XY|XZ|YZ)|Scale1D [XYZ]|Compound Transformation)( ?\([^\r\n]*\))( about [+-][XYZ])?$", RegexOptions.CultureInvariant);

        internal static string TranslateDate(System.DateTime date, string original, LocalizationMode mode)
        {
            if (mode == LocalizationMode.Off || string.IsNullOrEmpty(original)) return original;
            // A time-only value ("04:30:00") has nothing to translate.
            if (Regex.IsMatch(original, "^[0-9]{2}:[0-9]{2}:[0-9]{2}$")) return original;
            // A day offset keeps its time part, e.g. "3 days + 04:00:00" → "3 天 + 04:00:00".
            Match relative = Regex.Match(original, @"^([0-9]+) days? \+ (.+)$");
            string chinese = relative.Success
                ? relative.Groups[1].Value + " 天 + " + relative.Groups[2].Value
                : date.ToString(original.Contains(":") ? "yyyy年M月d日 dddd (HH:mm:ss)" : "yyyy年M月d日 dddd", System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));
            return mode == LocalizationMode.Bilingual ? chinese + " · " + original : chinese;
        }

        internal static string TranslateDescription(string text, LocalizationMode mode)
        {
            if (string.IsNullOrEmpty(text) || mode == LocalizationMode.Off) return text;
            string translated = null;
            if (SimpleDescription.IsMatch(text))
            {
                translated = string.Empty;
                // The words are joined with no space: "Closed Planar Curve" → "闭合平面曲线".
                foreach (string word in text.Split(' ')) translated += Words[word];
            }
            else if (text == "Point on Curve") translated = "曲线上的点";
            else if (text == "Point on Edge") translated = "边缘曲线上的点";
            else if (text == "Point on Surface") translated = "曲面上的点";
            else if (text == "Invalid Reference") translated = "无效引用";
            else if (text == "True") translated = "真";
            else if (text == "False") translated = "假";
            else if (text == "Null Boolean") translated = "空布尔值";
            else if (text == "Null Date") translated = "空日期";
            else if (text == "Empty Transformation") translated = "空变换";
            else if (text == "Identity") translated = "恒等变换";
            else if (text == "Orientation") translated = "定向变换";
            else if (text == "Generic") translated = "通用变换";
            else if (text == "Projection") translated = "投影";
            else if (text == "Projection XY" || text == "Projection XZ" || text == "Projection YZ") translated = "投影到 " + text.Substring(11) + " 平面";
            else if (text == "World XY" || text == "World YZ" || text == "World ZX" || text == "World XZ") translated = "世界 " + text.Substring(6) + " 平面";
            else
            {
                Match match = MeshDescription.Match(text);
                if (match.Success) translated = (match.Groups[1].Success ? "引用" : string.Empty) + "网格（顶点:" + match.Groups[2].Value + "  面:" + match.Groups[3].Value + "）";
                else if ((match = SubDDescription.Match(text)).Success) translated = Words[match.Groups[1].Value] + "细分曲面（" + (match.Groups[2].Success ? match.Groups[2].Value + " 个面" : "单面") + "）";
                else if ((match = MeasuredDescription.Match(text)).Success)
                {
                    string shape = match.Groups[1].Value;
                    // E.g. "Circle (R:2)" → "圆 (半径:2)". Group 2 keeps its leading space and
                    // brackets.
                    translated = (shape == "Rectangle" ? "矩形" : Words[shape]) + match.Groups[2].Value.Replace("L:", "长度:").Replace("R:", "半径:").Replace("A:", "角度:").Replace("w=", "宽=").Replace("h=", "高=");
                }
                else if ((match = TransformationDescription.Match(text)).Success)
                {
                    // "ScaleNU", "Scale2D" and "Scale1D" are replaced before plain "Scale";
                    // otherwise they would become "缩放NU" and so on.
                    string transform = match.Groups[1].Value.Replace("Compound Transformation", "复合变换").Replace("ScaleNU", "非均匀缩放").Replace("Scale2D", "二维缩放").Replace("Scale1D", "一维缩放").Replace("Scale", "缩放").Replace("Move", "移动").Replace("Rotate", "旋转");
                    // The axis suffix keeps its sign and letter, e.g. " about +Z" → " 绕 +Z".
                    translated = transform + match.Groups[2].Value + match.Groups[3].Value.Replace(" about ", " 绕 ");
                }
            }
            // Unrecognised text returns unchanged. Bilingual output puts the Chinese before the
            // English, joined by " · ".
            return translated == null ? text : (mode == LocalizationMode.Bilingual ? translated + " · " + text : translated);
        }
    }
}
