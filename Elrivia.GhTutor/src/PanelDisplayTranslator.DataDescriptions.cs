using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using System.Collections.Generic;

namespace Elrivia.GhTutor
{
    internal static partial class PanelDisplayTranslator
    {
        /// <summary>
        /// Maps each line the panel shows for a value of a native type to its translation. Lines
        /// that stay the same are left out, and so is a line that another value also shows (a
        /// string "True" beside a boolean True), because the panel items are matched by text.
        /// </summary>
        internal static Dictionary<string, string> CollectDataDescriptions(GH_Panel panel, LocalizationMode mode)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(System.StringComparer.Ordinal);
            if (panel == null || panel.VolatileData == null) return values;
            HashSet<string> others = new HashSet<string>(System.StringComparer.Ordinal);
            for (int path = 0; path < panel.VolatileData.PathCount; path++)
                foreach (IGH_Goo goo in panel.VolatileData.get_Branch(path))
                {
                    string text = goo == null ? null : goo.ToString();
                    if (string.IsNullOrEmpty(text)) continue;
                    if (!IsNativeDescriptionValue(goo)) { others.Add(text); continue; }
                    string translated = TranslateValue(goo, text, mode);
                    if (translated != text && !values.ContainsKey(text)) values.Add(text, translated);
                }
            foreach (string text in others) values.Remove(text);
            return values;
        }

        /// <summary>
        /// Translates the text a value shows: a date by its value, anything else by its
        /// description. Values of other than the native types keep their text.
        /// </summary>
        internal static string TranslateValue(IGH_Goo goo, string text, LocalizationMode mode)
        {
            if (!IsNativeDescriptionValue(goo)) return text;
            string translated = TranslateDescription(text, mode);
            // "Null Date" is a description; any other time is a date.
            return translated == text && goo is GH_Time ? TranslateDate(((GH_Time)goo).Value, text, mode) : translated;
        }
    }
}
