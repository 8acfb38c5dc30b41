/*
 * Builds a fixed-size dialog, centred on its parent, that stacks the product name, slogan, contact
 * and version in one column, closed by a single button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    /// <summary>The product, the teacher's line and contact, and the version.</summary>
    internal sealed class AboutForm : OwnedFontForm
    {
        public AboutForm()
        {
            Text = "关于 · " + Branding.ProductName;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(480, 240);
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White;
            Font = OwnFont(10f, FontStyle.Regular);
            // WrapContents false keeps every line in one top-down column, so long text does not
            // start a second column.
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(26, 22, 26, 22) };
            Controls.Add(panel);
            AddText(panel, Branding.ProductName, OwnFont(15f, FontStyle.Bold), Color.FromArgb(26, 48, 39));
            AddText(panel, Branding.Slogan, OwnFont(10.5f, FontStyle.Bold), Color.FromArgb(20, 125, 82));
            AddText(panel, "微信：" + Branding.WeChat, Font, Color.FromArgb(40, 60, 52));
            AddText(panel, "版本：" + Branding.Version, Font, Color.FromArgb(65, 75, 70));
            var close = new Button { Text = "确定", AutoSize = true, Padding = new Padding(14, 4, 14, 4), DialogResult = DialogResult.OK };
            // The one button is both AcceptButton and CancelButton, so Enter and Esc alike close
            // the dialog with DialogResult.OK.
            panel.Controls.Add(close); AcceptButton = close; CancelButton = close;
        }
    }
}
