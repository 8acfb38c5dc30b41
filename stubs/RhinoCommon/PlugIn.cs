// Stand-in for Rhino 8's RhinoCommon (Rhino.PlugIns): the CAD host is not rebuilt. The host
// stand-in creates the plug-in, calls OnLoad at start and OnShutdown when it exits.
namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2 }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract partial class PlugIn
    {
        public virtual PlugInLoadTime LoadTime { get { return PlugInLoadTime.WhenNeeded; } }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) { return LoadReturnCode.Success; }

        protected virtual void OnShutdown() { }

        /// <summary>The host stand-in's call into OnLoad.</summary>
        public LoadReturnCode Load(ref string errorMessage) { return OnLoad(ref errorMessage); }

        /// <summary>The host stand-in's call into OnShutdown.</summary>
        public void Shutdown() { OnShutdown(); }
    }
}
