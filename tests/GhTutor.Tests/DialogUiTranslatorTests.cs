/*
 * Drives the dialog translator over real Grasshopper dialogs, a value editor hosted in a context
 * menu, the number slider popup and look-alike classes. Each test checks control texts after each
 * Update, TranslateMenuControl, RestoreMenuControl and Restore call. Every test opens its windows
 * inside a TestHome scope and switches modes one after another. Each calls Restore in a finally
 * block, so translated texts and swapped objects cannot leak into the next test. The drawing
 * helpers render a combo item through the control's own owner-draw path and an expected item with
 * TextRenderer, and SamePixels compares the two pixel by pixel.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Elrivia.GhTutor;
using Grasshopper.GUI;
using Xunit;

/// <summary>
/// Grasshopper's dialogs through DialogUiTranslator.Update, as the authorized attach calls it.
/// </summary>
public class DialogUiTranslatorTests
{
    /// <summary>
    /// Takes one set of open dialogs through Chinese, Bilingual, English and Chinese again. This
    /// shows that each Update rewrites from the English texts rather than from the previous
    /// translation, and that Restore by itself brings the English back.
    /// </summary>
    [Fact]
    public void OpenDialogsTurnChineseBilingualAndBackToEnglish()
    {
        using (new TestHome())
        using (var log = new GH_DebugLogForm())
        using (var protect = new GH_LoadProtectDialog("Foo"))
        using (var properties = new GH_DocumentPropertiesEditor("a.gh"))
        {
            // Shown before the first Update, so the dialogs are open windows when it runs.
            log.Show();
            protect.Show();
            properties.Show();
            // The button references are taken once and reused. The later asserts therefore check
            // that the translator changed these same control instances rather than replacing them.
            Control load = protect.Controls["ButtonLoad"], ok = properties.Controls["btnOK"];
            try
            {
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                Assert.Equal("Grasshopper 调试日志", log.Text);
                Assert.Equal("Grasshopper 插件加载保护", protect.Text);
                // The plug-in name given to the constructor is carried into the translated button
                // text, so this text is a pattern that keeps the name, not a fixed string.
                Assert.Equal("仅本次加载 Foo.gha", load.Text);
                Assert.Equal("文档属性：a.gh", properties.Text);

                // Bilingual puts the Chinese first and the English after a middle dot, here for
                // both the window title and the OK button.
                DialogUiTranslator.Update(LocalizationMode.Bilingual);
                Assert.Equal("Grasshopper 调试日志 · Grasshopper Debug Log", log.Text);
                Assert.Equal("确定 · OK", ok.Text);

                // English mode puts the original texts back, including those built from the
                // plug-in name and the file name.
                DialogUiTranslator.Update(LocalizationMode.English);
                Assert.Equal("Grasshopper Debug Log", log.Text);
                Assert.Equal("Load Foo.gha this time", load.Text);
                Assert.Equal("Properties for a.gh", properties.Text);

                // Translating once more and then calling Restore shows that Restore alone, without
                // an English Update, returns both the OK button and the protect dialog's title.
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                Assert.Equal("确定", ok.Text);
                DialogUiTranslator.Restore();
                Assert.Equal("OK", ok.Text);
                Assert.Equal("Grasshopper Plug-in Load Protection", protect.Text);
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// A numeric value editor is hosted in a context menu, as the canvas hosts it, and is
    /// translated through TranslateMenuControl. The test covers a scroller prefix, a button text
    /// and a tooltip held by the editor.
    /// </summary>
    [Fact]
    public void ValueEditorInCanvasContextMenuTranslatesAndRestores()
    {
        using (new TestHome())
        using (var menu = new ContextMenuStrip())
        {
            var editor = new GH_NumericScrollerValueEditor();
            menu.Items.Add(new ToolStripControlHost(editor));
            var scroller = (GH_DigitScroller)editor.Controls["_scroller"];
            Control set = editor.Controls["_set"];
            // The editor's tooltip component is a private field, read by reflection so the test
            // can ask for the text it shows over the scroller.
            var tips = (ToolTip)typeof(GH_NumericScrollerValueEditor)
                .GetField("_tips", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(editor);
            try
            {
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                // TranslateMenuControl returns true for this editor, unlike the look-alike editor
                // that is declined further down.
                Assert.True(DialogUiTranslator.TranslateMenuControl(editor, LocalizationMode.Chinese));
                Assert.Equal("数值：", scroller.Prefix);
                Assert.Equal("设置数值", set.Text);
                Assert.Equal("拖动数字即可修改数值。", tips.GetToolTip(scroller));

                // A second call with another mode renders again from the English: the set button
                // becomes the Chinese text followed by the English after a middle dot.
                DialogUiTranslator.TranslateMenuControl(editor, LocalizationMode.Bilingual);
                Assert.Equal("设置数值 · Set value", set.Text);

                // RestoreMenuControl puts back all three English values: the prefix, the button
                // text and the tooltip.
                DialogUiTranslator.RestoreMenuControl(editor);
                Assert.Equal("Value: ", scroller.Prefix);
                Assert.Equal("Set value", set.Text);
                Assert.Equal("Drag the digits to change the value.", tips.GetToolTip(scroller));

                // The editor is translated again and then switched by a global Update to English.
                // This shows that the menu control follows the global switch too, not only
                // RestoreMenuControl.
                DialogUiTranslator.TranslateMenuControl(editor, LocalizationMode.Chinese);
                DialogUiTranslator.Update(LocalizationMode.English);
                Assert.Equal("Set value", set.Text);
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// The grip-style combo is switched to owner drawing, so its items can be painted in Chinese
    /// while the item list and the selection keep their English strings.
    /// </summary>
    [Fact]
    public void SliderPopupComboIsDrawnInChineseWhileItsItemsStayEnglish()
    {
        using (new TestHome())
        using (var popup = new GH_NumberSliderPopup())
        {
            popup.Show();
            var combo = (ComboBox)popup.Controls["cmbGripStyle"];
            try
            {
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                // OwnerDrawFixed shows that the drawing has been taken over. The items and the
                // selected item are unchanged, so any code reading them still gets English.
                Assert.Equal(DrawMode.OwnerDrawFixed, combo.DrawMode);
                Assert.Equal(new[] { "Simple", "Shape", "Text Only" }, combo.Items.Cast<string>());
                Assert.Equal("Simple", combo.SelectedItem);
                // Item 1 is "Shape". Its drawn pixels must equal the Chinese text drawn the way
                // Expected draws it, and must differ from the English, so the translation exists
                // only in the painting.
                using (Bitmap drawn = DrawItem(combo, 1), chinese = Expected(combo, "形状"), english = Expected(combo, "Shape"))
                {
                    Assert.True(SamePixels(drawn, chinese));
                    Assert.False(SamePixels(drawn, english));
                }

                // English mode hands the drawing back to the control.
                DialogUiTranslator.Update(LocalizationMode.English);
                Assert.Equal(DrawMode.Normal, combo.DrawMode);
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// For captions, ChineseBilingual behaves like Bilingual and ChineseOnly like Chinese. Only
    /// ChineseOnly replaces the rounding icon field, and Off restores both the caption and the
    /// icon.
    /// </summary>
    [Fact]
    public void ModesComposeCaptionsAndOnlyChineseSwapsTheRoundingIcons()
    {
        using (new TestHome())
        using (var popup = new GH_NumberSliderPopup())
        {
            popup.Show();
            FieldInfo field = typeof(GH_NumberSliderPopup).GetField("m_iconR", BindingFlags.Instance | BindingFlags.NonPublic);
            // The original icon object is kept so that Assert.Same can check that the very
            // instance is put back, not an equal copy.
            object original = field.GetValue(popup);
            Control rounding = popup.Controls["lblRounding"];
            try
            {
                DialogUiTranslator.Update(LocalizationMode.ChineseBilingual);
                Assert.Equal("取整方式 · Rounding", rounding.Text);
                // Bilingual leaves the host's icon object in place.
                Assert.Same(original, field.GetValue(popup));

                DialogUiTranslator.Update(LocalizationMode.ChineseOnly);
                Assert.Equal("取整方式", rounding.Text);
                // ChineseOnly puts a different object into the field.
                Assert.NotSame(original, field.GetValue(popup));

                // Off restores the English caption and the original icon instance.
                DialogUiTranslator.Update(LocalizationMode.Off);
                Assert.Equal("Rounding", rounding.Text);
                Assert.Same(original, field.GetValue(popup));
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// These classes have the full names of host types but are declared in this test assembly, so
    /// they must be declined. Each Translate call returns false and each text stays as its
    /// constructor set it.
    /// </summary>
    [Fact]
    public void LookalikesFromOtherAssembliesAreDeclined()
    {
        using (new TestHome())
        using (var multiSave = new Grasshopper.GUI.GH_MultiDocSave())
        using (var chart = new LunchBox.form_Chart())
        using (var knob = new Grasshopper.GUI.GH_ControlKnobValueEditor())
        {
            // Both forms are shown so they are open during the global Update; the text asserts
            // below show that it left them alone as well.
            multiSave.Show();
            chart.Show();
            try
            {
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                Assert.False(DialogUiTranslator.TranslateForm(multiSave, LocalizationMode.Chinese));
                Assert.False(DialogUiTranslator.TranslateForm(chart, LocalizationMode.Chinese));
                Assert.False(DialogUiTranslator.TranslateMenuControl(knob, LocalizationMode.Chinese));
                Assert.Equal("Grasshopper multi-save", multiSave.Text);
                Assert.Equal("Cancel", chart.Controls[0].Text);
                Assert.Equal("Close", knob.Controls[0].Text);
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// A dialog that was translated and then closed still gets its English back on the next Update,
    /// even though it has been disposed by then.
    /// </summary>
    [Fact]
    public void ClosedDialogGetsItsEnglishBackOnTheNextPass()
    {
        using (new TestHome())
        {
            // Not in a using block: calling Close on a shown, non-modal form disposes it, as
            // asserted below.
            var properties = new GH_DocumentPropertiesEditor("a.gh");
            properties.Show();
            Control ok = properties.Controls["btnOK"];
            try
            {
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                Assert.Equal("确定", ok.Text);
                properties.Close();
                Assert.True(properties.IsDisposed);

                // The next Update, even in Chinese, writes the English back into the disposed
                // dialog's controls instead of translating them.
                DialogUiTranslator.Update(LocalizationMode.Chinese);
                Assert.Equal("OK", ok.Text);
                Assert.Equal("Properties for a.gh", properties.Text);
            }
            finally { DialogUiTranslator.Restore(); }
        }
    }

    /// <summary>
    /// Renders one combo item through the control's own owner-draw path. Invoking the protected
    /// OnDrawItem raises DrawItem, so whatever handler the translator attached paints into the 140
    /// by 20 bitmap.
    /// </summary>
    private static Bitmap DrawItem(ComboBox combo, int index)
    {
        var bitmap = new Bitmap(140, 20);
        using (Graphics graphics = Graphics.FromImage(bitmap))
            typeof(ComboBox).GetMethod("OnDrawItem", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(combo,
                new object[] { new DrawItemEventArgs(graphics, combo.Font, new Rectangle(0, 0, 140, 20), index, DrawItemState.None) });
        return bitmap;
    }

    /// <summary>
    /// Draws what the translated item should look like: the item's default background, then the
    /// text vertically centred, cut with an ellipsis and with no ampersand prefix, in the combo's
    /// font and the item's fore colour.
    /// </summary>
    private static Bitmap Expected(ComboBox combo, string text)
    {
        var bitmap = new Bitmap(140, 20);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            // Index 0 with no state flags. The background and fore colours depend on the state and
            // not on the index, so this matches item 1 drawn with DrawItemState.None.
            var args = new DrawItemEventArgs(graphics, combo.Font, new Rectangle(0, 0, 140, 20), 0, DrawItemState.None);
            args.DrawBackground();
            TextRenderer.DrawText(graphics, text, combo.Font, args.Bounds, args.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
        return bitmap;
    }

    /// <summary>
    /// Compares pixel by pixel over the first bitmap's size and returns false at the first
    /// difference. The settings tests in RuntimeJobsTests use it too.
    /// </summary>
    internal static bool SamePixels(Bitmap first, Bitmap second)
    {
        for (int y = 0; y < first.Height; y++)
            for (int x = 0; x < first.Width; x++)
                if (first.GetPixel(x, y) != second.GetPixel(x, y)) return false;
        return true;
    }
}

// Look-alikes: the full names of a Grasshopper dialog, a Grasshopper value editor and a LunchBox
// chart dialog, declared in the test assembly rather than in Grasshopper or LunchBox.gha.
namespace Grasshopper.GUI
{
    /// <summary>
    /// Has the same full name as a host dialog but is declared here, so only its assembly tells it
    /// apart.
    /// </summary>
    internal class GH_MultiDocSave : Form
    {
        public GH_MultiDocSave() { Text = "Grasshopper multi-save"; }
    }

    /// <summary>
    /// A value-editor look-alike: its Close button must keep its English text.
    /// </summary>
    internal class GH_ControlKnobValueEditor : UserControl
    {
        private readonly Button _close = new Button { Text = "Close" };
        public GH_ControlKnobValueEditor() { Controls.Add(_close); }
    }
}

namespace LunchBox
{
    /// <summary>
    /// Has the same full name as another plug-in's chart form; its Cancel button must keep its
    /// English text.
    /// </summary>
    internal class form_Chart : Form
    {
        private readonly Button _cancel = new Button { Text = "Cancel" };
        public form_Chart() { Controls.Add(_cancel); }
    }
}
