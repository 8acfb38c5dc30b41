// Stand-in for Grasshopper 8 (object attributes), a CAD host's plug-in that is not rebuilt: the
// layout (bounds, grips) and the painting of an object on the canvas.
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public partial interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        IGH_Attributes Parent { get; set; }
        IGH_DocumentObject DocObject { get; }
        bool IsTopLevel { get; }
        string PathName { get; }
        bool AllowMessageBalloon { get; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        bool IsTooltipRegion(PointF canvasPoint);
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
    }

    /// <summary>Attributes of an object of type T: its bounds laid out from its pivot.</summary>
    public abstract partial class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        private bool _expired = true;

        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; private set; }
        public IGH_DocumentObject DocObject { get { return Owner; } }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public IGH_Attributes Parent { get; set; }
        public bool IsTopLevel { get { return Parent == null; } }
        public bool Selected { get; set; }
        public virtual string PathName { get { return Parent == null ? Owner.NickName : Parent.DocObject.NickName + "." + Owner.NickName; } }
        public virtual bool AllowMessageBalloon { get { return true; } }
        public virtual bool HasInputGrip { get { return false; } }
        public virtual bool HasOutputGrip { get { return false; } }
        public virtual PointF InputGrip { get { return new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2f); } }
        public virtual PointF OutputGrip { get { return new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2f); } }

        public void ExpireLayout() { _expired = true; }

        public void PerformLayout()
        {
            if (!_expired) return;
            Layout();
            _expired = false;
        }

        protected abstract void Layout();

        public virtual bool IsTooltipRegion(PointF canvasPoint) { return Bounds.Contains(canvasPoint); }

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel)
        {
            PerformLayout();
            Render(canvas, canvas.Graphics, channel);
        }

        protected abstract void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel);

        internal static void DrawBox(Graphics graphics, RectangleF box, Color fill, bool selected)
        {
            using (Brush brush = new SolidBrush(selected ? Color.FromArgb(150, 210, 120) : fill))
                graphics.FillRectangle(brush, box);
            graphics.DrawRectangle(Pens.Black, box.X, box.Y, box.Width, box.Height);
        }

        internal static void DrawText(Graphics graphics, string text, RectangleF box, StringAlignment alignment)
        {
            using (StringFormat format = new StringFormat { Alignment = alignment, LineAlignment = StringAlignment.Center })
                graphics.DrawString(text ?? string.Empty, GH_FontServer.StandardAdjusted, Brushes.Black, box, format);
        }
    }

    /// <summary>A parameter that stands alone on the canvas: its nickname in a box, a grip each side.</summary>
    public partial class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
        public override bool HasInputGrip { get { return true; } }
        public override bool HasOutputGrip { get { return true; } }

        protected override void Layout()
        {
            Size text = GH_FontServer.MeasureString(Owner.NickName, GH_FontServer.StandardAdjusted);
            Bounds = new RectangleF(Pivot.X, Pivot.Y, Math.Max(50, text.Width + 12), 22);
        }

        /// <summary>
        /// A plain grey rectangle with the nickname. Grasshopper draws a floating parameter as a
        /// capsule with its wires.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            DrawBox(graphics, Bounds, Color.FromArgb(200, 200, 200), Selected);
            DrawText(graphics, Owner.NickName, Bounds, StringAlignment.Center);
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>A port of a component: laid out by its component, drawn as its nickname.</summary>
    public partial class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param owner, IGH_Attributes parent) : base(owner) { Parent = parent; }
        public override bool HasInputGrip { get { return Owner.Kind == GH_ParamKind.input; } }
        public override bool HasOutputGrip { get { return Owner.Kind == GH_ParamKind.output; } }
        protected override void Layout() { Parent.PerformLayout(); }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            DrawText(graphics, Owner.NickName, Bounds, Owner.Kind == GH_ParamKind.input ? StringAlignment.Far : StringAlignment.Near);
        }
    }

    /// <summary>
    /// A component's box: the inputs on the left, its nickname in the content box, the outputs on
    /// the right. m_innerBounds is the content box the ports are laid out against.
    /// </summary>
    public partial class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        private const float PortHeight = 20f;
        private RectangleF m_innerBounds;

        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        public RectangleF ContentBox { get { return m_innerBounds; } }

        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            float width = GH_FontServer.StringWidth(Owner.NickName, GH_FontServer.StandardAdjusted) + 12;
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, Math.Max(30, width), rows * PortHeight);
            LayoutInputParams(Owner, m_innerBounds);
            LayoutOutputParams(Owner, m_innerBounds);
            Bounds = LayoutBounds(Owner, m_innerBounds);
        }

        public static void LayoutInputParams(IGH_Component owner, RectangleF componentBox)
        {
            LayoutParams(owner.Params.Input, componentBox, true);
        }

        public static void LayoutOutputParams(IGH_Component owner, RectangleF componentBox)
        {
            LayoutParams(owner.Params.Output, componentBox, false);
        }

        private static void LayoutParams(System.Collections.Generic.List<IGH_Param> ports, RectangleF box, bool input)
        {
            if (ports.Count == 0) return;
            float width = 0;
            foreach (IGH_Param port in ports) width = Math.Max(width, GH_FontServer.StringWidth(port.NickName, GH_FontServer.StandardAdjusted) + 8);
            float height = box.Height / ports.Count;
            for (int i = 0; i < ports.Count; i++)
                ports[i].Attributes.Bounds = new RectangleF(input ? box.Left - width : box.Right, box.Top + i * height, width, height);
        }

        public static RectangleF LayoutBounds(IGH_Component owner, RectangleF componentBox)
        {
            RectangleF bounds = componentBox;
            foreach (IGH_Param port in owner.Params.Input) bounds = RectangleF.Union(bounds, port.Attributes.Bounds);
            foreach (IGH_Param port in owner.Params.Output) bounds = RectangleF.Union(bounds, port.Attributes.Bounds);
            return bounds;
        }

        /// <summary>
        /// The component is painted as flat rectangles in fixed colours, and no wires are drawn
        /// from its inputs. Grasshopper paints a rounded capsule and the wires to each input's
        /// sources.
        /// </summary>
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            GH_RuntimeMessageLevel level = Owner.RuntimeMessageLevel;
            Color fill = ((GH_ActiveObject)Owner).Locked ? Color.FromArgb(230, 230, 230) : level == GH_RuntimeMessageLevel.Error ? Color.FromArgb(200, 80, 60) : level == GH_RuntimeMessageLevel.Warning ? Color.FromArgb(240, 160, 60) : Color.FromArgb(200, 200, 200);
            DrawBox(graphics, Bounds, fill, Selected);
            using (Brush brush = new SolidBrush(Color.FromArgb(90, 90, 90))) graphics.FillRectangle(brush, m_innerBounds);
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                graphics.DrawString(Owner.NickName, GH_FontServer.StandardAdjusted, Brushes.White, m_innerBounds, format);
            foreach (IGH_Param port in Owner.Params.Input) port.Attributes.RenderToCanvas(canvas, channel);
            foreach (IGH_Param port in Owner.Params.Output) port.Attributes.RenderToCanvas(canvas, channel);
        }
    }
}
