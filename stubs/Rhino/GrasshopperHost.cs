// Stand-in for Rhino 8's Rhino.exe: the Grasshopper part. Kept apart from Program so that
// Grasshopper.dll is first needed after the assembly resolver is in place.
using System;
using System.Drawing;
using System.IO;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Rhino.Host
{
    internal static class GrasshopperHost
    {
        internal static void Open(string folder, string documentFile)
        {
            GH_ComponentServer server = new GH_ComponentServer();
            Instances.ComponentServer = server;
            server.LoadExternalAssemblies(new[] { folder });
            foreach (GH_AssemblyInfo info in server.AssemblyInfos) RhinoApp.WriteLine("Grasshopper loaded " + info.Name + " " + info.Version);
            foreach (string error in server.LoadingExceptions) RhinoApp.WriteLine("Grasshopper could not load " + error);

            GH_Document document = documentFile == null ? new GH_Document() : Read(server, documentFile);
            document.NewSolution(true);
            Instances.LoadDocumentEditor(document).Show();
            // Runs while an editor is open, so one that is closed and reopened keeps the session.
            System.Windows.Forms.ApplicationContext session = new System.Windows.Forms.ApplicationContext();
            System.Windows.Forms.Application.Idle += delegate
            {
                RhinoApp.RaiseIdle();
                if (Instances.DocumentEditor == null) session.ExitThread();
            };
            System.Windows.Forms.Application.Run(session);
        }

        /// <summary>
        /// One object a line: a component's English name, "panel: text", "panel: &lt;" (a panel fed by
        /// the first output of the object on the line before), or "group: name", which groups the
        /// objects since the last group. Objects go left to right, a row a group.
        /// </summary>
        private static GH_Document Read(GH_ComponentServer server, string file)
        {
            GH_Document document = new GH_Document { FilePath = Path.GetFullPath(file) };
            GH_Group open = new GH_Group();
            PointF next = new PointF(60, 60);
            IGH_DocumentObject previous = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                IGH_DocumentObject obj;
                if (line.StartsWith("group:", StringComparison.OrdinalIgnoreCase))
                {
                    open.NickName = line.Substring(6).Trim();
                    document.AddObject(open, false);
                    open = new GH_Group();
                    next = new PointF(60, next.Y + 160);
                    continue;
                }
                if (line.StartsWith("panel:", StringComparison.OrdinalIgnoreCase))
                {
                    GH_Panel panel = new GH_Panel();
                    string text = line.Substring(6).Trim();
                    if (text == "<") panel.AddSource(previous is IGH_Component component ? component.Params.Output[0] : previous as IGH_Param);
                    else if (text.Length > 0) panel.UserText = text;
                    obj = panel;
                }
                else
                {
                    IGH_ObjectProxy proxy = server.FindObjectByName(line);
                    if (proxy == null) { RhinoApp.WriteLine("Unknown object in " + file + ": " + line); continue; }
                    obj = proxy.CreateInstance();
                }
                obj.Attributes.Pivot = next;
                next = new PointF(next.X + 220, next.Y);
                document.AddObject(obj, false);
                open.AddObject(obj.InstanceGuid);
                previous = obj;
            }
            document.IsModified = false;
            return document;
        }
    }
}
