// Stand-in for Grasshopper 8 (GH_Document), a CAD host's plug-in that is not rebuilt: a document
// holds objects in drawing order and a selection, finds them by id or point and solves them.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Grasshopper.Kernel
{
    public partial class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public GH_Document() { DocumentID = Guid.NewGuid(); FilePath = string.Empty; }

        public Guid DocumentID { get; private set; }
        public string FilePath { get; set; }
        public bool IsModified { get; set; }
        public IList<IGH_DocumentObject> Objects { get { return _objects.AsReadOnly(); } }

        public void AddObject(IGH_DocumentObject obj, bool recordUndo)
        {
            if (obj == null || _objects.Contains(obj)) return;
            GH_DocumentObject own = obj as GH_DocumentObject;
            if (own != null) own.Document = this;
            _objects.Add(obj);
            IsModified = true;
        }

        public List<IGH_DocumentObject> SelectedObjects()
        {
            List<IGH_DocumentObject> selected = new List<IGH_DocumentObject>();
            foreach (IGH_DocumentObject obj in _objects) if (obj.Attributes != null && obj.Attributes.Selected) selected.Add(obj);
            return selected;
        }

        public void Select(IGH_DocumentObject obj, bool add)
        {
            foreach (IGH_DocumentObject other in _objects) if (other.Attributes != null && (!add || other == obj)) other.Attributes.Selected = other == obj;
        }

        /// <summary>Finds an object by instance id, top-level only or also among component ports.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (IGH_DocumentObject obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                IGH_Component component = obj as IGH_Component;
                if (topLevelOnly || component == null) continue;
                foreach (IGH_Param port in component.Params.Input) if (port.InstanceGuid == id) return port;
                foreach (IGH_Param port in component.Params.Output) if (port.InstanceGuid == id) return port;
            }
            return null;
        }

        /// <summary>
        /// The attributes under a canvas point: the topmost object, a port before its component,
        /// and a group only where no object of it is hit.
        /// </summary>
        public IGH_Attributes FindAttribute(PointF point, bool topLevelOnly)
        {
            IGH_Attributes group = null;
            for (int index = _objects.Count - 1; index >= 0; index--)
            {
                IGH_Attributes attributes = _objects[index].Attributes;
                if (attributes == null || !attributes.Bounds.Contains(point)) continue;
                if (_objects[index] is Special.GH_Group) { if (group == null) group = attributes; continue; }
                IGH_Component component = _objects[index] as IGH_Component;
                if (!topLevelOnly && component != null)
                {
                    foreach (IGH_Param port in component.Params.Input) if (port.Attributes.Bounds.Contains(point)) return port.Attributes;
                    foreach (IGH_Param port in component.Params.Output) if (port.Attributes.Bounds.Contains(point)) return port.Attributes;
                }
                return attributes;
            }
            return group;
        }

        public GH_RelevantObjectData RelevantObjectAtPoint(PointF point)
        {
            IGH_Attributes attributes = FindAttribute(point, false);
            return attributes == null ? null : new GH_RelevantObjectData(attributes);
        }

        /// <summary>Solves every object in document order: params and components read their sources; then redraws the canvas.</summary>
        public void NewSolution(bool expireAll)
        {
            foreach (IGH_DocumentObject obj in _objects)
            {
                GH_ActiveObject active = obj as GH_ActiveObject;
                if (active == null) continue;
                IGH_Component component = obj as IGH_Component;
                if (component != null) foreach (IGH_Param input in component.Params.Input) ((GH_ActiveObject)input).Solve();
                active.Solve();
            }
            Instances.RedrawCanvas();
        }
    }

    /// <summary>What lies under a point: the object hit, its top-level owner and the port, if any.</summary>
    public partial class GH_RelevantObjectData
    {
        public GH_RelevantObjectData(IGH_Attributes attributes)
        {
            Object = attributes.DocObject;
            TopLevelObject = attributes.IsTopLevel ? attributes.DocObject : attributes.Parent.DocObject;
            Parameter = attributes.IsTopLevel ? null : attributes.DocObject as IGH_Param;
        }

        public IGH_DocumentObject Object { get; private set; }
        public IGH_DocumentObject TopLevelObject { get; private set; }
        public IGH_Param Parameter { get; private set; }
    }
}
