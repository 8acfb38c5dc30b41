/*
 * Draws translated titles above Grasshopper canvas objects and a screen-space badge in the canvas
 * corner, and rewrites hover tooltips with catalog translations. DrawTranslations walks every
 * document object and filters each by type, translation, visibility and zoom, then composes,
 * wraps, measures, positions and draws its title. Measuring and drawing share two cached
 * StringFormat prototypes so that wrapped widths agree with what is painted. TranslateTooltip
 * tries the radial-command and runtime-message translators first, then group tooltips, then
 * component port tooltips, and last whole-object tooltips whose title still matches the object's
 * own name. Each drawing entry point saves and restores the Graphics state, and each public entry
 * point logs exceptions instead of letting them escape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Elrivia.GhTutor
{
    internal static class CanvasOverlayRenderer
    {
        /// <summary>
        /// Compared with the zoom divided by Grasshopper's default zoom, so titles disappear once
        /// the view is zoomed out below 45% of the default.
        /// </summary>
        private const float ComponentLabelMinimumZoom = 0.45F;
        /// <summary>
        /// Absolute bounds on the raw viewport zoom; values outside them, or NaN or infinity,
        /// suppress all titles before the relative check runs.
        /// </summary>
        private const float MinimumValidZoom = 0.05F;
        private const float MaximumValidZoom = 50.0F;
        /// <summary>
        /// The size is in pixels and the title is drawn under the canvas transform, so the text
        /// scales with the viewport just as the object does.
        /// </summary>
        private const float CanvasTitleFontPixels = 9.0F;
        /// <summary>
        /// Applied on both sides: a 100-unit-wide object leaves 94 units for each title line.
        /// </summary>
        private const float TitleHorizontalInset = 3.0F;
        /// <summary>
        /// Added to each side of the measured width before it is capped to the available width in
        /// DrawObject.
        /// </summary>
        private const float TitleMeasurementSafetyPixels = 2.0F;
        /// <summary>
        /// Lets a line count as fitting when it overshoots the available width by less than a
        /// pixel, so rounding in MeasureString does not force a wrap.
        /// </summary>
        private const float TitleFitTolerancePixels = 0.75F;

        public static void DrawTranslations(GH_Canvas canvas)
        {
            // Any failed condition draws nothing: English mode, no catalog, Grasshopper's own
            // canvas icon setting turned off, or a zoom outside the renderable range.
            if (canvas == null ||
                !canvas.ValidGraphics ||
                canvas.Document == null ||
                LocalizationRuntime.Mode == LocalizationMode.English ||
                LocalizationRuntime.Catalog == null ||
                !CentralSettings.CanvasObjectIcons ||
                !IsRenderableZoom(canvas.Viewport.Zoom))
            {
                // Respect Grasshopper's own canvas icon switch.
                return;
            }

            var graphics = canvas.Graphics;
            // The smoothing and text hints set below would otherwise leak into the rest of
            // Grasshopper's paint; the finally block restores them even after an exception.
            GraphicsState savedState = graphics.Save();

            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

                // In canvas coordinates, the same space as each object's attribute bounds, so
                // DrawObject can cull with a plain intersection test.
                var visibleRegion = canvas.Viewport.VisibleRegion;
                // One font and one brush are shared by every object in this pass and disposed once
                // the loop ends.
                using (var titleFont = CreateCanvasFont(CanvasTitleFontPixels, FontStyle.Regular))
                using (var textBrush = new SolidBrush(Color.FromArgb(255, 58, 44, 20)))
                {
                    foreach (var documentObject in canvas.Document.Objects)
                    {
                        DrawObject(canvas, graphics, visibleRegion, documentObject, titleFont, textBrush);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any object abandons the remaining objects for this paint only;
                // the next paint starts again from the first object.
                LocalizationRuntime.SafeLog("画布中文标签绘制失败，本次绘制已跳过", ex);
            }
            finally
            {
                graphics.Restore(savedState);
            }
        }

        /// <summary>
        /// Paints the badge in client pixels at the bottom-right corner, independent of pan and
        /// zoom, and only when ShowBrandBadge is on.
        /// </summary>
        public static void DrawBrandBadge(GH_Canvas canvas)
        {
            if (canvas == null || !canvas.ValidGraphics || !LocalizationRuntime.ShowBrandBadge)
            {
                return;
            }

            var graphics = canvas.Graphics;
            var savedState = graphics.Save();
            try
            {
                // Without this reset the badge would be placed and scaled by the canvas pan and
                // zoom rather than sitting in the control's corner.
                graphics.ResetTransform();
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var font = CreateFont(9.0f, FontStyle.Bold))
                {
                    var text = "示例老师 · 打造高质量铝单板设计师【微信号：demo-teacher】";
                    var textSize = TextRenderer.MeasureText(
                        text,
                        font,
                        new Size(Int32.MaxValue, Int32.MaxValue),
                        TextFormatFlags.NoPadding);
                    // Padding is 11 pixels on each side horizontally and 6 vertically: measured
                    // text of 300 by 16 gives a 322 by 28 badge.
                    var width = textSize.Width + 22;
                    var height = textSize.Height + 12;
                    // Keeps a 12-pixel margin from the right and bottom edges; with a
                    // 900-pixel-wide client and a 322-pixel badge, x is 566. The Max with 8 stops
                    // the badge moving off the left or top edge when the client area is too small.
                    var x = Math.Max(8, canvas.ClientSize.Width - width - 12);
                    var y = Math.Max(8, canvas.ClientSize.Height - height - 12);
                    var rect = new Rectangle(x, y, width, height);
                    // Radius 7 gives 14-pixel corner arcs, which the badge always exceeds because
                    // of the 12 pixels of vertical padding.
                    using (var path = RoundedRectangle(rect, 7))
                    using (var brush = new SolidBrush(Color.FromArgb(218, 32, 34, 38)))
                    using (var pen = new Pen(Color.FromArgb(235, 224, 164, 44), 1.0f))
                    {
                        graphics.FillPath(brush, path);
                        graphics.DrawPath(pen, path);
                    }
                    // TextRenderer is used for both measuring and drawing so the centered text
                    // matches the badge size computed above.
                    TextRenderer.DrawText(
                        graphics,
                        text,
                        font,
                        rect,
                        Color.FromArgb(255, 255, 236, 180),
                        TextFormatFlags.HorizontalCenter |
                        TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter |
                        TextFormatFlags.NoPadding);
                }
            }
            catch (Exception ex)
            {
                LocalizationRuntime.SafeLog("品牌角标绘制失败", ex);
            }
            finally
            {
                graphics.Restore(savedState);
            }
        }

        /// <summary>
        /// Each stage that handles the tooltip returns, so at most one translation path changes
        /// args, and args stays untouched when nothing matches.
        /// </summary>
        public static void TranslateTooltip(GH_Canvas canvas, GH_TooltipDisplayEventArgs args)
        {
            if (canvas == null || args == null) return;
            try
            {
                // These translators run before the mode and catalog checks below, so they apply
                // their own rules about the current mode.
                if (CanvasCommandTranslator.TryTranslateRadialTooltip(
                    canvas, args, LocalizationRuntime.Mode)) return;
                if (RuntimeMessageTooltipTranslator.TryTranslate(canvas, args)) return;
            }
            catch (Exception ex)
            {
                // A failure here is logged, and the generic catalog path below still runs.
                LocalizationRuntime.SafeLog(
                    "画布命令或异常气泡提示汉化失败，已保留 Grasshopper 原始英文", ex);
            }

            if (canvas.Document == null ||
                LocalizationRuntime.Mode == LocalizationMode.English ||
                LocalizationRuntime.Catalog == null)
            {
                return;
            }

            try
            {
                // args.Point is in control coordinates; hit-testing needs canvas coordinates.
                var worldPoint = canvas.Viewport.UnprojectPoint(
                    new PointF(args.Point.X, args.Point.Y));
                var attributes = canvas.Document.FindAttribute(worldPoint, false);
                // The exact type comparison excludes subclasses of GH_GroupAttributes, and only
                // the group's tooltip region counts, not its whole area.
                if (attributes != null &&
                    attributes.GetType() == typeof(GH_GroupAttributes) &&
                    attributes.IsTooltipRegion(worldPoint))
                {
                    ObjectTooltipTranslator.TranslateGroupTooltip(
                        attributes.DocObject as GH_Group, args, LocalizationRuntime.Mode);
                    return;
                }

                var relevantObject = canvas.Document.RelevantObjectAtPoint(worldPoint);
                if (relevantObject == null) return;

                // Prefers the top-level object, so a parameter hosted on a component resolves the
                // component's catalog entry.
                var documentObject = relevantObject.TopLevelObject ?? relevantObject.Object;
                var translation = LocalizationRuntime.Catalog.Resolve(documentObject);
                if (documentObject == null || translation == null) return;

                var component = documentObject as GH_Component;
                var parameter = relevantObject.Parameter;
                // A component's own parameter: its index is looked up among the inputs first, then
                // among the outputs, which also decides the input flag passed on.
                if (component != null && parameter != null)
                {
                    bool input = true;
                    int index = component.Params.Input.IndexOf(parameter);
                    if (index < 0)
                    {
                        input = false;
                        index = component.Params.Output.IndexOf(parameter);
                    }

                    if (index >= 0)
                    {
                        // A port translation from tutorial annotations takes precedence; the
                        // catalog port entry is used only when that returns null.
                        var port = TutorialAnnotationTranslator.ResolvePort(
                            component,
                            parameter,
                            input,
                            index,
                            (int)LocalizationRuntime.Mode) ??
                            LocalizationRuntime.Catalog.ResolvePortTranslation(
                            translation,
                            parameter,
                            input,
                            index);
                        string translatedTitle;
                        // The title is rewritten only when the port has a Chinese name and
                        // PortTooltipTranslator accepts the current title as the one it expects.
                        if (port != null &&
                            !String.IsNullOrWhiteSpace(port.Chinese) &&
                            PortTooltipTranslator.TryTranslateTitle(
                                parameter,
                                port.Chinese,
                                args.Title,
                                out translatedTitle))
                        {
                            // Passing true means the body text is replaced only when the current
                            // text equals the port's known English description once line endings
                            // and outer whitespace are normalized.
                            ApplyTooltipText(
                                args,
                                translatedTitle,
                                String.IsNullOrWhiteSpace(args.Title)
                                    ? parameter.Name
                                    : args.Title,
                                port.Description,
                                port.EnglishDescription,
                                true);
                            args.Description = PortTooltipTranslator.TranslateDataDescription(
                                parameter,
                                port.Chinese,
                                args.Description,
                                LocalizationRuntime.Mode);
                        }
                    }
                    // Returns even when no port translation applied, so a port tooltip never
                    // receives the component-level translation below.
                    return;
                }

                // A title that matches neither the name, the nickname nor "Name (Nick)" belongs to
                // some other tooltip, which is then left alone.
                if (!TooltipTitleMatches(args.Title, documentObject.Name, documentObject.NickName)) return;

                // No fingerprint is required here, so any existing body text is combined with the
                // Chinese description.
                ApplyTooltipText(
                    args,
                    translation.ChineseName,
                    String.IsNullOrWhiteSpace(args.Title) ? documentObject.Name : args.Title,
                    translation.Description,
                    null,
                    false);

                // Standalone parameters additionally get their data summary rewritten, using the
                // object's Chinese name.
                if (documentObject is IGH_Param)
                {
                    args.Description = PortTooltipTranslator.TranslateDataDescription(
                        (IGH_Param)documentObject,
                        translation.ChineseName,
                        args.Description,
                        LocalizationRuntime.Mode);
                }

                // Applied after the steps above, so it works on the description they produced.
                args.Description = ObjectTooltipTranslator.TranslateInstanceDescription(
                    documentObject,
                    args.Description,
                    LocalizationRuntime.Mode);
            }
            catch (Exception ex)
            {
                LocalizationRuntime.SafeLog("官方电池工具提示汉化失败，已保留英文", ex);
            }
        }

        /// <summary>
        /// The title is replaced whenever a Chinese title exists; the body text also needs a
        /// Chinese description and, when required, a matching English fingerprint.
        /// </summary>
        private static void ApplyTooltipText(
            GH_TooltipDisplayEventArgs args,
            string chineseTitle,
            string englishTitle,
            string chineseDescription,
            string expectedEnglishDescription,
            bool requireDescriptionFingerprint)
        {
            if (LocalizationRuntime.Mode == LocalizationMode.English ||
                String.IsNullOrWhiteSpace(chineseTitle))
            {
                return;
            }

            // Bilingual mode gives "Chinese · English"; any other non-English mode shows the
            // Chinese title alone.
            args.Title = LocalizationRuntime.Mode == LocalizationMode.Bilingual
                ? chineseTitle + " · " + (englishTitle ?? String.Empty)
                : chineseTitle;

            if (String.IsNullOrWhiteSpace(chineseDescription)) return;

            // Null text is treated as empty, which then fails any fingerprint check against a
            // non-empty expected description.
            var description = args.Text ?? String.Empty;
            if (requireDescriptionFingerprint &&
                !TooltipStaticTextMatches(description, expectedEnglishDescription))
            {
                return;
            }

            args.Text = ComposeTooltipStaticText(
                chineseDescription,
                description,
                LocalizationRuntime.Mode,
                requireDescriptionFingerprint);
        }

        /// <summary>
        /// In bilingual mode the result is the Chinese description, a blank line, then a labeled
        /// copy of the untrimmed English text; in Chinese mode only the Chinese text is returned.
        /// </summary>
        internal static string ComposeTooltipStaticText(
            string chineseDescription,
            string englishText,
            LocalizationMode mode,
            bool preservePortEnglishSource)
        {
            var chinese = (chineseDescription ?? String.Empty).Trim();
            var english = englishText ?? String.Empty;
            var trimmedEnglish = english.Trim();
            if (mode == LocalizationMode.English || chinese.Length == 0)
            {
                // Returns the English text unchanged, not trimmed, so the tooltip is left exactly
                // as Grasshopper produced it.
                return english;
            }
            // With no English text, or English identical to the Chinese, the Chinese text alone
            // avoids an empty or duplicated section.
            if (trimmedEnglish.Length == 0 ||
                String.Equals(chinese, trimmedEnglish, StringComparison.Ordinal))
            {
                return chinese;
            }
            if (mode == LocalizationMode.Bilingual)
            {
                return chinese +
                    "\r\n\r\n英文：" +
                    english;
            }
            return chinese;
        }

        /// <summary>
        /// A null expected description never matches, so a fingerprint-checked description is never
        /// replaced without a known English source.
        /// </summary>
        private static bool TooltipStaticTextMatches(string actual, string expected)
        {
            if (expected == null) return false;
            return String.Equals(
                NormalizeTooltipStaticText(actual),
                NormalizeTooltipStaticText(expected),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// CRLF and lone CR both become LF and outer whitespace is dropped, so differences in line
        /// endings or padding do not break the comparison.
        /// </summary>
        private static string NormalizeTooltipStaticText(string value)
        {
            return (value ?? String.Empty)
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Trim();
        }

        /// <summary>
        /// Accepts the trimmed name or nickname ignoring case, or the exact "Name (Nick)" form;
        /// title "Addition (A)" matches name "Addition" with nickname "A".
        /// </summary>
        private static bool TooltipTitleMatches(string tooltipTitle, string officialName, string nickname)
        {
            if (String.IsNullOrWhiteSpace(tooltipTitle)) return false;
            var title = tooltipTitle.Trim();
            return (!String.IsNullOrWhiteSpace(officialName) &&
                    String.Equals(title, officialName.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                   (!String.IsNullOrWhiteSpace(nickname) &&
                    String.Equals(title, nickname.Trim(), StringComparison.OrdinalIgnoreCase)) ||
                   (!String.IsNullOrWhiteSpace(officialName) &&
                    !String.IsNullOrWhiteSpace(nickname) &&
                    String.Equals(title, officialName + " (" + nickname + ")", StringComparison.Ordinal));
        }

        /// <summary>
        /// Per-object pipeline: filter, resolve the translation, cull against the view, compose the
        /// text, wrap it to the object width, measure, place above the object and draw.
        /// </summary>
        private static void DrawObject(
            GH_Canvas canvas,
            Graphics graphics,
            RectangleF visibleRegion,
            IGH_DocumentObject documentObject,
            Font titleFont,
            Brush textBrush)
        {
            if (documentObject == null || documentObject.Attributes == null || !ShouldDrawAdditionalTitle(documentObject))
            {
                return;
            }

            // NativeLabelRenderer decides which objects receive an overlay title; null means this
            // object gets none.
            var translation = NativeLabelRenderer.ResolveForOverlay(canvas, documentObject);
            if (translation == null) return;

            var bounds = documentObject.Attributes.Bounds;
            if (!bounds.IntersectsWith(visibleRegion)) return;

            // Falls back to the object's Name when the translation carries no English name.
            string englishName = String.IsNullOrWhiteSpace(translation.EnglishName)
                ? documentObject.Name
                : translation.EnglishName;

            string chineseTitle = translation.ChineseName;
            // A user-set nickname on a standalone parameter replaces the catalog Chinese name in
            // the title.
            if (NativeLabelRenderer.HasCustomStandaloneParameterNickname(documentObject, translation))
            {
                // A user-set nickname is not an untouched localized width label.
                chineseTitle = documentObject.NickName;
            }

            string titleText = ComposeTitleText(
                chineseTitle,
                englishName,
                LocalizationRuntime.Mode,
                LocalizationRuntime.ShowEnglishTitleInChineseMode);

            // Never below 1 so that very narrow objects still give WrapTitle a positive width.
            float maximumLineWidth = Math.Max(1.0F, bounds.Width - TitleHorizontalInset * 2.0F);
            string wrappedTitle = WrapTitle(
                graphics,
                titleText,
                titleFont,
                maximumLineWidth);

            var measured = MeasureTitle(graphics, wrappedTitle, titleFont);
            // Pads by 2 on each side but never beyond the available width: bounds 50 wide give 44;
            // a measured 42 becomes 46 and is capped to 44.
            measured.Width = Math.Min(maximumLineWidth, measured.Width + TitleMeasurementSafetyPixels * 2.0F);
            var titleBounds = CalculateTitleBounds(bounds, measured);
            // CalculateTitleBounds returns an empty rectangle for non-finite or degenerate sizes;
            // nothing is drawn then.
            if (titleBounds.IsEmpty) return;
            DrawTitle(graphics, wrappedTitle, titleFont, textBrush, titleBounds);
        }

        /// <summary>
        /// Exact type comparisons exclude these five types only, so subclasses of them still get an
        /// overlay title.
        /// </summary>
        internal static bool ShouldDrawAdditionalTitle(IGH_DocumentObject documentObject)
        {
            if (documentObject == null) return false;

            var type = documentObject.GetType();
            return type != typeof(GH_Scribble) &&
                   type != typeof(GH_Panel) &&
                   type != typeof(GH_NumberSlider) &&
                   type != typeof(GH_Markup) &&
                   type != typeof(GH_Group);
        }

        /// <summary>
        /// Bilingual mode, or Chinese mode with the English option, stacks English above Chinese:
        /// "Addition" and "加法" give "Addition\r\n加法".
        /// </summary>
        internal static string ComposeTitleText(
            string chineseTitle,
            string englishTitle,
            LocalizationMode mode,
            bool showEnglishTitleInChineseMode)
        {
            string chinese = (chineseTitle ?? String.Empty).Trim();
            string english = (englishTitle ?? String.Empty).Trim();
            // With no Chinese text the English text is returned alone, which may be empty.
            if (chinese.Length == 0) return english;
            if (mode == LocalizationMode.English)
            {
                return english.Length > 0 ? english : chinese;
            }

            // Names equal apart from case are shown once, as the Chinese text.
            bool showEnglish =
                mode == LocalizationMode.Bilingual ||
                (mode == LocalizationMode.Chinese && showEnglishTitleInChineseMode);
            if (!showEnglish || english.Length == 0 ||
                String.Equals(english, chinese, StringComparison.OrdinalIgnoreCase))
            {
                return chinese;
            }

            return english + "\r\n" + chinese;
        }

        /// <summary>
        /// Width is the widest line; height is the tallest line times the number of lines, matching
        /// the equal line bands DrawTitle uses.
        /// </summary>
        private static SizeF MeasureTitle(Graphics graphics, string title, Font titleFont)
        {
            var lines = SplitTitleLines(title);
            float width = 0.0F;
            float lineHeight = 0.0F;
            foreach (string line in lines)
            {
                // Empty lines are measured as a single space so that they still add line height.
                var measuredLine = graphics.MeasureString(
                    line.Length == 0 ? " " : line,
                    titleFont,
                    Int32.MaxValue,
                    TypographicStringFormat.Value);
                width = Math.Max(width, measuredLine.Width);
                lineHeight = Math.Max(lineHeight, measuredLine.Height);
            }
            return new SizeF(width, lineHeight * Math.Max(1, lines.Length));
        }

        /// <summary>
        /// Returns the title unchanged, apart from null becoming empty, when there is no Graphics
        /// or font or when the width is not a positive finite number.
        /// </summary>
        internal static string WrapTitle(
            Graphics graphics,
            string title,
            Font titleFont,
            float maximumLineWidth)
        {
            if (graphics == null || titleFont == null ||
                !IsFinite(maximumLineWidth) || maximumLineWidth <= 0.0F)
            {
                return title ?? String.Empty;
            }

            var wrappedLines = new List<string>();
            var lines = SplitTitleLines(title);
            foreach (string line in lines)
            {
                WrapTitleLine(graphics, line, titleFont, maximumLineWidth, wrappedLines);
            }
            // Joined with CRLF, which SplitTitleLines splits apart again when measuring and
            // drawing.
            return String.Join("\r\n", wrappedLines.ToArray());
        }

        private static void WrapTitleLine(
            Graphics graphics,
            string line,
            Font titleFont,
            float maximumLineWidth,
            List<string> wrappedLines)
        {
            // Blank source lines are kept as empty lines so that the stacked layout keeps its line
            // count.
            var trimmed = (line ?? String.Empty).Trim();
            if (trimmed.Length == 0)
            {
                wrappedLines.Add(String.Empty);
                return;
            }

            if (TitleLineFits(graphics, trimmed, titleFont, maximumLineWidth))
            {
                wrappedLines.Add(trimmed);
                return;
            }

            // Splits only on spaces and tabs; text without them, such as Chinese, becomes a single
            // word and is broken by characters in AppendTitleWord.
            var words = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            string currentLine = String.Empty;
            foreach (string word in words)
            {
                AppendTitleWord(
                    graphics,
                    word,
                    titleFont,
                    maximumLineWidth,
                    wrappedLines,
                    ref currentLine);
            }
            if (currentLine.Length > 0) wrappedLines.Add(currentLine);
        }

        /// <summary>
        /// Greedy fill: a word joins the current line while the joined line fits, otherwise it
        /// starts a new line, and a word that fits no line on its own is broken character by
        /// character.
        /// </summary>
        private static void AppendTitleWord(
            Graphics graphics,
            string word,
            Font titleFont,
            float maximumLineWidth,
            List<string> wrappedLines,
            ref string currentLine)
        {
            if (word.Length == 0) return;

            if (currentLine.Length > 0)
            {
                string candidate = currentLine + " " + word;
                if (TitleLineFits(graphics, candidate, titleFont, maximumLineWidth))
                {
                    currentLine = candidate;
                    return;
                }
                // The full line is flushed before the word is tried on an empty line.
                wrappedLines.Add(currentLine);
                currentLine = String.Empty;
            }

            if (TitleLineFits(graphics, word, titleFont, maximumLineWidth))
            {
                currentLine = word;
                return;
            }

            // The first character always goes into an empty line even if it is wider than the
            // limit, which guarantees progress; the leftover characters stay in currentLine so the
            // next word can join them.
            for (int i = 0; i < word.Length; i++)
            {
                char character = word[i];
                string candidate = currentLine + character;
                if (currentLine.Length > 0 &&
                    !TitleLineFits(graphics, candidate, titleFont, maximumLineWidth))
                {
                    wrappedLines.Add(currentLine);
                    currentLine = character.ToString();
                }
                else
                {
                    currentLine = candidate;
                }
            }
        }

        private static bool TitleLineFits(
            Graphics graphics,
            string line,
            Font titleFont,
            float maximumLineWidth)
        {
            // Uses the same NoWrap typographic format as MeasureTitle so that fit decisions agree
            // with the final measured width.
            var measured = graphics.MeasureString(
                line.Length == 0 ? " " : line,
                titleFont,
                Int32.MaxValue,
                TypographicStringFormat.Value);
            return measured.Width <= maximumLineWidth + TitleFitTolerancePixels;
        }

        private static void DrawTitle(
            Graphics graphics,
            string title,
            Font titleFont,
            Brush textBrush,
            RectangleF titleBounds)
        {
            var lines = SplitTitleLines(title);
            // The measured height is divided evenly among the lines; each line is centered in its
            // own band.
            float lineHeight = titleBounds.Height / Math.Max(1, lines.Length);
            for (int i = 0; i < lines.Length; i++)
            {
                var lineBounds = new RectangleF(
                    titleBounds.Left,
                    titleBounds.Top + lineHeight * i,
                    titleBounds.Width,
                    lineHeight);
                graphics.DrawString(
                    lines[i],
                    titleFont,
                    textBrush,
                    lineBounds,
                    CenteredStringFormat.Value);
            }
        }

        private static string[] SplitTitleLines(string title)
        {
            // "\r\n" is listed first so a CRLF pair splits once rather than leaving an extra empty
            // line.
            return (title ?? String.Empty).Split(
                new[] { "\r\n", "\n", "\r" },
                StringSplitOptions.None);
        }

        /// <summary>
        /// Centers the title horizontally on the object and places its bottom 2 units above the
        /// object's top: bounds (100, 200, 60, 40) with a 40 by 24 title give (110, 174, 40, 24).
        /// </summary>
        internal static RectangleF CalculateTitleBounds(
            RectangleF objectBounds,
            SizeF measuredTitle)
        {
            // Zero width is accepted for the title but zero height is not, since DrawTitle divides
            // the height among the lines.
            if (!IsFinite(objectBounds.Left) ||
                !IsFinite(objectBounds.Top) ||
                !IsFinite(objectBounds.Width) ||
                !IsFinite(objectBounds.Height) ||
                !IsFinite(measuredTitle.Width) ||
                !IsFinite(measuredTitle.Height) ||
                objectBounds.Width <= 0.0F ||
                objectBounds.Height <= 0.0F ||
                measuredTitle.Width < 0.0F ||
                measuredTitle.Height <= 0.0F)
            {
                return RectangleF.Empty;
            }

            float availableWidth = Math.Max(1.0F, objectBounds.Width - TitleHorizontalInset * 2.0F);
            float width = Math.Min(measuredTitle.Width, availableWidth);

            float height = measuredTitle.Height;
            float x = objectBounds.Left + (objectBounds.Width - width) / 2.0F;
            float y = objectBounds.Top - height - 2.0F;
            return new RectangleF(x, y, width, height);
        }

        internal static bool IsRenderableZoom(float zoom)
        {
            if (Single.IsNaN(zoom) || Single.IsInfinity(zoom) ||
                zoom < MinimumValidZoom || zoom > MaximumValidZoom)
            {
                return false;
            }

            // Falls back to 1 when the host does not provide a usable default zoom, so the check
            // becomes an absolute zoom of 0.45.
            float defaultZoom = 1.0F;
            try
            {
                defaultZoom = GH_Viewport.ZoomDefault;
            }
            catch
            {
                // Some test/headless hosts do not initialize GH_Viewport.
            }
            if (Single.IsNaN(defaultZoom) ||
                Single.IsInfinity(defaultZoom) ||
                defaultZoom <= 0.0F)
            {
                defaultZoom = 1.0F;
            }

            // With a default zoom of 1, a zoom of 0.4 hides titles and 0.5 shows them.
            return zoom / defaultZoom >= ComponentLabelMinimumZoom;
        }

        private static bool IsFinite(float value)
        {
            return !Single.IsNaN(value) && !Single.IsInfinity(value);
        }

        /// <summary>
        /// Pixel units for text drawn under the canvas transform; if the named font cannot be
        /// created, the system message-box font family is used instead.
        /// </summary>
        private static Font CreateCanvasFont(float size, FontStyle style)
        {
            try
            {
                return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Pixel);
            }
            catch
            {
                return new Font(SystemFonts.MessageBoxFont.FontFamily, size, style, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Point units for the screen-space badge, with the same fallback to the message-box font
        /// family.
        /// </summary>
        private static Font CreateFont(float size, FontStyle style)
        {
            try
            {
                return new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
            }
            catch
            {
                return new Font(SystemFonts.MessageBoxFont.FontFamily, size, style, GraphicsUnit.Point);
            }
        }

        /// <summary>
        /// Traces four corner arcs clockwise from the top-left; the caller disposes the returned
        /// path.
        /// </summary>
        private static GraphicsPath RoundedRectangle(Rectangle bounds, int radius)
        {
            var diameter = radius * 2;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180.0f, 90.0f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270.0f, 90.0f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0.0f, 90.0f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90.0f, 90.0f);
            path.CloseFigure();
            return path;
        }

        // Cache the centered StringFormat once.
        private static class CenteredStringFormat
        {
            /// <summary>
            /// Cloned so that changing alignment and flags does not alter the shared
            /// GenericTypographic instance.
            /// </summary>
            private static StringFormat Create()
            {
                var format = (StringFormat)StringFormat.GenericTypographic.Clone();
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.None;
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces |
                                      StringFormatFlags.NoWrap |
                                      StringFormatFlags.NoClip;
                // Clearing LineLimit together with NoClip and NoWrap lets a partly fitting line
                // still be drawn rather than dropped.
                format.FormatFlags &= ~StringFormatFlags.LineLimit;
                return format;
            }

            /// <summary>
            /// Initialized on first access of the nested class and then shared by every DrawString
            /// call.
            /// </summary>
            public static readonly StringFormat Value = Create();
        }

        // Store a prototype instead of mutating the shared
        // GenericTypographic singleton.
        private static class TypographicStringFormat
        {
            private static StringFormat Create()
            {
                var format = (StringFormat)StringFormat.GenericTypographic.Clone();
                // Uses the same trailing-space and no-wrap rules as the drawing format, so
                // measured widths match drawn widths.
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces |
                                      StringFormatFlags.NoWrap;
                return format;
            }

            public static readonly StringFormat Value = Create();
        }
    }
}
