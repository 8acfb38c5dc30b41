// Stand-in for Grasshopper 8's preferences window (Grasshopper.GUI.GH_SettingsGUI), a CAD host's
// plug-in that is not rebuilt: a few settings frontends, each a control in a group box, under
// categories whose names the window paints itself. Not the real host; only the members the
// plug-in reads, with their English texts.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.SettingsControls;

namespace Grasshopper.GUI
{
    /// <summary>A setting of the preferences window: its name, its category and the control that edits it.</summary>
    public partial interface IGH_SettingFrontend
    {
        string Category { get; }
        string Name { get; }
        Control SettingsControl();
    }

    public partial class GH_MessagesWidgetSettingsUI : IGH_SettingFrontend
    {
        public string Category { get { return "Widgets"; } }
        public string Name { get { return "Messages"; } }
        public Control SettingsControl() { return new GH_MessageWidgetFrontEnd(); }
    }

    public partial class GH_CompassWidgetSettingsUI : IGH_SettingFrontend
    {
        public string Category { get { return "Widgets"; } }
        public string Name { get { return "Compass"; } }
        public Control SettingsControl() { return new GH_CompassWidgetFrontEnd(); }
    }

    public partial class GH_SolverSettingsUI : IGH_SettingFrontend
    {
        public string Category { get { return "Solver"; } }
        public string Name { get { return "Solver"; } }
        public Control SettingsControl() { return new GH_SolverSettings_FrontEnd(); }
    }

    /// <summary>
    /// Categories listed on the left, painted by PanelCategories; the settings of the active
    /// category on the right, each in a group box titled with its name.
    /// </summary>
    public partial class GH_SettingsGUI : Form
    {
        private readonly List<Setting> m_settings = new List<Setting>();
        private readonly List<Category> m_categories = new List<Category>();
        private Category m_activeCategory, m_hoverCategory;
        private readonly Panel PanelCategories = new Panel { Name = "PanelCategories", Dock = DockStyle.Left, Width = 150 };
        private readonly Button btnOK = new Button { Name = "btnOK", Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };

        private sealed class Setting
        {
            public IGH_SettingFrontend m_setting;
            public GroupBox m_group;
            public Control m_control;
        }

        private sealed class Category
        {
            public string Name { get; set; }
            public Rectangle Bounds { get; set; }
            public Rectangle NameBox { get; set; }
        }

        public GH_SettingsGUI()
        {
            Text = "Grasshopper Settings";
            ClientSize = new Size(520, 360);
            // Only these three settings pages are built here, in this fixed order. Grasshopper's
            // settings window instead gathers every IGH_SettingFrontend it finds in the loaded
            // assemblies, so plug-ins can add pages and categories of their own.
            foreach (IGH_SettingFrontend frontend in new IGH_SettingFrontend[] { new GH_MessagesWidgetSettingsUI(), new GH_CompassWidgetSettingsUI(), new GH_SolverSettingsUI() })
            {
                Control control = frontend.SettingsControl();
                control.Dock = DockStyle.Fill;
                GroupBox group = new GroupBox { Text = frontend.Name, Dock = DockStyle.Top, Height = control.Height + 24 };
                group.Controls.Add(control);
                m_settings.Add(new Setting { m_setting = frontend, m_group = group, m_control = control });
                if (m_categories.Exists(category => category.Name == frontend.Category)) continue;
                Rectangle bounds = new Rectangle(8, 8 + m_categories.Count * 22, 134, 20);
                m_categories.Add(new Category { Name = frontend.Category, Bounds = bounds, NameBox = Rectangle.Inflate(bounds, -6, 0) });
            }
            PanelCategories.Paint += PaintCategories;
            PanelCategories.MouseMove += delegate(object sender, MouseEventArgs e) { Category hover = CategoryAt(e.Location); if (hover != m_hoverCategory) { m_hoverCategory = hover; PanelCategories.Invalidate(); } };
            PanelCategories.MouseLeave += delegate { m_hoverCategory = null; PanelCategories.Invalidate(); };
            PanelCategories.MouseClick += delegate(object sender, MouseEventArgs e) { Category clicked = CategoryAt(e.Location); if (clicked != null) ShowCategory(clicked); };
            btnOK.Click += delegate { Close(); };
            // Docked to the top, the first added stands lowest, so the settings go in reverse.
            for (int index = m_settings.Count - 1; index >= 0; index--) Controls.Add(m_settings[index].m_group);
            Controls.AddRange(new Control[] { PanelCategories, btnOK });
            AcceptButton = btnOK;
            ShowCategory(m_categories[0]);
        }

        private Category CategoryAt(Point point) { return m_categories.Find(category => category.Bounds.Contains(point)); }

        private void ShowCategory(Category category)
        {
            m_activeCategory = category;
            foreach (Setting setting in m_settings) setting.m_group.Visible = setting.m_setting.Category == category.Name;
            PanelCategories.Invalidate();
        }

        private void PaintCategories(object sender, PaintEventArgs e)
        {
            foreach (Category category in m_categories)
            {
                if (category == m_activeCategory) GH_GraphicsUtil.DentHorizontal(e.Graphics, category.Bounds);
                if (category == m_hoverCategory)
                {
                    Rectangle pill = Rectangle.Inflate(category.Bounds, 5, 0);
                    pill.Height -= 1;
                    using (Brush fill = GH_GraphicsUtil.HighlightBrush()) e.Graphics.FillRectangle(fill, pill);
                    using (Pen pen = GH_GraphicsUtil.HighlightPen()) e.Graphics.DrawRectangle(pen, pill);
                }
                TextRenderer.DrawText(e.Graphics, category.Name, Font, category.NameBox, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        /// <summary>Adds a check box under the owner's other controls.</summary>
        internal static CheckBox Check(Control owner, string name, string text)
        {
            CheckBox check = new CheckBox { Name = name, Text = text, Bounds = new Rectangle(8, 4 + owner.Controls.Count * 24, 300, 22) };
            owner.Controls.Add(check);
            owner.Height = check.Bottom + 4;
            return check;
        }
    }
}

namespace Grasshopper.GUI.SettingsControls
{
    using Grasshopper.GUI;

    public partial class GH_MessageWidgetFrontEnd : UserControl
    {
        private readonly CheckBox checkShow;
        public GH_MessageWidgetFrontEnd() { checkShow = GH_SettingsGUI.Check(this, "checkShow", "Show Messages widget"); }
    }

    public partial class GH_CompassWidgetFrontEnd : UserControl
    {
        private readonly CheckBox checkShow, checkDrawObjects, checkDrawSelected;

        public GH_CompassWidgetFrontEnd()
        {
            checkShow = GH_SettingsGUI.Check(this, "checkShow", "Show Compass widget");
            checkDrawObjects = GH_SettingsGUI.Check(this, "checkDrawObjects", "Draw object bubbles");
            checkDrawSelected = GH_SettingsGUI.Check(this, "checkDrawSelected", "Only draw selected objects");
        }
    }

    public partial class GH_SolverSettings_FrontEnd : UserControl
    {
        private readonly CheckBox checkEnableSolver, checkSolverUndo;

        public GH_SolverSettings_FrontEnd()
        {
            checkEnableSolver = GH_SettingsGUI.Check(this, "checkEnableSolver", "Enable Solver");
            checkSolverUndo = GH_SettingsGUI.Check(this, "checkSolverUndo", "Solver Undo");
        }
    }
}
