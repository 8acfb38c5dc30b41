// Stand-in for Rhino 8's Rhino.exe, the CAD host that is not rebuilt. Start:
//   Rhino.exe [plug-in folder] [document.txt]
// It loads the start-up plug-in (.rhp) of the plug-in folder and calls its OnLoad, creates
// Grasshopper's component server over that folder (which calls each .gha's PriorityLoad), opens
// the editor on the document read from the text file, raises RhinoApp.Idle while the message
// loop is idle, and calls OnShutdown at exit.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Rhino.Host
{
    internal static class Program
    {
        private const string StartupFile = "Elrivia.GhTutor.Startup.rhp";

        [STAThread]
        private static int Main(string[] args)
        {
            // Grasshopper.dll and RhinoCommon.dll sit beside this program or, as installed, in
            // ..\Plug-ins\Grasshopper.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveHostAssembly;
            return Run(args);
        }

        private static int Run(string[] args)
        {
            string folder = args.FirstOrDefault(Directory.Exists) ?? FindPluginFolder();
            string documentFile = args.FirstOrDefault(File.Exists);
            RhinoApp.WriteLine("Plug-in folder: " + folder);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // RhinoApp.InvokeOnUiThread finds this thread from its first idle call: make that
            // call now, so work posted back before the message loop runs waits for it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            RhinoApp.RaiseIdle();

            PlugIns.PlugIn plugIn = LoadStartupPlugIn(folder);
            try
            {
                GrasshopperHost.Open(folder, documentFile);
            }
            finally
            {
                if (plugIn != null) plugIn.Shutdown();
            }
            return 0;
        }

        /// <summary>The installed package folder once a package stands there, as Rhino loads it; else the plug-in's build output above this program.</summary>
        private static string FindPluginFolder()
        {
            string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", "8.0", "elrivia-gh-tutor", "0.2.23", "net48");
            if (Directory.Exists(installed)) return installed;
            for (DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); directory != null; directory = directory.Parent)
            {
                foreach (string configuration in new[] { "Debug", "Release" })
                {
                    string output = Path.Combine(directory.FullName, "Elrivia.GhTutor", "bin", configuration, "net48");
                    if (Directory.Exists(output)) return output;
                }
            }
            return installed;
        }

        private static PlugIns.PlugIn LoadStartupPlugIn(string folder)
        {
            string path = Path.Combine(folder, StartupFile);
            if (!File.Exists(path)) { RhinoApp.WriteLine("No start-up plug-in at " + path); return null; }
            Type type = Assembly.LoadFrom(path).GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(PlugIns.PlugIn).IsAssignableFrom(t));
            if (type == null) { RhinoApp.WriteLine("No PlugIn class in " + path); return null; }
            PlugIns.PlugIn plugIn = (PlugIns.PlugIn)Activator.CreateInstance(type);
            string error = string.Empty;
            PlugIns.LoadReturnCode result = plugIn.Load(ref error);
            RhinoApp.WriteLine("Loaded " + type.Name + ": " + result + (string.IsNullOrEmpty(error) ? string.Empty : " (" + error + ")"));
            return plugIn;
        }

        private static Assembly ResolveHostAssembly(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (name != "Grasshopper" && name != "RhinoCommon") return null;
            string here = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string candidate in new[] { Path.Combine(here, name + ".dll"), Path.Combine(here, "..", "Plug-ins", "Grasshopper", name + ".dll") })
                if (File.Exists(candidate)) return Assembly.LoadFrom(candidate);
            return null;
        }
    }
}
