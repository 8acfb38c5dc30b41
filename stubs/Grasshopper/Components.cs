// Stand-in for Grasshopper 8 (a few of its components), a CAD host's plug-in that is not
// rebuilt: Addition, Construct Point and Line, with invented ids, solving for real.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Components
{
    public partial class Component_Addition : GH_Component
    {
        public Component_Addition() : base("Addition", "A+B", "Mathematical addition", "Maths", "Operators") { }
        public override Guid ComponentGuid { get { return new Guid("03cdf421-4976-45f7-ad89-ded6fc5bdf0c"); } }

        protected override void RegisterInputParams(List<IGH_Param> inputs)
        {
            inputs.Add(Port(new Param_Number(), "A", "A", "First item for addition"));
            inputs.Add(Port(new Param_Number(), "B", "B", "Second item for addition"));
        }

        protected override void RegisterOutputParams(List<IGH_Param> outputs)
        {
            outputs.Add(Port(new Param_Number(), "Result", "R", "Result of addition"));
        }

        protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs)
        {
            return new IGH_Goo[] { new GH_Number(((GH_Number)inputs[0]).Value + ((GH_Number)inputs[1]).Value) };
        }
    }

    public partial class Component_ConstructPoint : GH_Component
    {
        public Component_ConstructPoint() : base("Construct Point", "Pt", "Construct a point from {xyz} coordinates.", "Vector", "Point") { }
        public override Guid ComponentGuid { get { return new Guid("9caab565-bfa2-4b64-97d3-3615d36184bd"); } }

        protected override void RegisterInputParams(List<IGH_Param> inputs)
        {
            inputs.Add(Zero(Port(new Param_Number(), "X coordinate", "X", "{x} coordinate")));
            inputs.Add(Zero(Port(new Param_Number(), "Y coordinate", "Y", "{y} coordinate")));
            inputs.Add(Zero(Port(new Param_Number(), "Z coordinate", "Z", "{z} coordinate")));
        }

        protected override void RegisterOutputParams(List<IGH_Param> outputs)
        {
            outputs.Add(Port(new Param_Point(), "Point", "Pt", "Point coordinate"));
        }

        protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs)
        {
            return new IGH_Goo[] { new GH_Point(new Point3d(Coordinate(inputs[0]), Coordinate(inputs[1]), Coordinate(inputs[2]))) };
        }

        private static IGH_Param Zero(IGH_Param port) { ((Param_Number)port).PersistentData.Add(new GH_Number(0.0)); return port; }

        private static double Coordinate(IGH_Goo value) { return value == null ? 0.0 : ((GH_Number)value).Value; }
    }

    public partial class Component_Line : GH_Component
    {
        public Component_Line() : base("Line", "Ln", "Create a line between two points.", "Curve", "Primitive") { }
        public override Guid ComponentGuid { get { return new Guid("dc5fdfbb-dbe7-41c9-bf96-ce3257f6362a"); } }

        protected override void RegisterInputParams(List<IGH_Param> inputs)
        {
            inputs.Add(Port(new Param_Point(), "Start Point", "A", "Line start point"));
            inputs.Add(Port(new Param_Point(), "End Point", "B", "Line end point"));
        }

        protected override void RegisterOutputParams(List<IGH_Param> outputs)
        {
            outputs.Add(Port(new Param_Line(), "Line", "L", "Line segment"));
        }

        protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs)
        {
            Point3d a = ((GH_Point)inputs[0]).Value, b = ((GH_Point)inputs[1]).Value;
            if (a.DistanceTo(b) == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Start and end points are coincident"); return null; }
            return new IGH_Goo[] { new GH_Line(new Line(a, b)) };
        }
    }
}
