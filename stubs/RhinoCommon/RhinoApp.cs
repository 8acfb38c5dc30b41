// Stand-in for Rhino 8's RhinoCommon (Rhino.RhinoApp): the CAD host is not rebuilt. WriteLine
// writes to standard output, Idle is raised by the host stand-in, InvokeOnUiThread runs the
// delegate on the UI thread (the thread that first raised Idle), or at once when there is none.
using System;
using System.Windows.Forms;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static Control _ui;

        public static event EventHandler Idle;

        public static Version Version { get { return typeof(RhinoApp).Assembly.GetName().Version; } }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            Control ui = _ui;
            if (ui == null || !ui.InvokeRequired) { method.DynamicInvoke(args); return; }
            ui.Invoke(method, args);
        }

        /// <summary>Called by the host stand-in from its UI thread's idle loop.</summary>
        public static void RaiseIdle()
        {
            // A control of its own: Mono's WindowsFormsSynchronizationContext sends to whichever
            // thread first made one, not necessarily this one.
            if (_ui == null) { Control ui = new Control(); ui.CreateControl(); _ui = ui; }
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }
}
