// Stand-in for Grasshopper 8 (Grasshopper.GUI.Ribbon), a CAD host's plug-in that is not rebuilt:
// the ribbon shows a tab a category and a panel a subcategory of the loaded objects; a click on
// a panel bar opens its dropdown. Names are painted from NameFull (m_nameFull) and Name.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper.GUI.Ribbon
{
    public partial class GH_Ribbon : Control
    {
        private const int TabHeight = 20, PanelHeight = 52, BarHeight = 14;
        private readonly GH_TooltipComponent _GH_Tooltip;
        private readonly Timer _hover = new Timer { Interval = 500 };
        private Point _hoverPoint;

        public GH_Ribbon()
        {
            Height = TabHeight + PanelHeight;
            DoubleBuffered = true;
            Tabs = new List<GH_RibbonTab>();
            _GH_Tooltip = new GH_TooltipComponent(this);
            _hover.Tick += delegate { _hover.Stop(); ShowTooltip(_hoverPoint); };
        }

        public List<GH_RibbonTab> Tabs { get; private set; }
        public GH_RibbonTab ActiveTab { get; set; }

        /// <summary>Builds the tabs and panels from the component server's proxies.</summary>
        internal void Populate()
        {
            Tabs.Clear();
            if (!Instances.IsComponentServer) return;
            // Every proxy gets a cell here in the order the server lists them, including objects
            // Grasshopper's ribbon leaves out because their exposure is hidden or they are
            // obsolete.
            foreach (IGH_ObjectProxy proxy in Instances.ComponentServer.ObjectProxies)
            {
                GH_RibbonTab tab = Tabs.Find(t => t.NameFull == proxy.Desc.Category);
                if (tab == null) Tabs.Add(tab = new GH_RibbonTab(proxy.Desc.Category));
                GH_RibbonPanel panel = tab.Panels.Find(p => p.Name == proxy.Desc.SubCategory);
                if (panel == null) tab.Panels.Add(panel = new GH_RibbonPanel { Name = proxy.Desc.SubCategory });
                panel.AllItems.Add(new GH_RibbonItem(proxy));
            }
            ActiveTab = Tabs.Count == 0 ? null : Tabs[0];
            Invalidate();
        }

        /// <summary>
        /// The ribbon paints each item as a framed text cell holding this label, and the dropdown
        /// lists items by name; Grasshopper's ribbon and dropdowns show each object's icon instead.
        /// </summary>
        private static string Label(IGH_ObjectProxy proxy) { return string.IsNullOrEmpty(proxy.Desc.NickName) ? proxy.Desc.Name : proxy.Desc.NickName; }

        private Rectangle TabRegion(int index)
        {
            int x = 4;
            for (int i = 0; i < index; i++) x += TextRenderer.MeasureText(Tabs[i].NameFull, Font).Width + 12;
            return new Rectangle(x, 0, TextRenderer.MeasureText(Tabs[index].NameFull, Font).Width + 12, TabHeight);
        }

        private GH_RibbonTab TabAtPoint(Point point)
        {
            for (int i = 0; i < Tabs.Count; i++) if (TabRegion(i).Contains(point)) return Tabs[i];
            return null;
        }

        /// <summary>Panels side by side under the tabs, a cell an item, the panel's name on its bar.</summary>
        private void LayoutPanels()
        {
            if (ActiveTab == null) return;
            int x = 4;
            foreach (GH_RibbonPanel panel in ActiveTab.Panels)
            {
                int itemX = x + 2;
                foreach (GH_RibbonItem item in panel.AllItems)
                {
                    item.Bounds = new Rectangle(itemX, TabHeight + 4, Math.Max(28, TextRenderer.MeasureText(Label(item.Proxy), Font).Width + 6), PanelHeight - BarHeight - 8);
                    itemX = item.Bounds.Right + 2;
                }
                int width = Math.Max(itemX - x, TextRenderer.MeasureText(panel.Name, Font).Width + 8);
                panel.Bounds = new Rectangle(x, TabHeight, width, PanelHeight);
                x = panel.Bounds.Right + 6;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            for (int i = 0; i < Tabs.Count; i++)
            {
                Rectangle region = TabRegion(i);
                if (Tabs[i] == ActiveTab) e.Graphics.FillRectangle(SystemBrushes.ControlLightLight, region);
                TextRenderer.DrawText(e.Graphics, Tabs[i].NameFull, Font, region, Color.Black);
            }
            LayoutPanels();
            if (ActiveTab == null) return;
            foreach (GH_RibbonPanel panel in ActiveTab.Panels)
            {
                e.Graphics.DrawRectangle(SystemPens.ControlDark, panel.Bounds);
                foreach (GH_RibbonItem item in panel.VisibleItems)
                {
                    e.Graphics.DrawRectangle(SystemPens.ControlDarkDark, item.Bounds);
                    TextRenderer.DrawText(e.Graphics, Label(item.Proxy), Font, item.Bounds, Color.Black);
                }
                TextRenderer.DrawText(e.Graphics, panel.Name, Font, panel.PanelBarRegion(), Color.DimGray);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            GH_RibbonTab tab = TabAtPoint(e.Location);
            if (tab != null) { ActiveTab = tab; Invalidate(); return; }
            if (ActiveTab == null) return;
            foreach (GH_RibbonPanel panel in ActiveTab.Panels)
                if (panel.PanelBarRegion().Contains(e.Location))
                    new GH_RibbonDropdown(panel).Show(FindForm());
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hoverPoint = e.Location;
            _hover.Stop();
            _hover.Start();
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover.Stop(); }

        /// <summary>A tab's full name, a panel's name, or an item's name and description.</summary>
        private void ShowTooltip(Point point)
        {
            GH_TooltipDisplayEventArgs args = new GH_TooltipDisplayEventArgs { Point = point };
            GH_RibbonTab tab = TabAtPoint(point);
            if (tab != null) { args.Title = tab.NameFull; args.Text = tab.Panels.Count + " panels"; }
            else if (ActiveTab != null)
            {
                foreach (GH_RibbonPanel panel in ActiveTab.Panels)
                {
                    if (panel.PanelBarRegion().Contains(point)) { args.Title = panel.Name; args.Text = "Click to show all " + panel.AllItems.Count + " objects"; break; }
                    foreach (GH_RibbonItem item in panel.VisibleItems)
                        if (item.Contains(point)) { args.Title = item.Proxy.Desc.Name; args.Text = item.Proxy.Desc.Description; }
                }
            }
            if (args.Title != null) _GH_Tooltip.ShowTooltip(args);
        }
    }

    public partial class GH_RibbonTab
    {
        private string m_nameFull;
        public GH_RibbonTab(string name) { m_nameFull = name; Panels = new List<GH_RibbonPanel>(); }
        public string NameFull { get { return m_nameFull; } }
        public List<GH_RibbonPanel> Panels { get; private set; }
    }

    public partial class GH_RibbonPanel
    {
        public GH_RibbonPanel() { AllItems = new List<GH_RibbonItem>(); Visible = true; }
        public string Name { get; set; }
        public bool Visible { get; set; }
        public Rectangle Bounds { get; set; }
        public List<GH_RibbonItem> AllItems { get; private set; }
        /// <summary>
        /// Nothing in this stub sets Visible to false, so a panel shows all its items and its
        /// dropdown lists the same ones; in Grasshopper a panel can keep some objects off the
        /// ribbon until its dropdown is opened.
        /// </summary>
        public List<GH_RibbonItem> VisibleItems { get { return AllItems.FindAll(item => item.Visible); } }
        public bool Contains(Point point) { return Bounds.Contains(point); }
        public Rectangle PanelBarRegion() { return Rectangle.FromLTRB(Bounds.Left, Bounds.Bottom - 14, Bounds.Right, Bounds.Bottom); }
    }

    public partial class GH_RibbonItem
    {
        public GH_RibbonItem(IGH_ObjectProxy proxy) { Proxy = proxy; Visible = true; }
        public IGH_ObjectProxy Proxy { get; private set; }
        public bool Visible { get; set; }
        public Rectangle Bounds { get; set; }
        public bool Contains(Point point) { return Bounds.Contains(point); }
    }

    /// <summary>
    /// A panel's dropdown: its title image on pnlBar, drawn from m_owner's name, and a GH_Label a
    /// object in pnlContent with its description in _FlyoutTooltip.
    /// </summary>
    public partial class GH_RibbonDropdown : Form
    {
        private readonly GH_RibbonPanel m_owner;
        private readonly Panel pnlBar = new Panel { Dock = DockStyle.Top, Height = 18 };
        private readonly FlowLayoutPanel pnlContent = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
        private readonly ToolTip _FlyoutTooltip = new ToolTip();

        public GH_RibbonDropdown(GH_RibbonPanel owner)
        {
            m_owner = owner;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = Cursor.Position;
            Size = new Size(220, 60 + 20 * owner.AllItems.Count);
            foreach (GH_RibbonItem item in owner.AllItems)
            {
                GH_Label label = new GH_Label { Text = "  " + item.Proxy.Desc.Name, Tag = item.Proxy, AutoSize = true };
                _FlyoutTooltip.SetToolTip(label, item.Proxy.Desc.Description);
                pnlContent.Controls.Add(label);
            }
            Controls.Add(pnlContent);
            Controls.Add(pnlBar);
            GenerateTitleImage();
            Deactivate += delegate { Close(); };
        }

        private void GenerateTitleImage()
        {
            Bitmap image = new Bitmap(Math.Max(1, pnlBar.Width), pnlBar.Height);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                graphics.Clear(SystemColors.ControlDark);
                TextRenderer.DrawText(graphics, m_owner.Name, Font, new Rectangle(Point.Empty, image.Size), Color.White);
            }
            pnlBar.BackgroundImage = image;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _FlyoutTooltip.Dispose();
            base.Dispose(disposing);
        }
    }
}
