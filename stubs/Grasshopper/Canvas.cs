// Stand-in for Grasshopper 8 (Grasshopper.GUI.Canvas), a CAD host's plug-in that is not rebuilt:
// the canvas paints its document's objects in channels and raises its paint events in order,
// raises DocumentObjectMouseDown, opens a number slider's popup on a double click, shows an
// object's context menu on a right click (as its ContextMenuStrip, which also gives the menu its
// SourceControl under Mono), opens the canvas menu with the radial menu around the point on a
// right click on empty canvas, opens a search box on a double click there, and shows tooltips
// through its GH_TooltipComponent.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.GUI.Widgets;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Grasshopper.GUI.Canvas
{
    /// <summary>
    /// Only three channels, and none of them carries wires. Grasshopper's channel enum also has a
    /// wires channel and first and last channels.
    /// </summary>
    public enum GH_CanvasChannel { Groups, Objects, Overlay }

    public delegate void GH_CanvasPaintEventHandler(GH_Canvas sender);
    public delegate void GH_CanvasObjectMouseDownEventHandler(object sender, GH_CanvasObjectMouseDownEventArgs e);

    public partial class GH_CanvasObjectMouseDownEventArgs : EventArgs
    {
        public GH_CanvasObjectMouseDownEventArgs(GH_RelevantObjectData obj) { Object = obj; }
        public GH_RelevantObjectData Object { get; private set; }
    }

    /// <summary>Zoom and pan of a canvas: control pixels to canvas coordinates and back.</summary>
    public partial class GH_Viewport
    {
        public static float ZoomDefault { get { return 1f; } }
        private readonly Control _owner;

        public GH_Viewport(Control owner) { _owner = owner; Zoom = ZoomDefault; }

        public float Zoom { get; set; }
        public PointF Offset { get; set; }
        public RectangleF VisibleRegion { get { return new RectangleF(UnprojectPoint(PointF.Empty), new SizeF(_owner.Width / Zoom, _owner.Height / Zoom)); } }
        public PointF UnprojectPoint(PointF controlPoint) { return new PointF(controlPoint.X / Zoom - Offset.X, controlPoint.Y / Zoom - Offset.Y); }
        public Matrix XFormMatrix() { Matrix matrix = new Matrix(); matrix.Scale(Zoom, Zoom); matrix.Translate(Offset.X, Offset.Y); return matrix; }
    }

    public partial class GH_Canvas : Control
    {
        private GH_Document _document;
        private readonly GH_TooltipComponent _Tooltip;
        private readonly Timer _hover = new Timer { Interval = 500 };
        private Point _hoverPoint;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
            Viewport = new GH_Viewport(this);
            Widgets = new List<IGH_Widget> { new GH_MessageWidget() };
            _Tooltip = new GH_TooltipComponent(this);
            _hover.Tick += delegate { _hover.Stop(); ShowTooltip(_hoverPoint); };
        }

        public event GH_CanvasPaintEventHandler CanvasPrePaintGroups;
        public event GH_CanvasPaintEventHandler CanvasPrePaintObjects;
        public event GH_CanvasPaintEventHandler CanvasPostPaintObjects;
        public event GH_CanvasPaintEventHandler CanvasPostPaintOverlay;
        public event GH_CanvasPaintEventHandler CanvasPostPaintWidgets;
        public event GH_CanvasPaintEventHandler CanvasPaintEnd;
        public event GH_CanvasObjectMouseDownEventHandler DocumentObjectMouseDown;

        public GH_Document Document { get { return _document; } set { _document = value; Invalidate(); } }
        public GH_Viewport Viewport { get; private set; }
        public List<IGH_Widget> Widgets { get; private set; }
        public IGH_MouseInteraction ActiveInteraction { get; set; }
        /// <summary>The graphics of the paint in progress, null between paints.</summary>
        public Graphics Graphics { get; private set; }
        public bool ValidGraphics { get { return Graphics != null; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            Graphics = e.Graphics;
            try
            {
                Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Graphics.Transform = Viewport.XFormMatrix();
                List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>(_document.Objects);
                foreach (IGH_DocumentObject obj in objects) if (!(obj is GH_Group)) obj.Attributes.PerformLayout();
                CanvasPrePaintGroups?.Invoke(this);
                foreach (IGH_DocumentObject obj in objects) if (obj is GH_Group) obj.Attributes.RenderToCanvas(this, GH_CanvasChannel.Groups);
                CanvasPrePaintObjects?.Invoke(this);
                foreach (IGH_DocumentObject obj in objects) if (!(obj is GH_Group)) obj.Attributes.RenderToCanvas(this, GH_CanvasChannel.Objects);
                CanvasPostPaintObjects?.Invoke(this);
                foreach (IGH_DocumentObject obj in objects) obj.Attributes.RenderToCanvas(this, GH_CanvasChannel.Overlay);
                CanvasPostPaintOverlay?.Invoke(this);
                foreach (IGH_Widget widget in Widgets) if (widget.Visible) widget.Render(this);
                Graphics.ResetTransform();
                (ActiveInteraction as GH_RadialMenuInteraction)?.Render(Graphics);
                CanvasPostPaintWidgets?.Invoke(this);
            }
            finally
            {
                Graphics = null;
                CanvasPaintEnd?.Invoke(this);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _hover.Stop();
            ContextMenuStrip = null;
            if (_document == null) return;
            GH_RelevantObjectData hit = _document.RelevantObjectAtPoint(Viewport.UnprojectPoint(e.Location));
            _document.Select(hit == null ? null : hit.TopLevelObject, false);
            Invalidate();
            if (hit == null) { if (e.Button == MouseButtons.Right) ShowCanvasMenu(e.Location); return; }
            DocumentObjectMouseDown?.Invoke(this, new GH_CanvasObjectMouseDownEventArgs(hit));
            if (e.Button != MouseButtons.Right) return;
            // WinForms opens the control's ContextMenuStrip when the right button comes up.
            IGH_DocumentObject target = hit.Parameter ?? hit.TopLevelObject;
            GH_CanvasMenuStrip menu = new GH_CanvasMenuStrip();
            menu.Items.Add(((GH_DocumentObject)target).Menu_NameItem());
            menu.Items.Add(new ToolStripSeparator());
            ((GH_DocumentObject)target).AppendMenuItems(menu);
            menu.Closed += delegate { ContextMenuStrip = null; BeginInvoke((MethodInvoker)menu.Dispose); };
            ContextMenuStrip = menu;
        }

        /// <summary>The commands of the empty canvas; the radial menu stands around the point while the menu is open.</summary>
        private void ShowCanvasMenu(Point point)
        {
            GH_CanvasMenuStrip menu = new GH_CanvasMenuStrip();
            foreach (string text in new[] { "Preview On", "Preview Off", "Enable", "Disable", "-", "Bake", "Zoom", "-", "Group", "Cluster", "-", "Recompute", "Lock Solver", "-", "Preferences…", "Navigate", "Find" })
                menu.Items.Add(text == "-" ? (ToolStripItem)new ToolStripSeparator() : new ToolStripMenuItem(text));
            // Only the Preferences… item gets a click handler, so the other commands do nothing
            // when chosen. In Grasshopper they act on the selected objects or on the document.
            menu.Items[14].Click += delegate { new GH_SettingsGUI().Show(FindForm()); };
            ActiveInteraction = new GH_RadialMenuInteraction(point);
            menu.Closed += delegate { ActiveInteraction = null; ContextMenuStrip = null; Invalidate(); BeginInvoke((MethodInvoker)menu.Dispose); };
            ContextMenuStrip = menu;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            GH_RelevantObjectData hit = _document == null ? null : _document.RelevantObjectAtPoint(Viewport.UnprojectPoint(e.Location));
            // The popup is made without the slider that was hit, so it cannot show or change that
            // slider's value. Grasshopper's edits the slider that was double-clicked.
            if (hit != null && hit.TopLevelObject is GH_NumberSlider) new GH_NumberSliderPopup().Show(FindForm());
            if (hit == null && _document != null) ShowSearch(e.Location);
        }

        /// <summary>
        /// A one-line search box at the point. Enter places there a new object whose name or
        /// nickname is the text, or else one that the text is an alias of; Escape places nothing.
        /// </summary>
        private void ShowSearch(Point point)
        {
            // Only an exact name, nickname or alias is placed, and no list of matches is shown.
            // Grasshopper's search box lists matching objects as the text is typed.
            TextBox search = new TextBox { Location = point, Width = 200 };
            search.KeyDown += (sender, e) =>
            {
                if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Escape) return;
                e.SuppressKeyPress = true;
                string text = search.Text.Trim();
                Controls.Remove(search);
                BeginInvoke((MethodInvoker)search.Dispose);
                if (e.KeyCode == Keys.Escape || text.Length == 0) return;
                GH_ComponentServer server = Instances.ComponentServer;
                IGH_ObjectProxy proxy = server.FindObjectByName(text) ?? server.ObjectProxies.Find(candidate => string.Equals(candidate.Desc.NickName, text, StringComparison.OrdinalIgnoreCase));
                foreach (Guid target in server.AliasTargets(text)) proxy = proxy ?? server.ObjectProxies.Find(candidate => candidate.Guid == target);
                if (proxy == null) return;
                IGH_DocumentObject obj = proxy.CreateInstance();
                obj.Attributes.Pivot = Viewport.UnprojectPoint(point);
                _document.AddObject(obj, false);
                _document.NewSolution(false);
            };
            Controls.Add(search);
            search.Focus();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hoverPoint = e.Location;
            _hover.Stop();
            _hover.Start();
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover.Stop(); }

        /// <summary>A balloon's summary or the object under the point: name, description and data.</summary>
        private void ShowTooltip(Point point)
        {
            if (_document == null || !Visible) return;
            PointF canvasPoint = Viewport.UnprojectPoint(point);
            GH_TooltipDisplayEventArgs args = (ActiveInteraction as GH_RadialMenuInteraction)?.TooltipAt(point);
            foreach (IGH_Widget widget in Widgets)
            {
                if (args != null) break;
                GH_MessageWidget messages = widget as GH_MessageWidget;
                if (messages != null && messages.Visible && (args = messages.TooltipAt(_document, point)) != null) break;
            }
            if (args == null)
            {
                IGH_Attributes attributes = _document.FindAttribute(canvasPoint, false);
                if (attributes == null) return;
                args = new GH_TooltipDisplayEventArgs();
                IGH_DocumentObject obj = attributes.DocObject;
                GH_Group group = obj as GH_Group;
                if (group != null && attributes.IsTooltipRegion(canvasPoint))
                {
                    args.Title = string.IsNullOrEmpty(group.NickName) ? "Group" : "Group (" + group.NickName + ")";
                    args.Text = string.Format("Group containing {0} objects.", group.Objects().Count);
                }
                else if (group == null)
                {
                    IGH_Param param = obj as IGH_Param;
                    string title = obj.Name == obj.NickName || string.IsNullOrEmpty(obj.NickName) ? obj.Name : obj.Name + " (" + obj.NickName + ")";
                    if (param != null && (param.Kind == GH_ParamKind.input || param.Kind == GH_ParamKind.output) && param.Access != GH_ParamAccess.item)
                        title += param.Access == GH_ParamAccess.list ? " as list" : " as tree";
                    args.Title = title;
                    args.Text = obj.Description;
                    System.Reflection.PropertyInfo instance = obj.GetType().GetProperty("InstanceDescription");
                    System.Reflection.MethodInfo data = obj.GetType().GetMethod("VolatileDataDescription");
                    if (data != null) args.Description = (string)data.Invoke(obj, null);
                    else if (instance != null) args.Description = (string)instance.GetValue(obj, null);
                }
                else return;
            }
            args.Point = point;
            _Tooltip.ShowTooltip(args);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { _hover.Dispose(); _Tooltip.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>The context menu the canvas shows for an object or for the empty canvas.</summary>
    public partial class GH_CanvasMenuStrip : ContextMenuStrip { }
}

namespace Grasshopper.GUI.Canvas.Interaction
{
    public partial interface IGH_MouseInteraction { }

    /// <summary>
    /// The radial menu around the point of a right click on empty canvas, while the canvas menu is
    /// open: its items as labelled boxes on an ellipse (control pixels), each with a tooltip.
    /// </summary>
    public partial class GH_RadialMenuInteraction : IGH_MouseInteraction
    {
        private static readonly string[,] Items =
        {
            { "Enable Preview", "Enable preview for all selected objects" }, { "Disable Preview", "Disable preview for all selected objects" },
            { "Enable", "Enable all selected objects" }, { "Disable", "Disable all selected objects" },
            { "Bake", "Bake geometry in all selected objects" }, { "Zoom", "Zoom to preview geometry of all selected objects" },
            { "Group", "Create a group containing all selected objects" }, { "Cluster", "Convert all selected objects into a cluster" },
            { "Find", "Search the document for components and parameters" }, { "Navigate", "Navigate the document using a scaled down map" },
            { "Disable Solver", "Disable the global Grasshopper solver" }, { "Enable Solver", "Enable the global Grasshopper solver" },
            { "Recompute", "Force all objects in the document to recompute" }, { "Preferences", "Show the Grasshopper preferences window" }
        };
        private readonly Point _centre;

        public GH_RadialMenuInteraction(Point centre) { _centre = centre; }

        private Rectangle ItemBox(int index)
        {
            double angle = 2 * Math.PI * (index + 0.5) / Items.GetLength(0) - Math.PI / 2;
            return new Rectangle(_centre.X + (int)(230 * Math.Cos(angle)) - 50, _centre.Y + (int)(130 * Math.Sin(angle)) - 10, 100, 20);
        }

        /// <summary>
        /// The radial menu is only drawn and asked for tooltips; clicking one of its items does
        /// nothing. In Grasshopper each item runs its command.
        /// </summary>
        internal void Render(Graphics graphics)
        {
            for (int index = 0; index < Items.GetLength(0); index++)
            {
                Rectangle box = ItemBox(index);
                graphics.FillRectangle(Brushes.WhiteSmoke, box);
                graphics.DrawRectangle(Pens.DimGray, box);
                TextRenderer.DrawText(graphics, Items[index, 0], Kernel.GH_FontServer.Standard, box, Color.Black, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        internal GH_TooltipDisplayEventArgs TooltipAt(Point point)
        {
            for (int index = 0; index < Items.GetLength(0); index++)
                if (ItemBox(index).Contains(point)) return new GH_TooltipDisplayEventArgs { Title = Items[index, 0], Text = Items[index, 1] };
            return null;
        }
    }
}

namespace Grasshopper.GUI.Widgets
{
    using Grasshopper.GUI.Canvas;

    public partial interface IGH_Widget
    {
        string Name { get; }
        bool Visible { get; set; }
        void Render(GH_Canvas canvas);
    }

    /// <summary>
    /// Draws a balloon over each object with runtime messages; m_boxes keeps each Balloon's
    /// object id, box (control pixels, like a tooltip's point) and level from the last paint.
    /// </summary>
    public partial class GH_MessageWidget : IGH_Widget
    {
        private List<Balloon> m_boxes = new List<Balloon>();

        private sealed class Balloon
        {
            public Guid id;
            public RectangleF box;
            public GH_RuntimeMessageLevel level;
        }

        public string Name { get { return "Message Balloons"; } }
        public bool Visible { get; set; } = true;

        public void Render(GH_Canvas canvas)
        {
            List<Balloon> boxes = new List<Balloon>();
            foreach (IGH_DocumentObject obj in canvas.Document.Objects)
            {
                IGH_ActiveObject active = obj as IGH_ActiveObject;
                if (active == null || active.RuntimeMessageLevel == GH_RuntimeMessageLevel.Blank || obj.Attributes == null || !obj.Attributes.AllowMessageBalloon) continue;
                RectangleF bounds = obj.Attributes.Bounds, drawn = new RectangleF(bounds.Right - 8, bounds.Top - 14, 16, 16);
                float zoom = canvas.Viewport.Zoom;
                PointF offset = canvas.Viewport.Offset;
                Balloon balloon = new Balloon { id = obj.InstanceGuid, box = new RectangleF((drawn.X + offset.X) * zoom, (drawn.Y + offset.Y) * zoom, drawn.Width * zoom, drawn.Height * zoom), level = active.RuntimeMessageLevel };
                boxes.Add(balloon);
                Color colour = balloon.level == GH_RuntimeMessageLevel.Error ? Color.Red : balloon.level == GH_RuntimeMessageLevel.Warning ? Color.Orange : Color.SteelBlue;
                using (Brush brush = new SolidBrush(colour)) canvas.Graphics.FillEllipse(brush, drawn);
            }
            m_boxes = boxes;
        }

        internal GH_TooltipDisplayEventArgs TooltipAt(GH_Document document, Point point)
        {
            foreach (Balloon balloon in m_boxes)
            {
                if (!balloon.box.Contains(point)) continue;
                IGH_ActiveObject active = document.FindObject(balloon.id, true) as IGH_ActiveObject;
                if (active == null) return null;
                IList<string> errors = active.RuntimeMessages(GH_RuntimeMessageLevel.Error), warnings = active.RuntimeMessages(GH_RuntimeMessageLevel.Warning), remarks = active.RuntimeMessages(GH_RuntimeMessageLevel.Remark);
                List<string> parts = new List<string>();
                if (errors.Count > 0) parts.Add(Count(errors.Count, "error"));
                if (warnings.Count > 0) parts.Add(Count(warnings.Count, "warning"));
                if (remarks.Count > 0) parts.Add(Count(remarks.Count, "remark"));
                string list = parts.Count == 1 ? parts[0] : string.Join(", ", parts.GetRange(0, parts.Count - 1)) + " and " + parts[parts.Count - 1];
                List<string> lines = new List<string>(errors); lines.AddRange(warnings); lines.AddRange(remarks);
                return new GH_TooltipDisplayEventArgs
                {
                    Title = active.NickName + " (" + active.Name + ")",
                    Text = "This object contains " + list + "." + Environment.NewLine + "Click on the balloon to see all messages",
                    Diagram = Diagram(lines)
                };
            }
            return null;
        }

        private static string Count(int count, string term)
        {
            string[] words = { "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };
            return (count < words.Length ? words[count] : count.ToString()) + " " + term + (count == 1 ? string.Empty : "s");
        }

        private static Bitmap Diagram(List<string> lines)
        {
            Font font = GH_FontServer.Standard;
            int width = 1, height = 4;
            foreach (string line in lines) { Size size = GH_FontServer.MeasureString(line, font); width = Math.Max(width, size.Width + 8); height += size.Height; }
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                float y = 2;
                foreach (string line in lines) { graphics.DrawString(line, font, Brushes.Black, 4, y); y += GH_FontServer.MeasureString(line, font).Height; }
            }
            return bitmap;
        }
    }
}
