/*
 * Shows a window with the Chinese name, description and port notes of one Grasshopper canvas
 * object. UpdateTarget asks the catalog to resolve the object, falls back to its English name and
 * description when nothing resolves, and for components lists inputs, then outputs, through
 * AppendPorts. Every shown string passes through Mix, which picks English, Chinese or both by the
 * mode. The form owns its two fonts and disposes them with itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// The Chinese purpose and port notes of one canvas object, in the language mix of the mode.
    /// An object the catalog does not resolve is named as such and keeps its English text.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        /// <summary>
        /// Each form creates its own fonts, and Dispose releases them, so the controls that use
        /// them must not outlive the form.
        /// </summary>
        private readonly Font _titleFont = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold, GraphicsUnit.Point);
        private readonly Font _bodyFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Regular, GraphicsUnit.Point);
        private readonly Label _title;
        private readonly TextBox _body;

        public HelpForm()
        {
            Text = "电池中文说明 · " + Branding.ProductName;
            ClientSize = new Size(420, 520); MinimumSize = new Size(320, 300);
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            _body = new TextBox
            {
                Name = "Body", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = _bodyFont, TabStop = false
            };
            _title = new Label
            {
                Name = "Title", Dock = DockStyle.Top, AutoSize = false, Height = 40, Font = _titleFont, UseMnemonic = false,
                ForeColor = Color.FromArgb(26, 48, 39), TextAlign = ContentAlignment.MiddleLeft
            };
            // WinForms lays out docked controls from the last added to the first, so the title
            // takes its top strip before the body fills what is left; adding them in the other
            // order would let the body run under the title.
            Controls.Add(_body);
            Controls.Add(_title);
            Padding = new Padding(16, 10, 12, 10);
        }

        public void UpdateTarget(IGH_DocumentObject target, TranslationCatalog catalog, LocalizationMode mode)
        {
            // A null target leaves the previous title and text showing.
            if (target == null) return;
            // With no catalog the object is treated as unresolved, so the later port lookups never
            // run without a catalog.
            ComponentTranslation translation = catalog == null ? null : catalog.Resolve(target);
            var text = new StringBuilder();
            if (translation == null)
            {
                _title.Text = target.Name;
                text.AppendLine("中文词库未收录此对象，或它与词库记录的身份不符，因此保持英文原文。");
                text.AppendLine();
                text.AppendLine(target.Description);
                _body.Text = text.ToString();
                return;
            }

            // For example, in Bilingual mode with Chinese "点" and English "Point" the title reads
            // "点 · Point"; the target's own name stands in when the record has no English name.
            _title.Text = Mix(translation.ChineseName, translation.EnglishName ?? target.Name, mode, " · ");
            text.AppendLine(Mix(translation.Description, target.Description, mode, Environment.NewLine + "英文："));
            var component = target as IGH_Component;
            if (component != null)
            {
                AppendPorts(text, "输入", component.Params.Input, true, translation, catalog, mode);
                AppendPorts(text, "输出", component.Params.Output, false, translation, catalog, mode);
            }
            _body.Text = text.ToString();
        }

        private static void AppendPorts(StringBuilder text, string heading, IList<IGH_Param> parameters, bool input,
            ComponentTranslation translation, TranslationCatalog catalog, LocalizationMode mode)
        {
            // A component with no ports in this direction gets no heading and no blank line.
            if (parameters.Count == 0) return;
            text.AppendLine();
            text.AppendLine(mode == LocalizationMode.English ? (input ? "Inputs" : "Outputs") : heading + "端");
            for (int index = 0; index < parameters.Count; index++)
            {
                IGH_Param parameter = parameters[index];
                // The port's position is passed along with the parameter itself for the catalog's
                // lookup.
                PortTranslation port = catalog.ResolvePortTranslation(translation, parameter, input, index);
                string english = parameter.Name + " (" + parameter.NickName + ")";
                text.AppendLine("• " + Mix(port == null ? null : port.Chinese, english, mode, " · ")
                                + "：" + Mix(port == null ? null : port.Description, parameter.Description, mode, " / "));
            }
        }

        /// <summary>
        /// English mode, or no Chinese text, gives the English; Bilingual joins both; Chinese
        /// gives the Chinese.
        /// </summary>
        private static string Mix(string chinese, string english, LocalizationMode mode, string separator)
        {
            // Blank or whitespace-only Chinese counts as missing, so the English shows even in
            // Chinese mode.
            if (mode == LocalizationMode.English || string.IsNullOrWhiteSpace(chinese)) return english ?? string.Empty;
            if (mode == LocalizationMode.Bilingual && !string.IsNullOrWhiteSpace(english) && english != chinese)
                return chinese + separator + english;
            return chinese;
        }

        protected override void Dispose(bool disposing)
        {
            // The fonts are released after the base disposes the controls that use them, and only
            // on an explicit dispose.
            base.Dispose(disposing);
            if (!disposing) return;
            _titleFont.Dispose();
            _bodyFont.Dispose();
        }
    }
}
