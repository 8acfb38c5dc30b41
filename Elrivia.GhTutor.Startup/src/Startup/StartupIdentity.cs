/*
 * Works out where the start-up plug-in expects its files, from its own location and from the Rhino
 * process path, and checks loaded assemblies and the main plug-in's early display methods against
 * those expectations. A broken path or interface throws StartupRejectedException. The Matches
 * checks answer false instead, and both rely on SamePath.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Elrivia.GhTutor.Startup
{
    internal static class StartupIdentity
    {
        /// <summary>
        /// The main plug-in is expected beside the start-up file, so a start-up file in folder D
        /// gives D\Elrivia.GhTutor.gha.
        /// </summary>
        internal static string TutorPath(string startupPath)
        {
            if (string.IsNullOrWhiteSpace(startupPath) || !Path.IsPathRooted(startupPath)) { throw new StartupRejectedException("启动插件缺少可核对的安装路径。"); }
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(startupPath)), "Elrivia.GhTutor.gha");
        }

        /// <summary>
        /// Only a rooted path ending in Rhino.exe, in any case, passes; R\System\Rhino.exe gives
        /// R\Plug-ins\Grasshopper\Grasshopper.dll.
        /// </summary>
        internal static string GrasshopperPath(string processPath)
        {
            if (string.IsNullOrWhiteSpace(processPath) || !Path.IsPathRooted(processPath) || !string.Equals(Path.GetFileName(processPath), "Rhino.exe", StringComparison.OrdinalIgnoreCase)) { throw new StartupRejectedException("启动显示只支持 Rhino 进程。"); }
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(processPath), "..", "Plug-ins", "Grasshopper", "Grasshopper.dll"));
        }

        internal static bool Matches(AssemblyName name, string location, string expectedName, Version version, string expectedPath)
        {
            // Two null versions count as equal here, since object.Equals is used.
            return name != null && string.Equals(name.Name, expectedName, StringComparison.Ordinal) && object.Equals(name.Version, version) && SamePath(location, expectedPath);
        }

        internal static string RhinoCommonPath(string processPath, bool coreRuntime)
        {
            // Called only for its process check, which throws for anything but Rhino.exe; the
            // returned path is discarded.
            GrasshopperPath(processPath);
            var directory = Path.GetDirectoryName(Path.GetFullPath(processPath));
            return coreRuntime ? Path.Combine(directory, "netcore", "RhinoCommon.dll") : Path.Combine(directory, "RhinoCommon.dll");
        }

        internal static bool MatchesRhinoCommon(AssemblyName loaded, string location, AssemblyName official, string processPath, bool coreRuntime)
        {
            // Every test must pass: the name RhinoCommon, major version 8, the expected key token
            // as uppercase hex, and an identical loaded full name. A bad process path still throws
            // from RhinoCommonPath.
            if (official != null && official.Name == "RhinoCommon" && official.Version != null && official.Version.Major == 8)
            {
                var token = BitConverter.ToString(official.GetPublicKeyToken() ?? new byte[0]).Replace("-", "");
                if (token == "552281E97C755530" && loaded != null && string.Equals(loaded.FullName, official.FullName, StringComparison.Ordinal))
                {
                    return SamePath(location, RhinoCommonPath(processPath, coreRuntime));
                }
            }
            return false;
        }

        internal static bool SamePath(string path, string expected)
        {
            // Blank or relative paths never match, and a path that GetFullPath rejects gives false
            // rather than an exception.
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(expected) || !Path.IsPathRooted(path) || !Path.IsPathRooted(expected)) { return false; }
            try { return string.Equals(Path.GetFullPath(path), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        internal static void BannerMethods(Type type, out MethodInfo prepare, out MethodInfo restore)
        {
            // A null type leaves both lookups null, so it is rejected below like a missing method.
            prepare = type?.GetMethod("PrepareEarly", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new Type[] { typeof(Task<bool>) }, null);
            restore = type?.GetMethod("RestoreEarly", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (prepare == null || restore == null || prepare.ReturnType != typeof(void) || restore.ReturnType != typeof(void) || prepare.ContainsGenericParameters || restore.ContainsGenericParameters) { throw new StartupRejectedException("当前主插件缺少匹配的早期显示接口。"); }
        }
    }
}
