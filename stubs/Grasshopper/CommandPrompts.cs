// Stand-in for Grasshopper 8, a CAD host's plug-in that is not rebuilt: a point or a curve set on
// a parameter by asking on Rhino's command line through Rhino's getters, the own context-menu
// items of a group, a panel and a number slider, and the component's submenus of runtime messages.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.Kernel.Types;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Grasshopper.Kernel
{
    public enum GH_GetterResult { success, cancel }

    public abstract partial class GH_ActiveObject
    {
        /// <summary>"Runtime errors", "Runtime warnings" and "Runtime remarks", each only when it has messages.</summary>
        protected void Menu_AppendRuntimeMessages(ToolStripDropDown menu)
        {
            AppendMessageItems(menu, GH_RuntimeMessageLevel.Error, "Runtime errors");
            AppendMessageItems(menu, GH_RuntimeMessageLevel.Warning, "Runtime warnings");
            AppendMessageItems(menu, GH_RuntimeMessageLevel.Remark, "Runtime remarks");
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public partial class Param_Point
    {
        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            Menu_AppendItem(menu, "Set one Point", Menu_SetOnePoint, false);
        }

        private void Menu_SetOnePoint(object sender, EventArgs e)
        {
            GH_Point point = null;
            if (Prompt_Singular(ref point) != GH_GetterResult.success) return;
            PersistentData.Clear();
            PersistentData.Add(point);
            GH_Document document = OnPingDocument();
            if (document != null) document.NewSolution(false);
        }

        protected GH_GetterResult Prompt_Singular(ref GH_Point value)
        {
            using (GetPoint getter = new GetPoint())
            {
                getter.SetCommandPrompt("Point location");
                if (getter.Get() != GetResult.Point) return GH_GetterResult.cancel;
                value = new GH_Point(getter.Point());
                return GH_GetterResult.success;
            }
        }
    }

    /// <summary>
    /// Curves are referenced from the Rhino document or copied out of it; the Mode option switches
    /// between the two. The stand-in Rhino has no document, so no curve is ever picked.
    /// </summary>
    public partial class Param_Curve : GH_Param<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Contains a collection of generic curves", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("5f1bde6c-3a79-4b0e-8a28-41d7bf0c9a75"); } }

        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            Menu_AppendItem(menu, "Set one Curve", Menu_SetOneCurve, false);
        }

        private void Menu_SetOneCurve(object sender, EventArgs e)
        {
            GH_Curve curve = null;
            Prompt_Singular(ref curve);
        }

        protected GH_GetterResult Prompt_Singular(ref GH_Curve value)
        {
            bool copy = false;
            using (GetObject getter = new GetObject())
            {
                while (true)
                {
                    getter.ClearCommandOptions();
                    getter.SetCommandPrompt(copy ? "Curve or Edge to copy" : "Curve or Edge to reference");
                    int mode = getter.AddOption("Mode", copy ? "Copy" : "Reference");
                    if (getter.Get() != GetResult.Option || getter.OptionIndex() != mode) return GH_GetterResult.cancel;
                    copy = !copy;
                }
            }
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public partial class GH_Group
    {
        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            GH_ActiveObject.Menu_AppendItem(menu, "Select all", Menu_SelectAll, false);
            GH_ActiveObject.Menu_AppendItem(menu, "Add to group", Menu_AddToGroup, false).ToolTipText = "Add all selected objects to this group";
            GH_ActiveObject.Menu_AppendItem(menu, "Remove from group", Menu_RemoveFromGroup, false).ToolTipText = "Remove all selected objects from this group";
        }

        private void Menu_SelectAll(object sender, EventArgs e)
        {
            GH_Document document = OnPingDocument();
            if (document == null) return;
            foreach (IGH_DocumentObject obj in document.Objects)
                if (obj.Attributes != null) obj.Attributes.Selected = ObjectIDs.Contains(obj.InstanceGuid);
        }

        private void Menu_AddToGroup(object sender, EventArgs e)
        {
            GH_Document document = OnPingDocument();
            if (document != null) foreach (IGH_DocumentObject obj in document.SelectedObjects()) if (obj != this) AddObject(obj.InstanceGuid);
        }

        private void Menu_RemoveFromGroup(object sender, EventArgs e)
        {
            GH_Document document = OnPingDocument();
            if (document != null) foreach (IGH_DocumentObject obj in document.SelectedObjects()) ObjectIDs.Remove(obj.InstanceGuid);
        }
    }

    public partial class GH_Panel
    {
        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            // No handler, so choosing Edit Notes… does nothing. Grasshopper opens an editor for
            // the panel's text.
            Menu_AppendItem(menu, "Edit Notes…", null, false);
            Menu_AppendItem(menu, "Multiline Data", delegate { Properties.Multiline = !Properties.Multiline; Instances.RedrawCanvas(); }, Properties.Multiline);
            // No handler and never checked. In Grasshopper this item toggles the wrapping of the
            // panel's items.
            Menu_AppendItem(menu, "Wrap Items", null, false);
        }
    }

    /// <summary>Its type (unused by the stand-in), its popup, and its value in a hosted value editor.</summary>
    public partial class GH_NumberSlider
    {
        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            ToolStripMenuItem type = Menu_AppendItem(menu, "Slider type", null, false);
            foreach (string name in new[] { "Floating point", "Integers", "Even numbers", "Odd numbers" }) type.DropDownItems.Add(name);
            Menu_AppendItem(menu, "Edit…", delegate { new GH_NumberSliderPopup().Show(Instances.DocumentEditor); }, false);
            ToolStripMenuItem values = Menu_AppendItem(menu, "Values", null, false);
            // The editor starts at the slider's value, but nothing written in it is passed back to
            // the slider. Grasshopper's value box sets the slider's value.
            values.DropDownItems.Add(new ToolStripControlHost(new GH_NumericScrollerValueEditor { Value = (decimal)Value }));
        }
    }
}
