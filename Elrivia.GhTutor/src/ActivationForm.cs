/*
 * Shows the machine's request code with a copy button and takes the licence code pasted below it.
 * Activate hands the trimmed code to ActivationService.SaveToken. A thrown exception becomes the
 * red status text, while success raises LicenseAccepted and closes the form. The status label is
 * shared by the copy confirmation and by refusals, so each path sets its own colour.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Elrivia.GhTutor.Licensing;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Shows this machine's request code and installs the licence code the teacher issues. The
    /// code is checked only by ActivationService.SaveToken; a refusal is shown and the form stays
    /// open.
    /// </summary>
    internal sealed class ActivationForm : OwnedFontForm
    {
        /// <summary>
        /// Filled once from GetMachineRequestCode when the form is built, and only read after that.
        /// </summary>
        private readonly TextBox _requestCode;
        private readonly TextBox _licenseCode;
        private readonly Label _status;

        /// <summary>
        /// Raised only after SaveToken returns without throwing, just before the form closes.
        /// </summary>
        public event EventHandler LicenseAccepted;

        public ActivationForm()
        {
            Text = "输入授权码 · " + Branding.ProductName;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 360); MinimumSize = new Size(500, 360);
            MaximizeBox = false; ShowInTaskbar = false;
            BackColor = Color.White;
            Font = OwnFont(10f, FontStyle.Regular);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(22, 18, 22, 18) };
            Controls.Add(panel);
            AddText(panel, "1. 把本机申请码发给老师（" + Branding.WeChat + "）：", OwnFont(10f, FontStyle.Bold), Color.FromArgb(26, 48, 39));
            var requestRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
            _requestCode = new TextBox { Name = "RequestCode", ReadOnly = true, Width = 380, Text = ActivationService.GetMachineRequestCode() };
            var copy = new Button { Name = "CopyRequestCode", Text = "复制", AutoSize = true };
            copy.Click += delegate { CopyRequestCode(); };
            requestRow.Controls.Add(_requestCode); requestRow.Controls.Add(copy);
            panel.Controls.Add(requestRow);
            AddText(panel, "2. 粘贴老师发来的授权码：", OwnFont(10f, FontStyle.Bold), Color.FromArgb(26, 48, 39));
            _licenseCode = new TextBox { Name = "LicenseCode", Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(500, 120), Margin = new Padding(0, 0, 0, 10) };
            panel.Controls.Add(_licenseCode);
            // UseMnemonic is off so an ampersand in an exception message shows as written. A zero
            // maximum height with width 500 makes long messages wrap downwards.
            _status = new Label { Name = "Status", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Color.FromArgb(190, 40, 30), Margin = new Padding(0, 0, 0, 10), UseMnemonic = false };
            panel.Controls.Add(_status);
            var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var activate = new Button { Name = "Activate", Text = "激活", AutoSize = true, Padding = new Padding(14, 4, 14, 4) };
            // The text is read at click time, not when the handler is attached.
            activate.Click += delegate { Accept(_licenseCode.Text); };
            var cancel = new Button { Text = "关闭", AutoSize = true, Padding = new Padding(14, 4, 14, 4) };
            cancel.Click += delegate { Close(); };
            buttons.Controls.Add(activate); buttons.Controls.Add(cancel);
            panel.Controls.Add(buttons);
            // Esc closes the form without raising LicenseAccepted.
            CancelButton = cancel;
            // Focus starts in the licence box, so a paste goes straight there.
            ActiveControl = _licenseCode;
        }

        private void CopyRequestCode()
        {
            try
            {
                Clipboard.SetText(_requestCode.Text);
                // Green marks success here. A later refusal sets red again.
                _status.ForeColor = Color.FromArgb(20, 125, 82);
                _status.Text = "本机申请码已复制。";
            }
            catch
            {
                // The clipboard can be held by another process; the code is then selected for a
                // manual copy.
                _requestCode.Focus();
                _requestCode.SelectAll();
            }
        }

        private void Accept(string token)
        {
            // Blank or whitespace-only input is refused here and never reaches SaveToken.
            if (string.IsNullOrWhiteSpace(token))
            {
                ShowRefusal("请先粘贴授权码。");
                return;
            }
            try
            {
                // Trimming drops the spaces and line breaks a paste often carries, so "  ABC\r\n"
                // is saved as "ABC".
                ActivationService.SaveToken(token.Trim());
            }
            catch (Exception exception)
            {
                // Any exception counts as a refusal; its message is shown and the form stays open
                // for another try.
                ShowRefusal(exception.Message);
                return;
            }
            LicenseAccepted?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void ShowRefusal(string message)
        {
            // Reset to red because an earlier copy may have turned the label green.
            _status.ForeColor = Color.FromArgb(190, 40, 30);
            _status.Text = "授权码未通过：" + message;
        }
    }
}
