// Stand-in for Grasshopper 8 (Grasshopper.Kernel.Types), a CAD host's plug-in that is not
// rebuilt: the data values that params hold, each with its type name and display text.
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public partial interface IGH_Goo
    {
        string TypeName { get; }
    }

    public abstract partial class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo(T value) { Value = value; }
        public T Value { get; set; }
        /// <summary>
        /// The stub's GH_Goo&lt;T&gt; asks its subclasses only for TypeName, whereas Grasshopper's
        /// own GH_Goo&lt;T&gt; also declares abstract members, such as IsValid, TypeDescription and
        /// Duplicate, that every goo type must implement.
        /// </summary>
        public abstract string TypeName { get; }
    }

    public partial class GH_Number : GH_Goo<double>
    {
        public GH_Number(double value) : base(value) { }
        public override string TypeName { get { return "Number"; } }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public partial class GH_Integer : GH_Goo<int>
    {
        public GH_Integer(int value) : base(value) { }
        public override string TypeName { get { return "Integer"; } }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }

    public partial class GH_String : GH_Goo<string>
    {
        public GH_String(string value) : base(value) { }
        public override string TypeName { get { return "Text"; } }
        public override string ToString() { return Value; }
    }

    public partial class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName { get { return "Point"; } }
        public override string ToString() { return "{" + Value + "}"; }
    }

    public partial class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName { get { return "Vector"; } }
        public override string ToString() { return "{" + Value + "}"; }
    }

    public partial class GH_Line : GH_Goo<Line>
    {
        public GH_Line(Line value) : base(value) { }
        public override string TypeName { get { return "Line"; } }
        public override string ToString() { return "Line (L:" + Value.Length.ToString("0.###", CultureInfo.InvariantCulture) + ")"; }
    }

    /// <summary>The stand-in makes no curves but lines; the type is named by the plug-in.</summary>
    public partial class GH_Curve : GH_Goo<Line>
    {
        public GH_Curve(Line value) : base(value) { }
        public override string TypeName { get { return "Curve"; } }
        public override string ToString() { return "Curve"; }
    }
}
