using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// The plug-in's plain text windows (about, activation): fonts made for the window are
    /// released with it, and text lines wrap inside the window's flow panel.
    /// </summary>
    internal abstract class OwnedFontForm : Form
    {
        private readonly List<Font> _fonts = new List<Font>();

        protected Font OwnFont(float size, FontStyle style)
        {
            var font = new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
            _fonts.Add(font); return font;
        }

        protected static void AddText(Control parent, string text, Font font, Color color)
        {
            parent.Controls.Add(new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 14), UseMnemonic = false });
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposing) return;
            foreach (var font in _fonts) font.Dispose();
            _fonts.Clear();
        }
    }
}
