// Stand-in for Grasshopper 8 (Grasshopper.Kernel.Types), a CAD host's plug-in that is not
// rebuilt: the date and time value, whose text the plug-in's panel display translates.
using System;
using System.Globalization;

namespace Grasshopper.Kernel.Types
{
    public partial class GH_Time : GH_Goo<DateTime>
    {
        public GH_Time(DateTime value) : base(value) { }
        public override string TypeName { get { return "Time"; } }
        public override string ToString() { return Value.ToString(CultureInfo.InvariantCulture); }
    }
}
