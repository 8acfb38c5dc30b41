/*
 * Tests three lookup rules on real Grasshopper objects: which panel data lines get a translation,
 * how a port tooltip's list of values is numbered and trimmed, and which runtime-message balloon
 * lies under a point. Each test builds a document and runs a solution so the parameters hold
 * volatile data. It then calls the translators' static functions directly, without opening an
 * editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Elrivia.GhTutor;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

/// <summary>The rules of the panel data lines, the port tooltip rows and the balloon lookup.</summary>
public class DisplayRulesTests
{
    /// <summary>
    /// A line along the x axis from the origin, so its length equals the argument; length 2 gives
    /// the native description "Line (L:2)".
    /// </summary>
    private static GH_Line Line(double length) { return new GH_Line(new Line(new Point3d(0, 0, 0), new Point3d(length, 0, 0))); }

    /// <summary>
    /// Adds a line parameter whose persistent data holds lines of length 1 to count, in that order.
    /// </summary>
    private static Param_Line Lines(GH_Document document, int count)
    {
        Param_Line lines = new Param_Line();
        for (int i = 1; i <= count; i++) lines.PersistentData.Add(Line(i));
        document.AddObject(lines, false);
        return lines;
    }

    [Fact]
    public void PanelMapsNativeLinesAndLeavesOutTextOtherValuesShow()
    {
        using (new TestHome())
        {
            GH_Document document = new GH_Document();
            Param_Line lines = Lines(document, 2);
            GH_Panel note = new GH_Panel { UserText = "Line (L:1)" };
            Param_Number numbers = new Param_Number();
            numbers.PersistentData.Add(new GH_Number(1.5));
            GH_Panel panel = new GH_Panel();
            document.AddObject(note, false); document.AddObject(numbers, false); document.AddObject(panel, false);
            // The panel gets three sources: the lines, a text panel and the numbers. Its data
            // therefore mixes native line descriptions, free text and number strings.
            panel.AddSource(lines); panel.AddSource(note); panel.AddSource(numbers);
            document.NewSolution(false);

            // Only strings that read differently in Chinese come back, keyed by the English line.
            // Of the lengths 1 and 2, only the second line survives, because the first also
            // matches the note's text.
            Dictionary<string, string> values = PanelDisplayTranslator.CollectDataDescriptions(panel, LocalizationMode.Chinese);
            // "Line (L:1)" is also the note's text, and "1.5" reads the same in Chinese.
            Assert.Equal(new Dictionary<string, string> { { "Line (L:2)", "直线 (长度:2)" } }, values);
            Assert.Equal("直线 (长度:2) · Line (L:2)", PanelDisplayTranslator.CollectDataDescriptions(panel, LocalizationMode.Bilingual)["Line (L:2)"]);
            // English mode gives an empty map, so the panel keeps painting its own text.
            Assert.Empty(PanelDisplayTranslator.CollectDataDescriptions(panel, LocalizationMode.English));
        }
    }

    [Fact]
    public void PortRowsAreNumberedAndTranslated()
    {
        using (new TestHome())
        {
            GH_Document document = new GH_Document();
            // Eleven lines give rows 0 to 10, so the index column is two characters wide.
            Param_Line lines = Lines(document, 11);
            document.NewSolution(false);
            string nl = Environment.NewLine;
            string original = lines.VolatileDataDescription();
            // The second argument is the translated type name, used in every row.
            string translated = PortTooltipTranslator.TranslateDataDescription(lines, "直线", original, LocalizationMode.Chinese);
            // Eleven rows pad the numbers to two digits.
            Assert.StartsWith("本地定义了 11 个值…" + nl + " 0. 直线 (长度:1)" + nl + " 1. 直线 (长度:2)", translated);
            Assert.EndsWith(nl + "10. 直线 (长度:11)", translated);
            // A row that is not the native one keeps the whole English text.
            string changed = original.Replace("Line (L:3)", "Line (L:33)");
            // If any row is not the native description of its value, nothing is translated and the
            // input comes back unchanged.
            Assert.Equal(changed, PortTooltipTranslator.TranslateDataDescription(lines, "直线", changed, LocalizationMode.Chinese));
        }
    }

    /// <summary>
    /// With 20 values, the trimmed list has rows 0 to 9, a down-arrow line, then row 19, and these
    /// row numbers are not padded.
    /// </summary>
    [Fact]
    public void PortRowsPastTwelveKeepTheFirstTenAndTheLast()
    {
        using (new TestHome())
        {
            GH_Document document = new GH_Document();
            Param_Line lines = Lines(document, 20);
            document.NewSolution(false);
            string nl = Environment.NewLine;
            string translated = PortTooltipTranslator.TranslateDataDescription(lines, "直线", lines.VolatileDataDescription(), LocalizationMode.Chinese);
            Assert.EndsWith(nl + "9. 直线 (长度:10)" + nl + "   ↓" + nl + "19. 直线 (长度:20)", translated);
            Assert.StartsWith("本地定义了 20 个值…" + nl + "0. 直线 (长度:1)", translated);
        }
    }

    /// <summary>
    /// Finds the object whose message balloon is under a point given in control pixels, after a
    /// real paint has laid out the message widget.
    /// </summary>
    [Fact]
    public void BalloonUnderThePointGivesItsObjectAndLevel()
    {
        using (new TestHome())
        {
            GH_Document document = new GH_Document();
            Component_Addition addition = new Component_Addition();
            addition.Attributes.Pivot = new PointF(100, 100);
            document.AddObject(addition, false);
            document.NewSolution(false);
            using (GH_Canvas canvas = new GH_Canvas { Size = new Size(600, 400), Document = document })
            using (Bitmap bitmap = new Bitmap(600, 400))
            {
                // With zoom 2 and offset (10, 5), a canvas point (x, y) lands at control pixel ((x
                // + 10) * 2, (y + 5) * 2).
                canvas.Viewport.Zoom = 2f;
                canvas.Viewport.Offset = new PointF(10, 5);
                // Drawing once makes the widget place its balloons.
                canvas.DrawToBitmap(bitmap, new Rectangle(0, 0, 600, 400));
                GH_MessageWidget widget = (GH_MessageWidget)canvas.Widgets[0];
                RectangleF bounds = addition.Attributes.Bounds;
                // The balloon sits on the top right corner; the point is in control pixels.
                Point onBalloon = new Point((int)((bounds.Right + 10) * 2), (int)((bounds.Top - 6 + 5) * 2));
                GH_RuntimeMessageLevel level;
                // For bounds with right edge R and top T, the balloon's canvas point (R, T - 6)
                // maps to ((R + 10) * 2, (T - 1) * 2), which hits the Addition's balloon.
                Assert.Same(addition, RuntimeMessageTooltipTranslator.FindBalloonTarget(widget, document, onBalloon, out level));
                // The balloon's level comes back through the out parameter, here the Addition's
                // warning.
                Assert.Equal(GH_RuntimeMessageLevel.Warning, level);
                // The same corner passed without the zoom and offset conversion misses the
                // balloon, which gives null and Blank.
                Assert.Null(RuntimeMessageTooltipTranslator.FindBalloonTarget(widget, document, new Point((int)bounds.Right, (int)bounds.Top - 6), out level));
                Assert.Equal(GH_RuntimeMessageLevel.Blank, level);
                // A balloon whose object left the document gives none.
                Assert.Null(RuntimeMessageTooltipTranslator.FindBalloonTarget(widget, new GH_Document(), onBalloon, out level));
            }
        }
    }
}
