// Stand-in for Grasshopper 8 (Instances and its servers), a CAD host's plug-in that is not
// rebuilt: the settings server persists typed values to a file in the user's folder; the
// component server keeps the object proxies and search aliases and loads .gha assemblies from
// the folders the host gives it, calling each GH_AssemblyPriority.PriorityLoad.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public delegate void GH_CanvasCreatedEventHandler(GH_Canvas canvas);
    public delegate void GH_CanvasDestroyedEventHandler(GH_Canvas canvas);

    /// <summary>Display settings of the canvas, kept in the settings server.</summary>
    public static partial class CentralSettings
    {
        public static bool CanvasObjectIcons
        {
            get { return Instances.Settings.GetValue("Canvas.ObjectIcons", false); }
            set { Instances.Settings.SetValue("Canvas.ObjectIcons", value); }
        }
    }

    /// <summary>The active canvas, editor and servers of the session.</summary>
    public static partial class Instances
    {
        private static GH_SettingsServer _settings;

        public static event GH_CanvasCreatedEventHandler CanvasCreated;
        public static event GH_CanvasDestroyedEventHandler CanvasDestroyed;

        public static GH_Canvas ActiveCanvas { get; private set; }
        public static GH_DocumentEditor DocumentEditor { get; private set; }
        public static GH_ComponentServer ComponentServer { get; set; }
        public static bool IsComponentServer { get { return ComponentServer != null; } }
        /// <summary>
        /// Grasshopper keeps these settings in an XML file named after the server in the same
        /// folder, while this stub reads and writes its own tab-separated text file with a
        /// .settings extension, so the two never share values.
        /// </summary>
        public static GH_SettingsServer Settings { get { return _settings ?? (_settings = new GH_SettingsServer("grasshopper_kernel")); } }

        public static void RedrawCanvas() { if (ActiveCanvas != null) ActiveCanvas.Invalidate(); }

        /// <summary>Creates the editor on a document and announces its canvas.</summary>
        public static GH_DocumentEditor LoadDocumentEditor(GH_Document document)
        {
            GH_DocumentEditor editor = new GH_DocumentEditor();
            DocumentEditor = editor;
            ActiveCanvas = editor.Canvas;
            editor.Canvas.Document = document;
            CanvasCreated?.Invoke(editor.Canvas);
            return editor;
        }

        internal static void CloseEditor(GH_DocumentEditor editor)
        {
            if (DocumentEditor != editor) return;
            GH_Canvas canvas = ActiveCanvas;
            ActiveCanvas = null;
            DocumentEditor = null;
            if (canvas != null) CanvasDestroyed?.Invoke(canvas);
        }
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Typed values by key, written one a line ("key\ttype\tvalue") to a file in the user's folder.</summary>
    public partial class GH_SettingsServer
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly string _path;

        public GH_SettingsServer(string name)
        {
            _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", name + ".settings");
            if (!File.Exists(_path)) return;
            foreach (string line in File.ReadAllLines(_path))
            {
                string[] parts = line.Split(new[] { '\t' }, 3);
                if (parts.Length != 3) continue;
                string value = Uri.UnescapeDataString(parts[2]);
                switch (parts[1])
                {
                    case "bool": _values[parts[0]] = bool.Parse(value); break;
                    case "int": _values[parts[0]] = int.Parse(value, CultureInfo.InvariantCulture); break;
                    case "double": _values[parts[0]] = double.Parse(value, CultureInfo.InvariantCulture); break;
                    default: _values[parts[0]] = value; break;
                }
            }
        }

        public bool GetValue(string key, bool fallback) { object value; return _values.TryGetValue(key, out value) && value is bool ? (bool)value : fallback; }
        public int GetValue(string key, int fallback) { object value; return _values.TryGetValue(key, out value) && value is int ? (int)value : fallback; }
        public double GetValue(string key, double fallback) { object value; return _values.TryGetValue(key, out value) && value is double ? (double)value : fallback; }
        public string GetValue(string key, string fallback) { object value; return _values.TryGetValue(key, out value) && value is string ? (string)value : fallback; }
        public void SetValue(string key, bool value) { _values[key] = value; }
        public void SetValue(string key, int value) { _values[key] = value; }
        public void SetValue(string key, double value) { _values[key] = value; }
        public void SetValue(string key, string value) { _values[key] = value ?? string.Empty; }

        public void WritePersistentSettings()
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, object> pair in _values)
            {
                string type = pair.Value is bool ? "bool" : pair.Value is int ? "int" : pair.Value is double ? "double" : "string";
                lines.Add(pair.Key + "\t" + type + "\t" + Uri.EscapeDataString(Convert.ToString(pair.Value, CultureInfo.InvariantCulture)));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public partial interface IGH_ObjectProxy
    {
        Guid Guid { get; }
        Type Type { get; }
        GH_ObjectType Kind { get; }
        string Location { get; }
        IGH_InstanceDescription Desc { get; }
        IGH_DocumentObject CreateInstance();
    }

    /// <summary>A loadable object type: its description is read from one instance.</summary>
    public partial class GH_ObjectProxy : IGH_ObjectProxy
    {
        public GH_ObjectProxy(Type type)
        {
            Type = type;
            IGH_DocumentObject sample = CreateInstance();
            Desc = sample;
            Guid = sample.ComponentGuid;
            Location = type.Assembly.Location;
        }

        public Guid Guid { get; private set; }
        public Type Type { get; private set; }
        public GH_ObjectType Kind { get { return GH_ObjectType.CompiledObject; } }
        public string Location { get; private set; }
        public IGH_InstanceDescription Desc { get; private set; }
        public IGH_DocumentObject CreateInstance() { return (IGH_DocumentObject)Activator.CreateInstance(Type); }
    }

    public partial class GH_ComponentServer
    {
        private readonly Dictionary<Guid, List<string>> _aliases = new Dictionary<Guid, List<string>>();

        /// <summary>Starts with the objects of this assembly that a document can hold.</summary>
        public GH_ComponentServer()
        {
            ObjectProxies = new List<IGH_ObjectProxy>();
            LoadingExceptions = new List<string>();
            AssemblyInfos = new List<GH_AssemblyInfo>();
            AddProxies(typeof(GH_ComponentServer).Assembly);
        }

        public List<IGH_ObjectProxy> ObjectProxies { get; private set; }
        public List<string> LoadingExceptions { get; private set; }
        public List<GH_AssemblyInfo> AssemblyInfos { get; private set; }

        /// <summary>
        /// Loads every .gha of the folders: records its GH_AssemblyInfo, calls every
        /// GH_AssemblyPriority.PriorityLoad, and adds its objects unless a priority says Abort.
        /// </summary>
        public void LoadExternalAssemblies(IEnumerable<string> folders)
        {
            foreach (string folder in folders)
            {
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*.gha"))
                {
                    try
                    {
                        Assembly assembly = Assembly.LoadFrom(file);
                        bool proceed = true;
                        foreach (Type type in assembly.GetTypes())
                        {
                            if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) continue;
                            if (typeof(GH_AssemblyInfo).IsAssignableFrom(type)) AssemblyInfos.Add((GH_AssemblyInfo)Activator.CreateInstance(type));
                            else if (typeof(GH_AssemblyPriority).IsAssignableFrom(type) && ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) proceed = false;
                        }
                        if (proceed) AddProxies(assembly);
                    }
                    catch (Exception error)
                    {
                        LoadingExceptions.Add(file + ": " + (error.InnerException ?? error).Message);
                    }
                }
            }
        }

        private void AddProxies(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
                if (!type.IsAbstract && type.IsPublic && typeof(GH_DocumentObject).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
                    ObjectProxies.Add(new GH_ObjectProxy(type));
        }

        /// <summary>The object of that English name, a component before a parameter of the same name.</summary>
        public IGH_ObjectProxy FindObjectByName(string name)
        {
            List<IGH_ObjectProxy> found = ObjectProxies.FindAll(proxy => string.Equals(proxy.Desc.Name, name, StringComparison.OrdinalIgnoreCase));
            return found.Find(proxy => typeof(IGH_Component).IsAssignableFrom(proxy.Type)) ?? (found.Count == 0 ? null : found[0]);
        }

        public void AddAlias(string alias, Guid target)
        {
            List<string> keys;
            if (!_aliases.TryGetValue(target, out keys)) _aliases[target] = keys = new List<string>();
            if (!keys.Contains(alias)) keys.Add(alias);
        }

        public List<Guid> AliasTargets(string alias)
        {
            List<Guid> targets = new List<Guid>();
            foreach (KeyValuePair<Guid, List<string>> pair in _aliases) if (pair.Value.Contains(alias)) targets.Add(pair.Key);
            return targets;
        }

        public string GetAlias(Guid target)
        {
            List<string> keys;
            return _aliases.TryGetValue(target, out keys) ? GH_Alias.AliasToString(keys) : string.Empty;
        }

        /// <summary>Replaces all aliases of the target.</summary>
        public void SetAlias(string alias, Guid target) { _aliases[target] = new List<string>(GH_Alias.StringToAlias(alias)); }
    }

    public static partial class GH_DocumentIO
    {
        /// <summary>The stand-in's documents are text files and carry no thumbnail.</summary>
        public static System.Drawing.Bitmap GetDocumentThumbnail(string path) { return null; }
    }
}

namespace GH_IO.Serialization
{
    /// <summary>The plug-in names this namespace; the stand-in's documents use no archive.</summary>
    internal static class GH_ArchiveNamespace { }
}
