/*
 * Translates the English tooltips of plain Grasshopper groups, and the instance descriptions of
 * some native objects, into Chinese, or into Chinese followed by the English in Bilingual mode.
 * Each path first checks that the text is exactly what the native code would produce, and returns
 * it unchanged otherwise. TranslateInstanceDescription finds which native class declares the
 * InstanceDescription getter and picks a line translator for that kind of object. It then applies
 * that translator to each line while keeping the original line breaks. ComponentLines is built
 * once when the type initializes and is only read after that.
 */
using Grasshopper.Kernel.Special;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Elrivia.GhTutor
{
    /// <summary>Translates native group tooltips and instance descriptions.</summary>
    internal static class ObjectTooltipTranslator
    {
        /// <summary>
        /// Exact, ordinal lookup of whole component status lines, covering the fixed messages and
        /// the worded counts one to ten.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentLines = BuildComponentLines();

        internal static void TranslateGroupTooltip(GH_Group group, Grasshopper.GUI.GH_TooltipDisplayEventArgs args, LocalizationMode mode)
        {
            // The exact type check skips subclasses, whose tooltips may not follow the native
            // format.
            if (group == null || group.GetType() != typeof(GH_Group) || args == null || mode == LocalizationMode.Off) return;
            string nickname = group.NickName;
            string originalTitle = string.IsNullOrEmpty(nickname) ? "Group" : "Group (" + nickname + ")";
            int objectCount = group.Objects().Count;
            string originalText = string.Format("Group containing {0} objects.", objectCount);
            // Rebuilds the native English title and text and leaves the tooltip alone unless both
            // match exactly, so custom or already altered tooltips are not overwritten.
            if (args.Title != originalTitle || args.Text != originalText) return;
            string chinese = string.IsNullOrEmpty(nickname) ? "群组" : "群组（" + nickname + "）";
            string translatedText = string.Format("群组包含 {0} 个对象。", objectCount);
            args.Title = mode == LocalizationMode.Bilingual ? chinese + " · " + originalTitle : chinese;
            // In Bilingual mode the English follows on its own paragraph, e.g. "群组包含 3
            // 个对象。\r\n\r\n英文：Group containing 3 objects.".
            args.Text = mode == LocalizationMode.Bilingual ? translatedText + "\r\n\r\n英文：" + originalText : translatedText;
        }

        internal static string TranslateInstanceDescription(Grasshopper.Kernel.IGH_DocumentObject owner, string original, LocalizationMode mode)
        {
            if (owner == null || string.IsNullOrEmpty(original) || mode == LocalizationMode.Off) return original;
            PropertyInfo property = owner.GetType().GetProperty("InstanceDescription");
            MethodInfo getter = property == null ? null : property.GetGetMethod();
            System.Type declared = getter == null ? null : getter.DeclaringType;
            // Only getters declared in Grasshopper's own assembly qualify, so an object that
            // overrides InstanceDescription keeps its own text.
            if (declared == null || declared.Assembly != typeof(Grasshopper.Kernel.GH_Component).Assembly) return original;
            // For a generic declaring type the definition name is used, so
            // "GH_TaskCapableComponent`1" matches whatever the type argument is.
            string declaredName = declared.IsGenericType ? declared.GetGenericTypeDefinition().FullName : declared.FullName;
            bool component = declaredName == "Grasshopper.Kernel.GH_Component" || declaredName == "Grasshopper.Kernel.GH_TaskCapableComponent`1";
            bool slider = declaredName == "Grasshopper.Kernel.Special.GH_NumberSlider";
            bool image = declaredName == "Grasshopper.Kernel.Special.GH_ImageSampler";
            bool timer = declaredName == "Grasshopper.Kernel.Special.GH_Timer";
            if (!component && !slider && !image && !timer) return original;
            if (image) return TranslateImageDescription(owner, original, mode);
            // The capturing group keeps the separators in the array: "A\r\nB" splits into ["A",
            // "\r\n", "B"], so even indices are lines and odd indices are line breaks.
            string[] parts = Regex.Split(original, @"(\r\n|\n|\r)");
            for (int index = 0; index < parts.Length; index += 2)
            {
                string line = parts[index];
                string translated = component ? TranslateComponentLine(line) : (slider ? TranslateSliderLine(line) : TranslateTimerLine(line));
                // A null or identical result means the line is not recognised, and it stays as it
                // is.
                if (translated != null && translated != line) parts[index] = mode == LocalizationMode.Bilingual ? translated + " · " + line : translated;
            }
            // Joining the parts restores the original line breaks between the lines.
            return string.Concat(parts);
        }

        private static Dictionary<string, string> BuildComponentLines()
        {
            Dictionary<string, string> values = new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                { "This component is currently inactive.", "此电池当前未启用。" },
                { "This component did not run because it lacked required data.", "此电池缺少必要数据，尚未运行。" },
                { "This component is using parallel computing.", "此电池正在使用并行计算。" },
                { "Parallel computing has been disabled.", "并行计算已停用。" },
                { "Cluster outputs should have at least one source.", "集群输出端至少需要连接一个数据来源。" },
                { "Cluster inputs should have at least one recipient.", "集群输入端至少需要连接一个接收对象。" }
            };
            // Worded counts cover one to ten only. Higher counts appear as digits and are handled
            // by the patterns in TranslateComponentLine.
            string[] times = { "once", "twice", "thrice", "four times", "five times", "six times", "seven times", "eight times", "nine times", "ten times" };
            string[] names = { "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten" };
            for (int index = 0; index < times.Length; index++)
            {
                values.Add("This component ran " + times[index] + ".", "此电池已运行 " + (index + 1) + " 次。");
                // Index 0 takes the singular form ("One runtime warning."). Index 2 gives "Three
                // runtime warnings." → "3 条运行警告。".
                values.Add(names[index] + (index == 0 ? " runtime warning." : " runtime warnings."), (index + 1) + " 条运行警告。");
                values.Add(names[index] + (index == 0 ? " runtime error." : " runtime errors."), (index + 1) + " 条运行错误。");
            }
            return values;
        }

        private static string TranslateComponentLine(string text)
        {
            string translated;
            if (ComponentLines.TryGetValue(text, out translated)) return translated;
            // Digit form, e.g. "This component ran 11 times." → "此电池已运行 11 次。".
            Match run = Regex.Match(text, @"^This component ran ([0-9]+) times\.$");
            if (run.Success) return "此电池已运行 " + run.Groups[1].Value + " 次。";
            Match report = Regex.Match(text, @"^([0-9]+) runtime (warnings|errors)\.$");
            // Returns null when no pattern matches, which the caller reads as "keep the line".
            return report.Success ? report.Groups[1].Value + (report.Groups[2].Value == "warnings" ? " 条运行警告。" : " 条运行错误。") : null;
        }

        private static string TranslateSliderLine(string text)
        {
            switch (text)
            {
                case "Floating point accuracy": return "浮点数精度";
                case "Integer accuracy": return "整数精度";
                case "Even number accuracy": return "偶数精度";
                case "Odd number accuracy": return "奇数精度";
            }
            string[] prefixes = { "Lower limit: ", "Upper limit: ", "Value: ", "Factor: " };
            string[] chinese = { "下限：", "上限：", "当前值：", "比例：" };
            for (int index = 0; index < prefixes.Length; index++)
            {
                // Only the label is replaced and the rest is copied, e.g. "Value: 0.25" →
                // "当前值：0.25".
                if (text.StartsWith(prefixes[index], System.StringComparison.Ordinal)) return chinese[index] + text.Substring(prefixes[index].Length);
            }
            return null;
        }

        private static string TranslateImageDescription(Grasshopper.Kernel.IGH_DocumentObject owner, string text, LocalizationMode mode)
        {
            // The newline and file path after the label are kept. In Bilingual mode both labels
            // share the first line.
            if (text.StartsWith("Missing image file:" + System.Environment.NewLine, System.StringComparison.Ordinal)) return (mode == LocalizationMode.Bilingual ? "图像文件不存在： · Missing image file:" : "图像文件不存在：") + text.Substring("Missing image file:".Length);
            string translated = text == "No image" ? "未设置图像" : null;
            GH_ImageSampler sampler = owner as GH_ImageSampler;
            // The dimension text is translated only when the image is saved in the file and does
            // not auto-update.
            if (sampler != null && sampler.ImageSaveInFile && !sampler.ImageAutoUpdate)
            {
                Match local = Regex.Match(text, @"^Local image \(([0-9]+) × ([0-9]+)\)$");
                if (local.Success) translated = "本地图像（" + local.Groups[1].Value + " × " + local.Groups[2].Value + "）";
            }
            return translated == null ? text : (mode == LocalizationMode.Bilingual ? translated + " · " + text : translated);
        }

        private static string TranslateTimerLine(string text)
        {
            // The whole line must match first. Then "Scheduled trigger (paused)" becomes "定时触发
            // （已暂停）", with the space before the bracket kept.
            if (!Regex.IsMatch(text, @"^(Scheduled trigger|Manual trigger)( ?\((running|paused)\))?$")) return null;
            return text.Replace("Scheduled trigger", "定时触发").Replace("Manual trigger", "手动触发").Replace("(running)", "（运行中）").Replace("(paused)", "（已暂停）");
        }
    }
}
