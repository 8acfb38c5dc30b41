// Stand-in for Grasshopper 8: a few of Grasshopper's own dialogs and the value editor it hosts in
// a parameter's context menu, as plain Windows Forms with the English captions the plug-in's
// dialog translator reads. Not the real host; only what the plug-in calls or reads by name.
using System.Drawing;
using System.Windows.Forms;

namespace Grasshopper.GUI
{
    /// <summary>The debug log window: a read-only text box under its title.</summary>
    public partial class GH_DebugLogForm : Form
    {
        private readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

        public GH_DebugLogForm()
        {
            Text = "Grasshopper Debug Log";
            Controls.Add(_log);
        }

        public void Append(string line)
        {
            _log.AppendText(line + "\r\n");
        }
    }

    /// <summary>Asks whether a load-protected plug-in may load this time, always or not at all.</summary>
    public partial class GH_LoadProtectDialog : Form
    {
        private readonly string m_name;
        private readonly Label InfoLabel;
        private readonly Button ButtonLoadAlways, ButtonLoad, ButtonOmit;

        public GH_LoadProtectDialog(string name)
        {
            m_name = name;
            Text = "Grasshopper Plug-in Load Protection";
            ClientSize = new Size(460, 230);
            InfoLabel = new Label { Name = "InfoLabel", Bounds = new Rectangle(12, 12, 436, 100),
                Text = string.Format("The plug-in {0}.gha has been load protected. This means your permission is required in order to load this plug-in.\r\n\r\n" +
                    "If you do not allow the plug-in to load, then none of the components defined in this plug-in will be available for the duration of this session.", name) };
            ButtonLoadAlways = AddButton("ButtonLoadAlways", "Load " + name + ".gha and don't ask again", 120, DialogResult.Yes);
            ButtonLoad = AddButton("ButtonLoad", "Load " + name + ".gha this time", 155, DialogResult.OK);
            ButtonOmit = AddButton("ButtonOmit", "Do not load " + name + ".gha this time", 190, DialogResult.No);
            Controls.Add(InfoLabel);
        }

        private Button AddButton(string name, string text, int top, DialogResult result)
        {
            Button button = new Button { Name = name, Text = text, Bounds = new Rectangle(12, top, 436, 28), DialogResult = result };
            Controls.Add(button);
            return button;
        }
    }

    /// <summary>The document's properties: its name, copyright and description, confirmed or cancelled.</summary>
    public partial class GH_DocumentPropertiesEditor : Form
    {
        private readonly Label blProjectName = new Label { Name = "blProjectName", Text = "Name", Location = new Point(12, 12), AutoSize = true };
        private readonly Label Label1 = new Label { Name = "Label1", Text = "Copyright", Location = new Point(12, 40), AutoSize = true };
        private readonly Label Label2 = new Label { Name = "Label2", Text = "Description", Location = new Point(12, 68), AutoSize = true };
        private readonly Button btnOK = new Button { Name = "btnOK", Text = "OK", Bounds = new Rectangle(164, 110, 95, 26), DialogResult = DialogResult.OK };
        private readonly Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Bounds = new Rectangle(263, 110, 95, 26), DialogResult = DialogResult.Cancel };

        public GH_DocumentPropertiesEditor(string fileName)
        {
            Text = "Properties for " + fileName;
            ClientSize = new Size(370, 146);
            Controls.AddRange(new Control[] { blProjectName, Label1, Label2, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            btnOK.Click += delegate { Close(); };
            btnCancel.Click += delegate { Close(); };
        }
    }

    /// <summary>
    /// The number slider's popup: the grip style combo and the four rounding icons (real,
    /// integer, even, odd numbers), each drawn from its own bitmap field.
    /// </summary>
    public partial class GH_NumberSliderPopup : Form
    {
        private readonly Label lblGrip = new Label { Name = "lblGrip", Text = "Grip", Location = new Point(12, 14), AutoSize = true };
        private readonly ComboBox cmbGripStyle = new ComboBox { Name = "cmbGripStyle", DropDownStyle = ComboBoxStyle.DropDownList, Bounds = new Rectangle(138, 10, 140, 22) };
        private readonly Label lblRounding = new Label { Name = "lblRounding", Text = "Rounding", Location = new Point(12, 46), AutoSize = true };
        private Bitmap m_iconR = Icon("R"), m_iconN = Icon("N"), m_iconE = Icon("E"), m_iconO = Icon("O");

        public GH_NumberSliderPopup()
        {
            Text = "Number Slider";
            ClientSize = new Size(290, 76);
            cmbGripStyle.Items.AddRange(new object[] { "Simple", "Shape", "Text Only" });
            cmbGripStyle.SelectedIndex = 0;
            Controls.AddRange(new Control[] { lblGrip, cmbGripStyle, lblRounding });
        }

        private static Bitmap Icon(string letter)
        {
            Bitmap icon = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(icon))
            using (Font font = new Font(FontFamily.GenericSansSerif, 9f, FontStyle.Bold, GraphicsUnit.Pixel))
                graphics.DrawString(letter, font, Brushes.Black, 3f, 2f);
            return icon;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Bitmap[] icons = { m_iconR, m_iconN, m_iconE, m_iconO };
            for (int index = 0; index < icons.Length; index++) e.Graphics.DrawImage(icons[index], 138 + index * 20, 46);
        }
    }

    /// <summary>A numeric text with a caption before it and a unit after it.</summary>
    public partial class GH_DigitScroller : Control
    {
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public decimal Value { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Prefix + Value + Suffix, Font, ClientRectangle, ForeColor, TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>The number editor a parameter hosts in its context menu.</summary>
    public partial class GH_NumericScrollerValueEditor : UserControl
    {
        private readonly GH_DigitScroller _scroller = new GH_DigitScroller { Name = "_scroller", Prefix = "Value: ", Bounds = new Rectangle(0, 0, 160, 20) };
        private readonly Button _set = new Button { Name = "_set", Text = "Set value", Bounds = new Rectangle(164, 0, 76, 20) };
        private readonly ToolTip _tips = new ToolTip();

        public GH_NumericScrollerValueEditor()
        {
            Size = new Size(240, 20);
            Controls.AddRange(new Control[] { _scroller, _set });
            _tips.SetToolTip(_scroller, "Drag the digits to change the value.");
        }

        public decimal Value
        {
            get { return _scroller.Value; }
            set { _scroller.Value = value; }
        }
    }
}
