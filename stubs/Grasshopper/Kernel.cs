// Stand-in for Grasshopper 8 (Grasshopper.Kernel), a CAD host's plug-in that is not rebuilt: the
// document objects, their descriptions and runtime messages, as the plug-ins call them.
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    public enum GH_ParamKind { unknown, input, output, floating }
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ObjectType { CompiledObject, UserObject }
    public enum GH_LoadingInstruction { Proceed, Abort }
    /// <summary>
    /// This stub defines only three tab levels plus hidden. Grasshopper's GH_Exposure has more
    /// members, such as quarternary and obscure, which this stub lacks.
    /// </summary>
    public enum GH_Exposure { primary = 2, secondary = 4, tertiary = 8, hidden = -1 }
    public enum GH_IconDisplayMode { application, icon, name }

    public partial interface IGH_InstanceDescription
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public partial interface IGH_DocumentObject : IGH_InstanceDescription
    {
        Guid ComponentGuid { get; }
        Guid InstanceGuid { get; }
        IGH_Attributes Attributes { get; set; }
        GH_Document OnPingDocument();
    }

    public partial interface IGH_ActiveObject : IGH_DocumentObject
    {
        GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    }

    public partial interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        GH_ParamKind Kind { get; }
        bool Optional { get; set; }
        int SourceCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<string> StateTags { get; }
        string TypeName { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
    }

    public partial interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    /// <summary>Name, nickname, description, category and the two GUIDs of an object.</summary>
    public abstract partial class GH_DocumentObject : IGH_DocumentObject
    {
        private IGH_Attributes _attributes;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            InstanceGuid = Guid.NewGuid();
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        public Guid InstanceGuid { get; internal set; }
        internal GH_Document Document { get; set; }

        public IGH_Attributes Attributes
        {
            get { if (_attributes == null) CreateAttributes(); return _attributes; }
            set { _attributes = value; }
        }

        public virtual void CreateAttributes() { }

        public virtual GH_Document OnPingDocument()
        {
            if (Document != null) return Document;
            IGH_Attributes parent = _attributes == null ? null : _attributes.Parent;
            return parent == null || parent.DocObject == null ? null : parent.DocObject.OnPingDocument();
        }

        /// <summary>The object's own items of the canvas context menu, below its name.</summary>
        public virtual void AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu) { }

        /// <summary>The name editor at the top of the context menu: typing in it renames the object.</summary>
        internal System.Windows.Forms.ToolStripTextBox Menu_NameItem()
        {
            System.Windows.Forms.ToolStripTextBox editor = new System.Windows.Forms.ToolStripTextBox { Name = NickName, Tag = NickName, Text = NickName };
            editor.TextChanged += Menu_NameItemTextChanged;
            return editor;
        }

        private void Menu_NameItemTextChanged(object sender, EventArgs e) { NickName = ((System.Windows.Forms.ToolStripItem)sender).Text; }

        public override string ToString() { return Name; }
    }

    /// <summary>An object that is solved and collects runtime messages.</summary>
    public abstract partial class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly Dictionary<GH_RuntimeMessageLevel, List<string>> _messages = new Dictionary<GH_RuntimeMessageLevel, List<string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { Locked = false; Hidden = false; }

        public bool Locked { get; set; }
        public bool Hidden { get; set; }

        public GH_RuntimeMessageLevel RuntimeMessageLevel
        {
            get
            {
                GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Blank;
                foreach (KeyValuePair<GH_RuntimeMessageLevel, List<string>> pair in _messages)
                    if (pair.Value.Count > 0 && pair.Key > level) level = pair.Key;
                return level;
            }
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            List<string> list;
            return _messages.TryGetValue(level, out list) ? new List<string>(list) : new List<string>();
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            List<string> list;
            if (!_messages.TryGetValue(level, out list)) _messages[level] = list = new List<string>();
            if (!list.Contains(text)) list.Add(text);
        }

        public virtual void ClearRuntimeMessages() { _messages.Clear(); }

        /// <summary>Computes the object's output from its inputs.</summary>
        internal abstract void Solve();

        public override void AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Preview", delegate { Hidden = !Hidden; }, !Hidden);
            Menu_AppendItem(menu, "Enabled", delegate { Locked = !Locked; Resolve(); }, !Locked);
            // The stand-in host has no model to bake into.
            Menu_AppendItem(menu, "Bake…", null, false).Enabled = false;
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            Menu_AppendRuntimeMessages(menu);
            Menu_AppendItem(menu, "Help…", delegate { System.Windows.Forms.MessageBox.Show(Description, Name); }, false);
        }

        private void Resolve()
        {
            GH_Document document = OnPingDocument();
            if (document != null) document.NewSolution(true);
            Instances.RedrawCanvas();
        }

        private void AppendMessageItems(System.Windows.Forms.ToolStripDropDown menu, GH_RuntimeMessageLevel level, string title)
        {
            IList<string> messages = RuntimeMessages(level);
            if (messages.Count == 0) return;
            System.Windows.Forms.ToolStripMenuItem item = Menu_AppendItem(menu, title, null, false);
            for (int index = 0; index < messages.Count; index++)
            {
                // Each numbered message line gets a tooltip but no click handler, so clicking it
                // here copies nothing to the clipboard. In Grasshopper, clicking the line copies
                // the message text, as the tooltip says.
                System.Windows.Forms.ToolStripItem line = item.DropDownItems.Add((index + 1) + ". " + messages[index]);
                line.ToolTipText = "Click to copy " + (level == GH_RuntimeMessageLevel.Error ? "error" : level == GH_RuntimeMessageLevel.Warning ? "warning" : "remark") + " text to clipboard.";
            }
        }

        /// <summary>
        /// In this stub the bool argument sets Checked. In Grasshopper's four-argument
        /// Menu_AppendItem overload the bool sets Enabled, and the checked state is a separate
        /// fifth argument.
        /// </summary>
        public static System.Windows.Forms.ToolStripMenuItem Menu_AppendItem(System.Windows.Forms.ToolStripDropDown menu, string text, EventHandler click, bool isChecked)
        {
            System.Windows.Forms.ToolStripMenuItem item = new System.Windows.Forms.ToolStripMenuItem(text, null, click) { Checked = isChecked };
            menu.Items.Add(item);
            return item;
        }
    }

    public static partial class GH_FontServer
    {
        private static Font _standard;
        public static Font Standard { get { return _standard ?? (_standard = new Font(FontFamily.GenericSansSerif, 8f)); } }
        public static Font StandardAdjusted { get { return Standard; } }

        public static Size MeasureString(string text, Font font)
        {
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
                return Size.Ceiling(graphics.MeasureString(text ?? string.Empty, font ?? Standard));
        }

        public static int StringWidth(string text, Font font) { return MeasureString(text, font).Width; }
    }

    public static partial class GH_Convert
    {
        /// <summary>"Curve" becomes "Curves", "Box" becomes "Boxes", "Geometry" becomes "Geometries".</summary>
        public static string ToPlural(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            if (name.EndsWith("x") || name.EndsWith("s") || name.EndsWith("sh") || name.EndsWith("ch")) return name + "es";
            if (name.EndsWith("y") && name.Length > 1 && "aeiou".IndexOf(name[name.Length - 2]) < 0) return name.Substring(0, name.Length - 1) + "ies";
            return name + "s";
        }
    }

    /// <summary>Search aliases are stored as one string, keys separated by commas.</summary>
    public static partial class GH_Alias
    {
        public static string[] StringToAlias(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias)) return new string[0];
            List<string> keys = new List<string>();
            foreach (string part in alias.Split(','))
                if (part.Trim().Length > 0 && !keys.Contains(part.Trim())) keys.Add(part.Trim());
            return keys.ToArray();
        }

        public static string AliasToString(IEnumerable<string> aliases)
        {
            return aliases == null ? string.Empty : string.Join(",", aliases);
        }
    }

    public abstract partial class GH_AssemblyInfo
    {
        public virtual string Name { get { return string.Empty; } }
        public virtual Bitmap Icon { get { return null; } }
        public virtual string Description { get { return string.Empty; } }
        public virtual Guid Id { get { return Guid.Empty; } }
        public virtual string AuthorName { get { return string.Empty; } }
        public virtual string AuthorContact { get { return string.Empty; } }
        public virtual string Version { get { return string.Empty; } }
    }

    public abstract partial class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
