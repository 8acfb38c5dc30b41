/*
 * Replaces the English hover tooltip of a component's runtime message balloon with a Chinese or
 * bilingual summary, and draws a replacement diagram that lists every message, translated where
 * possible. TryTranslate reads Grasshopper's message widget by reflection to find which balloon
 * lies under the cursor and which object it belongs to. It then acts only when the tooltip text is
 * exactly the English summary Grasshopper would build from that object's current message counts.
 * TranslateRuntimeMessage is the per-message translator, also called by the context menu code: it
 * tries a fixed chain of known sentence shapes and finally the RuntimeMessageTexts table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    internal static partial class RuntimeMessageTooltipTranslator
    {
        private sealed class MessageBlock
        {
            internal MessageBlock(string text, Color colour) { Text = text; Colour = colour; }
            internal string Text { get; }
            internal Color Colour { get; }
        }

        /// <summary>
        /// Compared with the translation's component GUID, so the image sampler messages are
        /// rewritten only for that one component.
        /// </summary>
        private static readonly Guid ImageSamplerComponentGuid = new Guid("d69a3494-785b-4beb-969b-d2373f65abfd");
        /// <summary>
        /// DeclaredOnly limits the lookups to fields declared on the type itself, excluding
        /// inherited ones.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Type MessageWidgetType = typeof(GH_MessageWidget);
        private static readonly Assembly GrasshopperAssembly = typeof(GH_Canvas).Assembly;
        /// <summary>
        /// Private members of GH_MessageWidget read by reflection. Any of these lookups may be
        /// null, and TryTranslate then does nothing.
        /// </summary>
        private static readonly Type BalloonType = MessageWidgetType.GetNestedType("Balloon",
            BindingFlags.NonPublic);
        private static readonly FieldInfo BoxesField = MessageWidgetType.GetField("m_boxes",
            DeclaredInstance);
        private static readonly FieldInfo BalloonIdField = BalloonType == null ? null : BalloonType.GetField("id",
            DeclaredInstance);
        private static readonly FieldInfo BalloonBoxField = BalloonType == null ? null : BalloonType.GetField(
            "box", DeclaredInstance);
        private static readonly FieldInfo BalloonLevelField = BalloonType == null ? null : BalloonType.GetField(
            "level", DeclaredInstance);
        /// <summary>
        /// The fixed second line that the English balloon tooltip must end with before it is
        /// replaced.
        /// </summary>
        private const string EnglishClickInstruction = "Click on the balloon to see all messages";

        /// <summary>
        /// Returns true when it has replaced the tooltip's title and text; every guard failure
        /// returns false before args is changed.
        /// </summary>
        public static bool TryTranslate(GH_Canvas canvas, GH_TooltipDisplayEventArgs args)
        {
            // The widget type must come from the loaded Grasshopper assembly, and every reflected
            // field must exist with the expected level type; otherwise the English tooltip stays.
            if (canvas == null || args == null || args.Control != canvas || canvas.Document == null ||
                LocalizationRuntime.Mode == LocalizationMode.Off || LocalizationRuntime.Catalog == null ||
                MessageWidgetType.Assembly != GrasshopperAssembly || BalloonType == null ||
                BoxesField == null || BalloonIdField == null || BalloonBoxField == null ||
                BalloonLevelField == null || BalloonLevelField.FieldType != typeof(GH_RuntimeMessageLevel)) return false;
            try
            {
                GH_MessageWidget widget = FindExactMessageWidget(canvas);
                GH_RuntimeMessageLevel level;
                IGH_DocumentObject target = FindBalloonTarget(widget, canvas.Document, args.Point, out level);
                IGH_ActiveObject active = target as IGH_ActiveObject;
                ComponentTranslation translation = LocalizationRuntime.Catalog.Resolve(target);
                // The balloon's level must be error, warning or remark and equal the object's
                // overall level, and the title must read exactly "NickName (Name)".
                if (widget == null || target == null || active == null || target.Attributes == null ||
                    !target.Attributes.AllowMessageBalloon || !IsBalloonMessageLevel(level) ||
                    active.RuntimeMessageLevel != level ||
                    !IsExactMessageTitle(args.Title, target.NickName, target.Name) || string.IsNullOrWhiteSpace(args.Text)) return false;
                IList<string> allErrors = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                IList<string> allWarnings = active.RuntimeMessages(GH_RuntimeMessageLevel.Warning);
                IList<string> allRemarks = active.RuntimeMessages(GH_RuntimeMessageLevel.Remark);
                int errors = allErrors == null ? 0 : allErrors.Count;
                int warnings = allWarnings == null ? 0 : allWarnings.Count;
                int remarks = allRemarks == null ? 0 : allRemarks.Count;
                // Example: 2 errors and 1 warning give level Error and the summary "This object
                // contains two errors and one warning.", followed by a new line and the click
                // instruction.
                GH_RuntimeMessageLevel actualLevel = MessageLevelForCounts(errors, warnings, remarks);
                string englishSummary = BuildEnglishSummary(errors, warnings, remarks);
                string exactText = englishSummary + Environment.NewLine + EnglishClickInstruction;
                // Apply only when the tooltip still shows the original English summary.
                if (actualLevel != level || !string.Equals(args.Text, exactText, StringComparison.Ordinal)) return false;
                string originalTitle = args.Title;
                // The component's Chinese name replaces the title when the catalog has one;
                // otherwise the English title is reused.
                string title = translation == null || string.IsNullOrWhiteSpace(translation.ChineseName) ? originalTitle : translation.ChineseName;
                string originalText = args.Text;
                string chineseText = BuildChineseSummary(errors, warnings, remarks);
                args.Title = LocalizationRuntime.Mode == LocalizationMode.Bilingual ?
                    title + " · " + originalTitle : title;
                // Bilingual mode keeps the English text below a blank line, behind a label.
                args.Text = LocalizationRuntime.Mode == LocalizationMode.Bilingual ?
                    chineseText + "\r\n\r\n英文：" + originalText : chineseText;
                Bitmap localized = CreateLocalizedDiagram(allErrors, allWarnings, allRemarks, translation, LocalizationRuntime.Mode);
                // When no message produced a block, the original diagram is kept.
                if (localized != null) args.Diagram = localized;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false.
                LocalizationRuntime.SafeLog("GH 运行异常气泡汉化失败，已保留官方英文", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first visible widget whose type is exactly GH_MessageWidget from
        /// Grasshopper's assembly; subclasses are not accepted.
        /// </summary>
        private static GH_MessageWidget FindExactMessageWidget(GH_Canvas canvas)
        {
            if (canvas == null || canvas.Widgets == null) return null;
            foreach (IGH_Widget widget in canvas.Widgets)
                if (widget != null && widget.GetType() == MessageWidgetType &&
                    widget.GetType().Assembly == GrasshopperAssembly && widget.Visible)
                    return (GH_MessageWidget)widget;
            return null;
        }

        /// <summary>
        /// Returns the document object whose balloon box holds the point, with that balloon's
        /// level, or null with Blank. The boxes are in control pixels, like the tooltip point; the
        /// last balloon drawn is on top, so the list is searched from its end.
        /// </summary>
        internal static IGH_DocumentObject FindBalloonTarget(GH_MessageWidget widget, GH_Document document, Point point, out GH_RuntimeMessageLevel level)
        {
            level = GH_RuntimeMessageLevel.Blank;
            IList boxes = widget == null || document == null ? null : BoxesField.GetValue(widget) as IList;
            if (boxes == null) return null;
            for (int index = boxes.Count - 1; index >= 0; index--)
            {
                object balloon = boxes[index];
                if (balloon == null || balloon.GetType() != BalloonType) continue;
                object box = BalloonBoxField.GetValue(balloon);
                // The box may be stored as a Rectangle or a RectangleF; any other value gives an
                // empty rectangle, which contains no point.
                RectangleF bounds = box is Rectangle ? (Rectangle)box : box is RectangleF ? (RectangleF)box : RectangleF.Empty;
                if (!bounds.Contains(point)) continue;
                level = (GH_RuntimeMessageLevel)BalloonLevelField.GetValue(balloon);
                object id = BalloonIdField.GetValue(balloon);
                // The first balloon containing the point decides the result; an id that is not a
                // Guid gives null without trying the balloons beneath it.
                return id is Guid ? document.FindObject((Guid)id, true) : null;
            }
            return null;
        }

        private static bool IsBalloonMessageLevel(GH_RuntimeMessageLevel level)
        {
            return level == GH_RuntimeMessageLevel.Error ||
                level == GH_RuntimeMessageLevel.Warning || level == GH_RuntimeMessageLevel.Remark;
        }

        /// <summary>
        /// Picks the most severe level present: 0 errors, 3 warnings and 5 remarks give Warning,
        /// and all zero gives Blank.
        /// </summary>
        private static GH_RuntimeMessageLevel MessageLevelForCounts(int errors, int warnings, int remarks)
        {
            if (errors > 0) return GH_RuntimeMessageLevel.Error;
            if (warnings > 0) return GH_RuntimeMessageLevel.Warning;
            return remarks > 0 ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Blank;
        }

        private static bool IsExactMessageTitle(string title, string nickname, string name)
        {
            if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(nickname) ||
                string.IsNullOrWhiteSpace(name)) return false;
            return string.Equals(title, nickname + " (" + name + ")", StringComparison.Ordinal);
        }

        /// <summary>
        /// Joins up to three pieces in Grasshopper's wording: "one error", "one error and two
        /// warnings", or "one error, two warnings and three remarks".
        /// </summary>
        private static string BuildEnglishSummary(int errors, int warnings, int remarks)
        {
            List<string> pieces = new List<string>();
            if (errors > 0) pieces.Add(BuildEnglishMessageDescription("error", errors));
            if (warnings > 0) pieces.Add(BuildEnglishMessageDescription("warning", warnings));
            if (remarks > 0) pieces.Add(BuildEnglishMessageDescription("remark", remarks));
            if (pieces.Count == 0) return "This object contains no runtime messages.";
            if (pieces.Count == 1) return "This object contains " + pieces[0] + ".";
            if (pieces.Count == 2) return "This object contains " + pieces[0] + " and " + pieces[1] + ".";
            return "This object contains " + pieces[0] + ", " + pieces[1] + " and " + pieces[2] + ".";
        }

        // Match Grasshopper's count-specific English wording.
        private static string BuildEnglishMessageDescription(string term, int count)
        {
            // Counts up to ten are spelled out and larger ones use digits, so 12 gives "12
            // errors"; BuildEnglishSummary calls this only with counts above zero.
            switch (count)
            {
                case 0: return "no " + term + "s";
                case 1: return "one " + term;
                case 2: return "two " + term + "s";
                case 3: return "three " + term + "s";
                case 4: return "four " + term + "s";
                case 5: return "five " + term + "s";
                case 6: return "six " + term + "s";
                case 7: return "seven " + term + "s";
                case 8: return "eight " + term + "s";
                case 9: return "nine " + term + "s";
                case 10: return "ten " + term + "s";
                default: return count.ToString() + " " + term + "s";
            }
        }

        /// <summary>
        /// Unlike the English summary, this always uses digits and joins every nonzero count with
        /// the Chinese enumeration comma, then appends a fixed line about clicking the balloon.
        /// </summary>
        private static string BuildChineseSummary(int errors, int warnings, int remarks)
        {
            List<string> pieces = new List<string>();
            if (errors > 0) pieces.Add(errors.ToString() + " 条错误");
            if (warnings > 0) pieces.Add(warnings.ToString() + " 条警告");
            if (remarks > 0) pieces.Add(remarks.ToString() + " 条提示");
            string summary = pieces.Count == 0 ? "此对象没有运行时消息。" :
                "此对象包含" + string.Join("、", pieces.ToArray()) + "。";
            return summary + "\r\n点击右上角气泡可查看全部消息。";
        }

        private static Bitmap CreateLocalizedDiagram(IList<string> errors,
            IList<string> warnings, IList<string> remarks, ComponentTranslation translation, LocalizationMode mode)
        {
            List<MessageBlock> blocks = new List<MessageBlock>();
            AddBlocks(blocks, "错误", errors, Color.FromArgb(210, 55, 42), translation, mode);
            AddBlocks(blocks, "警告", warnings, Color.FromArgb(196, 105, 0), translation, mode);
            AddBlocks(blocks, "提示", remarks, Color.FromArgb(70, 92, 110), translation, mode);
            // With no messages at all, null tells the caller to keep the existing diagram.
            if (blocks.Count == 0) return null;
            Font font = GH_FontServer.Standard ?? SystemFonts.MessageBoxFont;
            // The wrap width starts at 250 px and grows to the widest unwrapped block, capped at
            // 410. A block 300 wide gives 300, one 600 wide gives 410, and one 100 wide keeps 250.
            int wrapWidth = 250;
            using (Bitmap metricsBitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            using (Graphics metrics = Graphics.FromImage(metricsBitmap))
                foreach (MessageBlock block in blocks)
                {
                    SizeF measured = metrics.MeasureString(block.Text, font, int.MaxValue, StringFormat.GenericTypographic);
                    wrapWidth = Math.Max(wrapWidth, Math.Min(410, (int)Math.Ceiling(measured.Width)));
                }
            int height = 0;
            List<int> blockHeights = new List<int>();
            using (Bitmap metricsBitmap = new Bitmap(1, 1, PixelFormat.Format32bppArgb))
            using (Graphics metrics = Graphics.FromImage(metricsBitmap))
                foreach (MessageBlock block in blocks)
                {
                    SizeF measured = metrics.MeasureString(block.Text, font, wrapWidth, StringFormat.GenericTypographic);
                    // Each block is at least one font line tall, even when its text measures
                    // shorter.
                    int blockHeight = Math.Max(font.Height, (int)Math.Ceiling(measured.Height));
                    blockHeights.Add(blockHeight);
                    height += blockHeight;
                }
            // Blocks are separated by five pixels. Three blocks of 16 px give 48 + 10 = 58, and
            // the image is then 58 + 14 tall, with 7 px margins at top and bottom.
            height += Math.Max(0, blocks.Count - 1) * 5;
            // The image adds nine pixels on each side of the wrap width; the bitmap is handed to
            // the caller, which stores it in the tooltip arguments.
            Bitmap image = new Bitmap(wrapWidth + 18, height + 14, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(Color.FromArgb(255, 255, 250, 236));
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // Width and Height minus one keep the one-pixel border inside the image.
                using (Pen border = new Pen(Color.FromArgb(210, 170, 116, 18)))
                    graphics.DrawRectangle(border, 0, 0, image.Width - 1, image.Height - 1);
                int y = 7;
                for (int index = 0; index < blocks.Count; index++)
                {
                    MessageBlock block = blocks[index];
                    using (SolidBrush brush = new SolidBrush(block.Colour))
                        graphics.DrawString(block.Text, font, brush, new RectangleF(9, y, wrapWidth, blockHeights[index]),
                            StringFormat.GenericTypographic);
                    // Advances by the block's height plus the same five-pixel gap counted in the
                    // image height.
                    y += blockHeights[index] + 5;
                }
            }
            return image;
        }

        /// <summary>
        /// Adds one block per message. A translated block reads the level label, a colon and the
        /// translation, with the English on a further line in bilingual mode. An untranslated block
        /// is labelled as the original message and shows only the English.
        /// </summary>
        private static void AddBlocks(List<MessageBlock> blocks, string level, IList<string> messages, Color colour, ComponentTranslation translation, LocalizationMode mode)
        {
            if (messages == null) return;
            for (int index = 0; index < messages.Count; index++)
            {
                // A null message is shown as empty text rather than skipped.
                string original = messages[index] ?? string.Empty;
                string translated = TranslateRuntimeMessage(original, translation);
                string chinese = string.IsNullOrWhiteSpace(translated) ? level + "（原始消息）：" + original : level + "：" + translated;
                if (!string.IsNullOrWhiteSpace(translated) && mode == LocalizationMode.Bilingual) chinese += "\r\n英文：" + original;
                blocks.Add(new MessageBlock(chinese, colour));
            }
        }

        /// <summary>
        /// Tries the known shapes in order and returns the first translation, or null when neither
        /// they nor the RuntimeMessageTexts table match.
        /// </summary>
        internal static string TranslateRuntimeMessage(string original, ComponentTranslation translation)
        {
            if (original != null)
            {
                // Greedy groups split at the last " to ": "Data conversion failed from Text to
                // Number" gives Data, Text and Number, and both type names go through
                // ContextMenuTranslator.
                Match match = Regex.Match(original, @"\A(Data|Type) conversion failed from (.+) to (.+)\z");
                if (match.Success)
                    return (match.Groups[1].Value == "Data" ? "数据" : "类型") +
                        "转换失败：无法从" +
                        ContextMenuTranslator.TranslateRuntimeTypeName(match.Groups[2].Value) + "转换为" +
                        ContextMenuTranslator.TranslateRuntimeTypeName(match.Groups[3].Value) + "。";
            }
            // Applies only when the resolved translation belongs to the image sampler component.
            string imageSamplerMessage = TranslateImageSamplerMessage(original, translation);
            if (imageSamplerMessage != null) return imageSamplerMessage;
            if (string.Equals(original, "Parameter failed to collect data", StringComparison.Ordinal))
                return "参数未能收集数据。";
            string collectMessage = TranslateCollectDataMessage(original, "Floating parameter ", "浮动参数", translation);
            if (collectMessage != null) return collectMessage;
            collectMessage = TranslateCollectDataMessage(original, "Input parameter ", "输入参数", translation);
            if (collectMessage != null) return collectMessage;
            // Example: "Parameter Curve of unknown type failed to collect data" yields the name
            // "Curve", which is then looked up as a component or port name.
            if (!string.IsNullOrEmpty(original) && original.StartsWith("Parameter ", StringComparison.Ordinal) &&
                original.EndsWith(" of unknown type failed to collect data", StringComparison.Ordinal))
            {
                string name = original.Substring("Parameter ".Length,
                    original.Length - "Parameter ".Length - " of unknown type failed to collect data".Length);
                return "未知类型的参数“" + TranslateMessageObjectName(name, translation) + "”未能收集数据。";
            }
            return RuntimeMessageTexts.Translate(original);
        }

        private static string TranslateImageSamplerMessage(string original, ComponentTranslation translation)
        {
            if (!IsExactImageSamplerTranslation(translation) || string.IsNullOrEmpty(original)) return null;
            string value;
            // Example: "Image does not exist: (x.png)" yields x.png, which is quoted unchanged in
            // the Chinese sentence.
            if (TryExtractTemplateValue(original, "Image does not exist: (", ")", out value))
                return "图像不存在：“" + value + "”。";
            if (TryExtractTemplateValue(original, "File does not exist: (", ")", out value))
                return "文件不存在：“" + value + "”。";
            if (TryExtractTemplateValue(original, "Could not create image file MD5 checksum (", ")", out value))
                return "无法创建图像文件的 MD5 校验值：“" + value + "”。";
            if (TryExtractTemplateValue(original, "Image file: ", " could not be opened", out value))
                return "无法打开图像文件：“" + value + "”。";
            return null;
        }

        private static bool IsExactImageSamplerTranslation(ComponentTranslation translation)
        {
            // All three must agree: the assembly name, the full type name and the parsed component
            // GUID.
            if (translation == null ||
                !string.Equals(translation.AssemblyName, "Grasshopper.dll", StringComparison.Ordinal) ||
                !string.Equals(translation.TypeName, "Grasshopper.Kernel.Special.GH_ImageSampler", StringComparison.Ordinal))
                return false;
            Guid guid;
            return Guid.TryParse(translation.ComponentGuid, out guid) && guid == ImageSamplerComponentGuid;
        }

        /// <summary>
        /// The length check rejects a prefix and suffix that overlap. Prefix "ab", suffix "ba" and
        /// text "aba" pass both end tests, but 3 is less than 4, so the method returns false.
        /// </summary>
        private static bool TryExtractTemplateValue(string original, string prefix, string suffix, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(prefix) || suffix == null ||
                !original.StartsWith(prefix, StringComparison.Ordinal) ||
                !original.EndsWith(suffix, StringComparison.Ordinal) ||
                original.Length < prefix.Length + suffix.Length) return false;
            value = original.Substring(prefix.Length, original.Length - prefix.Length - suffix.Length);
            return true;
        }

        /// <summary>
        /// Strips the given English prefix and the fixed ending to get the object name; "Input
        /// parameter Points failed to collect data" with prefix "Input parameter " gives "Points".
        /// </summary>
        private static string TranslateCollectDataMessage(string original, string englishPrefix, string chinesePrefix, ComponentTranslation translation)
        {
            if (string.IsNullOrEmpty(original) || !original.StartsWith(englishPrefix, StringComparison.Ordinal) ||
                !original.EndsWith(" failed to collect data", StringComparison.Ordinal)) return null;
            string name = original.Substring(englishPrefix.Length, original.Length - englishPrefix.Length - " failed to collect data".Length);
            return chinesePrefix + "“" + TranslateMessageObjectName(name, translation) + "”未能收集数据。";
        }


        /// <summary>
        /// The component's own English name or one of its aliases maps to its Chinese name.
        /// Otherwise the first input port, then output port, whose English name or nickname equals
        /// the label and that has a Chinese name wins. Any other label is returned unchanged.
        /// </summary>
        private static string TranslateMessageObjectName(string label, ComponentTranslation translation)
        {
            if (translation == null) return label;
            if ((label == translation.EnglishName || (translation.EnglishAliases != null && translation.EnglishAliases.Contains(label)))
                    && !string.IsNullOrWhiteSpace(translation.ChineseName)) return translation.ChineseName;
            List<PortTranslation>[] sets = { translation.Inputs, translation.Outputs };
            foreach (List<PortTranslation> set in sets)
                if (set != null) foreach (PortTranslation item in set)
                    if ((item.English == label || item.EnglishNickname == label) && !string.IsNullOrWhiteSpace(item.Chinese)) return item.Chinese;
            return label;
        }

    }
}
