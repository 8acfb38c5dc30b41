// Stand-in for Grasshopper 8 (Grasshopper.Kernel.Parameters), a CAD host's plug-in that is not
// rebuilt: the params that the components and the plug-in name, with invented ids.
using System;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public partial class Param_Number : GH_Param<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Contains a collection of floating point numbers", "Params", "Primitive", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("b9f1e17a-c784-4ac7-95b7-38ac86a5b6e6"); } }
        public bool AngleParameter { get; set; }
    }

    public partial class Param_Integer : GH_Param<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Contains a collection of integer numbers", "Params", "Primitive", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("d32b709c-dd50-42b0-9c06-a881fc9e8991"); } }
    }

    public partial class Param_Point : GH_Param<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Contains a collection of three-dimensional points", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("aaa3bf84-71ce-4bfc-9fe1-25d807c8ec1f"); } }
    }

    public partial class Param_Vector : GH_Param<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Contains a collection of three-dimensional vectors", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("c3aa714f-c76b-4b51-86c2-318b7dbfaa6c"); } }
    }

    public partial class Param_Line : GH_Param<GH_Line>
    {
        public Param_Line() : base("Line", "Ln", "Contains a collection of line segments", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid { get { return new Guid("633c7fbe-706e-43d7-85c4-4c0ed6959c2a"); } }
    }

    public partial interface IGH_ExpressionParameter { }
}
