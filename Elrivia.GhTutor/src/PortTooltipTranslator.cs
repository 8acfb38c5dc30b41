/*
 * Translates the title and the data summary Grasshopper shows for a parameter, but only when the
 * text equals what the native Grasshopper code would produce. Each method rebuilds the expected
 * English from the parameter's name, access, counts and stored values, and compares it ordinally
 * with the actual text. The Chinese form is returned only on an exact match; any mismatch returns
 * false or the original text untouched. Wording of individual values is handed to
 * PanelDisplayTranslator, and Compose joins both languages in Bilingual mode.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Elrivia.GhTutor
{
    internal static partial class PortTooltipTranslator
    {
        /// <summary>
        /// Example: Name "Curve", NickName "C" and list access on an input give the native title
        /// "Curve (C) as list"; if actualTitle is exactly that, the result is chineseName plus
        /// "（列表）". Access suffixes apply only to input and output kinds, and when name and nickname
        /// are equal the title is just the name.
        /// </summary>
        internal static bool TryTranslateTitle(IGH_Param parameter, string chineseName, string actualTitle, out string chineseTitle)
        {
            chineseTitle = null;
            if (parameter == null || string.IsNullOrEmpty(chineseName)) return false;
            string native = string.Equals(parameter.Name, parameter.NickName, StringComparison.Ordinal) ? parameter.Name : parameter.Name + " (" + parameter.NickName + ")";
            string suffix = string.Empty;
            GH_ParamKind kind = parameter.Kind;
            if (kind == GH_ParamKind.input || kind == GH_ParamKind.output)
            {
                if (parameter.Access == GH_ParamAccess.list) { native += " as list"; suffix = "（列表）"; }
                if (parameter.Access == GH_ParamAccess.tree) { native += " as tree"; suffix = "（数据树）"; }
            }
            if (!string.Equals(actualTitle, native, StringComparison.Ordinal)) return false;
            chineseTitle = chineseName + suffix;
            return true;
        }

        internal static string TranslateDataDescription(IGH_Param parameter, string chineseName, string original, LocalizationMode mode)
        {
            // A null parameter, empty text or Off returns the original unchanged.
            if (parameter == null || string.IsNullOrEmpty(original) || mode == LocalizationMode.Off) return original;
            var runtimeType = parameter.GetType();
            var instanceDescription = runtimeType.GetProperty("InstanceDescription");
            // The wording is rebuilt only when InstanceDescription and Format are the generic
            // GH_Param versions from the Grasshopper assembly, and VolatileDataDescription is that
            // version or Param_Integer's. A type that overrides any of them may word its text
            // differently, so the original is returned.
            if (instanceDescription == null || !IsNativeParamMethod(instanceDescription.GetGetMethod())
                || !IsNativeDataDescription(runtimeType.GetMethod("VolatileDataDescription", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                || !IsNativeParamMethod(runtimeType.GetMethod("Format", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))) return original;

            int count = parameter.VolatileDataCount;
            int sources = parameter.SourceCount;
            string english, chinese;
            // Example headers: no sources and 3 values give "3 locally defined values…" and "本地定义了
            // 3 个值…"; 2 sources and 1 value give "1 value inherited from 2 sources…". The empty
            // local case names the parameter in both languages.
            if (sources == 0)
            {
                english = count == 1 ? "One locally defined value…" : count == 0 ? "Empty " + parameter.Name + " parameter" : count + " locally defined values…";
                chinese = count == 0 ? "空" + chineseName + "参数" : "本地定义了 " + count + " 个值…";
            }
            else
            {
                string englishCount = count == 1 ? "1 value" : count == 0 ? "No values" : count + " values";
                english = englishCount + " inherited from " + sources + (sources == 1 ? " source…" : " sources…");
                chinese = "从 " + sources + " 个来源接收了 " + count + " 个值…";
            }
            // The original must be exactly the header, or the header followed by a newline and
            // rows; anything else is returned as is.
            if (original != english && !original.StartsWith(english + Environment.NewLine, StringComparison.Ordinal)) return original;
            string header = Compose(english, chinese, mode);
            if (original == english) return header;
            // The rows are the text after the header and its newline. If they cannot be rebuilt
            // exactly, the whole original is kept rather than a partly translated text.
            string rows = original.Substring(english.Length + Environment.NewLine.Length);
            string translatedRows = TranslateDataRows(parameter.VolatileData, rows, mode);
            return translatedRows == null ? original : header + Environment.NewLine + translatedRows;
        }

        private static bool IsNativeParamMethod(System.Reflection.MethodInfo method)
        {
            var declaring = method == null ? null : method.DeclaringType;
            return declaring != null && declaring.Assembly == typeof(GH_Curve).Assembly && declaring.IsGenericType && declaring.GetGenericTypeDefinition().FullName == "Grasshopper.Kernel.GH_Param`1";
        }

        private static bool IsNativeDataDescription(System.Reflection.MethodInfo method)
        {
            return IsNativeParamMethod(method) || (method != null && method.DeclaringType == typeof(Param_Integer));
        }

        private static string TranslateDataRows(IGH_Structure data, string original, LocalizationMode mode)
        {
            // With no data, only an empty rows text is accepted. Leftover text is a layout this
            // code does not rebuild, so it returns null.
            if (data == null || data.PathCount == 0 || data.IsEmpty) return original.Length == 0 ? original : null;
            var english = new List<string>();
            var chinese = new List<string>();
            // A single branch is counted by items, several branches by paths. More than 12 entries
            // show the first 10, an arrow line and the last entry: 15 items give rows 0 to 9, the
            // arrow, then row 14.
            int total = data.PathCount == 1 ? data.get_Branch(0).Count : data.PathCount;
            int first = total > 12 ? 10 : total;
            for (int i = 0; i < first; i++) if (!AppendRow(data, i, true, mode, english, chinese)) return null;
            if (total > 12)
            {
                string line = data.PathCount == 1 ? "   ↓" : "    ↓";
                english.Add(line); chinese.Add(line);
                if (!AppendRow(data, total - 1, false, mode, english, chinese)) return null;
            }
            // The rebuilt English must match the rows exactly before the Chinese rows are used.
            if (!string.Equals(string.Join(Environment.NewLine, english), original, StringComparison.Ordinal)) return null;
            return string.Join(Environment.NewLine, chinese);
        }

        /// <summary>
        /// Adds one native row of a single branch and its translation: item 3 "3. Closed Curve"
        /// becomes "3. 闭合曲线". Leading rows pad the number to the widest before the arrow, so
        /// " 0." lines up with "10."; the row after the arrow is not padded. Returns false for rows
        /// of several branches, which are not rebuilt, and for an item the data no longer holds.
        /// </summary>
        private static bool AppendRow(IGH_Structure data, int index, bool leading, LocalizationMode mode, List<string> english, List<string> chinese)
        {
            System.Collections.IList branch = data.PathCount == 1 ? data.get_Branch(0) : null;
            if (branch == null || index < 0 || index >= branch.Count) return false;
            int shown = branch.Count > 12 ? 10 : branch.Count;
            string number = leading ? index.ToString().PadLeft((shown - 1).ToString().Length) : index.ToString();
            IGH_Goo goo = branch[index] as IGH_Goo;
            string text = goo == null ? "<null>" : goo.ToString();
            english.Add(number + ". " + text);
            chinese.Add(number + ". " + (goo == null ? "<空>" : PanelDisplayTranslator.TranslateValue(goo, text, mode)));
            return true;
        }

        /// <summary>
        /// Bilingual gives "chinese · english" unless both are equal; otherwise the Chinese alone
        /// is returned.
        /// </summary>
        private static string Compose(string english, string chinese, LocalizationMode mode)
        {
            return mode == LocalizationMode.Bilingual && english != chinese ? chinese + " · " + english : chinese;
        }
    }
}
