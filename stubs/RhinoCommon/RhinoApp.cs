// Stand-in for Rhino 8's RhinoCommon (Rhino.RhinoApp): the CAD host is not rebuilt. WriteLine
// writes to standard output, Idle is raised by the host stand-in, InvokeOnUiThread runs the
// delegate on the UI thread, or at once when there is none.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static SynchronizationContext _ui;

        public static event EventHandler Idle;

        public static Version Version { get { return typeof(RhinoApp).Assembly.GetName().Version; } }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            SynchronizationContext ui = _ui;
            if (ui == null || ui == SynchronizationContext.Current) { method.DynamicInvoke(args); return; }
            ui.Send(delegate { method.DynamicInvoke(args); }, null);
        }

        /// <summary>Called by the host stand-in from its UI thread's idle loop.</summary>
        public static void RaiseIdle()
        {
            if (_ui == null && SynchronizationContext.Current is WindowsFormsSynchronizationContext) _ui = SynchronizationContext.Current;
            Idle?.Invoke(null, EventArgs.Empty);
        }
    }
}
