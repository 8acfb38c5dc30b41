// Stand-in for Grasshopper 8 (Grasshopper.Kernel.Special), a CAD host's plug-in that is not
// rebuilt: groups, panels, sliders and the other special objects the plug-in names, with
// invented ids, except the ids of the group, panel and number slider, which the plug-in's own
// SpecialContextMenuTranslations names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.StringDisplay;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    /// <summary>A named group around other objects of the document, kept by their instance ids.</summary>
    public partial class GH_Group : GH_DocumentObject
    {
        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { NickName = string.Empty; ObjectIDs = new List<Guid>(); }
        public override Guid ComponentGuid { get { return new Guid("c552a431-af5b-46a9-a8a4-0fcbc27ef596"); } }
        public List<Guid> ObjectIDs { get; private set; }
        public void AddObject(Guid id) { if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id); }
        public override void CreateAttributes() { Attributes = new GH_GroupAttributes(this); }

        public List<IGH_DocumentObject> Objects()
        {
            List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();
            GH_Document document = OnPingDocument();
            if (document == null) return objects;
            foreach (Guid id in ObjectIDs) { IGH_DocumentObject obj = document.FindObject(id, true); if (obj != null) objects.Add(obj); }
            return objects;
        }
    }

    /// <summary>The group's box around its objects with its nickname on top; its tooltip region is the box outside them.</summary>
    public partial class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }

        protected override void Layout()
        {
            RectangleF bounds = RectangleF.Empty;
            foreach (IGH_DocumentObject obj in Owner.Objects())
            {
                obj.Attributes.PerformLayout();
                bounds = bounds.IsEmpty ? obj.Attributes.Bounds : RectangleF.Union(bounds, obj.Attributes.Bounds);
            }
            bounds.Inflate(8, 8);
            bounds = RectangleF.FromLTRB(bounds.Left, bounds.Top - 14, bounds.Right, bounds.Bottom);
            Bounds = bounds;
            Pivot = bounds.Location;
        }

        public override bool IsTooltipRegion(PointF canvasPoint)
        {
            if (!Bounds.Contains(canvasPoint)) return false;
            foreach (IGH_DocumentObject obj in Owner.Objects()) if (obj.Attributes.Bounds.Contains(canvasPoint)) return false;
            return true;
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Groups) return;
            using (Brush fill = new SolidBrush(Color.FromArgb(60, 150, 150, 170))) graphics.FillRectangle(fill, Bounds);
            graphics.DrawRectangle(Pens.Gray, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            DrawText(graphics, Owner.NickName, new RectangleF(Bounds.X, Bounds.Y, Bounds.Width, 14), StringAlignment.Center);
        }
    }

    public partial class GH_PanelProperties
    {
        /// <summary>
        /// Solve gives the panel's text on as one value whatever this is; in Grasshopper, turning
        /// Multiline off makes a panel output each line of its text as a separate value.
        /// </summary>
        public bool Multiline { get; set; } = true;
    }

    /// <summary>A panel: shows its note, or the data it collects from its sources, one line a value.</summary>
    public partial class GH_Panel : GH_Param<GH_String>
    {
        internal const string DefaultText = "Double click to edit panel content…";

        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.item)
        {
            NickName = string.Empty;
            UserText = DefaultText;
            Properties = new GH_PanelProperties();
        }

        public override Guid ComponentGuid { get { return new Guid("59e0b89a-e487-49f8-bab8-b5bab16be14c"); } }
        public string UserText { get; set; }
        public GH_PanelProperties Properties { get; private set; }
        public override void CreateAttributes() { Attributes = new GH_PanelAttributes(this); }

        internal override void Solve()
        {
            PersistentData.Clear();
            if (SourceCount == 0 && UserText != DefaultText) PersistentData.Add(new GH_String(UserText));
            base.Solve();
        }
    }

    /// <summary>
    /// The panel's box. m_stack holds the lines painted, built by CreateStack: a PanelEntryItem a
    /// value, or one PanelFillItem with the placeholder when there is nothing to show. A paint
    /// builds it again only when there is none or the text, data or size it was built from changed.
    /// </summary>
    public partial class GH_PanelAttributes : GH_Attributes<GH_Panel>
    {
        private GH_StringList<GH_FormattedListItem> m_stack;
        private string m_stackSource;

        public GH_PanelAttributes(GH_Panel owner) : base(owner) { }

        public RectangleF ContentBounds { get { RectangleF box = Bounds; box.Inflate(-4, -4); return box; } }

        private class PanelEntryItem : GH_SimpleListItem { public PanelEntryItem(string text) : base(text) { } }
        private class PanelFillItem : GH_SimpleListItem { public PanelFillItem(string text) : base(text) { } }

        /// <summary>
        /// Only branch 0 is listed, without paths or item indices; Grasshopper's panel shows every
        /// branch under its path with a numbered line for each item.
        /// </summary>
        private void CreateStack()
        {
            m_stack = new GH_StringList<GH_FormattedListItem>();
            if (Owner.SourceCount == 0 && Owner.UserText == GH_Panel.DefaultText) m_stack.Add(new PanelFillItem(GH_Panel.DefaultText));
            else if (Owner.VolatileData.IsEmpty) m_stack.Add(new PanelFillItem("No data was collected…"));
            else foreach (object value in Owner.VolatileData.get_Branch(0)) m_stack.Add(new PanelEntryItem(value == null ? "<null>" : value.ToString()));
            m_stack.BuildCache(ContentBounds);
            m_stackSource = StackSource();
        }

        private string StackSource()
        {
            string data = Owner.VolatileData.IsEmpty ? string.Empty : string.Join("\n", (IEnumerable<object>)Owner.VolatileData.get_Branch(0));
            return Owner.SourceCount + "\n" + Owner.UserText + "\n" + ContentBounds.Size + "\n" + data;
        }

        protected override void Layout()
        {
            if (Bounds.Width < 1) Bounds = new RectangleF(Pivot, new SizeF(160, 80));
            else Bounds = new RectangleF(Pivot, Bounds.Size);
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            DrawBox(graphics, Bounds, Color.FromArgb(255, 250, 90), Selected);
            if (m_stack == null || m_stackSource != StackSource()) CreateStack();
            m_stack.Render(graphics);
        }
    }

    /// <summary>A relay passes its one source's data on; it shows the source's name when it has none.</summary>
    public partial class GH_Relay : GH_Param<IGH_Goo>
    {
        public GH_Relay() : base("Relay", "Relay", "A wire relay object", "Params", "Util", GH_ParamAccess.tree) { NickName = string.Empty; }
        public override Guid ComponentGuid { get { return new Guid("78e00b73-101c-4aa8-bde0-f707845279d9"); } }
        public string DisplayName { get { return NickName.Length > 0 ? NickName : SourceCount == 1 ? Sources[0].NickName : Name; } }
    }

    /// <summary>A number slider: a value between two limits, handed on as its output.</summary>
    public partial class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item)
        {
            Minimum = 0; Maximum = 10; Value = 0.25;
        }

        public override Guid ComponentGuid { get { return new Guid("57da07bd-ecab-415d-9d86-af36d7073abc"); } }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        /// <summary>
        /// Minimum, Maximum and Value are plain doubles on the slider, and Value is not kept within
        /// the limits; in Grasshopper they are decimals on the slider's Slider object, which holds
        /// the value inside its range.
        /// </summary>
        public double Value { get; set; }

        public override string InstanceDescription
        {
            get
            {
                return "Floating point accuracy" + Environment.NewLine + "Lower limit: " + Minimum.ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                       "Upper limit: " + Maximum.ToString(CultureInfo.InvariantCulture) + Environment.NewLine + "Value: " + Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        internal override void Solve()
        {
            PersistentData.Clear();
            PersistentData.Add(new GH_Number(Value));
            base.Solve();
        }
    }

    public partial class GH_Scribble : GH_DocumentObject
    {
        public GH_Scribble() : base("Scribble", "Scribble", "A quick note", "Params", "Util") { Text = "Double click to edit scribble"; Font = GH_FontServer.Standard; }
        public override Guid ComponentGuid { get { return new Guid("3462fa82-1cbc-425b-b984-5370fb61ef8e"); } }
        public string Text { get; set; }
        public Font Font { get; set; }
        public PointF A { get { return Attributes.Bounds.Location; } }
        public PointF B { get { return new PointF(Attributes.Bounds.Right, Attributes.Bounds.Top); } }
        public override void CreateAttributes() { Attributes = new GH_ScribbleAttributes(this); }
    }

    public partial class GH_ScribbleAttributes : GH_Attributes<GH_Scribble>
    {
        public GH_ScribbleAttributes(GH_Scribble owner) : base(owner) { }
        protected override void Layout() { Bounds = new RectangleF(Pivot, GH_FontServer.MeasureString(Owner.Text, Owner.Font)); }
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Objects) graphics.DrawString(Owner.Text, Owner.Font, Brushes.Black, Bounds.Location);
        }
    }

    /// <summary>Named by the plug-in only by type; the stand-in's document reader makes none.</summary>
    public partial class GH_ImageSampler : GH_Param<GH_Number>
    {
        public GH_ImageSampler() : base("Image Sampler", "Image", "Sample an image", "Params", "Input", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("5c124a5c-f084-472a-b2e2-b924895e1dc7"); } }
        public bool ImageSaveInFile { get; set; }
        public bool ImageAutoUpdate { get; set; } = true;
    }

    /// <summary>Named by the plug-in only by type; the stand-in's document reader makes none.</summary>
    public partial class GH_Markup : GH_DocumentObject
    {
        public GH_Markup() : base("Markup", "Markup", "A sketch on the canvas", "Params", "Util") { }
        public override Guid ComponentGuid { get { return new Guid("0aafe96f-fabc-4f08-8ee7-6f58435c2c58"); } }
    }

    /// <summary>Named by the plug-in only by type; the stand-in's document reader makes none.</summary>
    public partial class GH_Cluster : GH_Component
    {
        public GH_Cluster() : base("Cluster", "Cluster", "Contains a cluster of objects", "Params", "Util") { }
        public override Guid ComponentGuid { get { return new Guid("7b9d2534-0408-47f5-a0db-285a5edee281"); } }
        protected override void RegisterInputParams(List<IGH_Param> inputs) { }
        protected override void RegisterOutputParams(List<IGH_Param> outputs) { }
        /// <summary>
        /// A cluster here has no parameters and its solution gives nothing; Grasshopper's cluster
        /// solves the document it contains.
        /// </summary>
        protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs) { return null; }
    }
}

namespace Grasshopper.GUI.StringDisplay
{
    using Grasshopper.Kernel;

    /// <summary>Lines of text laid out in a box, one item a line.</summary>
    public partial class GH_StringList<T> : IEnumerable<T> where T : GH_FormattedListItem
    {
        private readonly List<T> _items = new List<T>();
        private RectangleF _box;

        public int Count { get { return _items.Count; } }
        public void Add(T item) { _items.Add(item); }
        public void BuildCache(RectangleF box) { _box = box; }

        public void Render(Graphics graphics)
        {
            float y = _box.Top;
            foreach (T item in _items)
            {
                string text = item.ToString();
                graphics.DrawString(text, GH_FontServer.StandardAdjusted, Brushes.Black, new RectangleF(_box.Left, y, _box.Width, _box.Bottom - y));
                y += GH_FontServer.MeasureString(text, GH_FontServer.StandardAdjusted).Height;
            }
        }

        public IEnumerator<T> GetEnumerator() { return _items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return _items.GetEnumerator(); }
    }

    public abstract partial class GH_FormattedListItem { }

    public partial class GH_SimpleListItem : GH_FormattedListItem
    {
        public GH_SimpleListItem(string text) { Text = text; }
        public string Text { get; set; }
        public override string ToString() { return Text; }
    }
}
