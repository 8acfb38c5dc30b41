/*
 * Runs inside the Rhino process and waits for Grasshopper to load. It then checks that
 * RhinoCommon, Grasshopper and the sibling Elrivia.GhTutor assembly match their expected paths and
 * versions, and invokes a prepare method from the tutor assembly, passing it a license check that
 * runs in the background. Start does the runtime check and starts validation, then catches
 * Grasshopper whether it is already loaded or arrives later through AssemblyLoad. TryPrepare does
 * the remaining checks under _sync, which it shares with Dispose. Any failure is logged and leads
 * to Dispose, which unhooks the event and invokes the captured restore method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Elrivia.GhTutor.Startup
{
    internal sealed class StartupSession : IDisposable
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Passed to the prepare method so it can consume the license result, and started before
        /// the AssemblyLoad handler is attached.
        /// </summary>
        private Task<bool> _validation;
        /// <summary>
        /// Volatile because ValidateInstalledLicense reads it on a thread-pool thread without
        /// taking the lock.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// The lock is re-entrant, so Assembly.LoadFrom raising AssemblyLoad on this same thread
        /// could re-enter TryPrepare; this flag makes that nested call return at once.
        /// </summary>
        private bool _processing;
        private bool _prepared;
        private string _grasshopperPath;
        private string _tutorPath;
        private Version _version;
        /// <summary>
        /// Set before prepare is invoked, so if prepare throws, the Dispose in the catch block
        /// still undoes its work.
        /// </summary>
        private MethodInfo _restore;

        internal void Start()
        {
            try
            {
                string rhinoPath = Process.GetCurrentProcess().MainModule.FileName;
                _grasshopperPath = StartupIdentity.GrasshopperPath(rhinoPath);
                Assembly rhinoCommon = typeof(Rhino.RhinoApp).Assembly;
                // .NET Framework reports major version 4, so 5 or higher identifies the .NET
                // runtime and selects its RhinoCommon location.
                bool coreRuntime = Environment.Version.Major >= 5;
                string rhinoCommonPath = StartupIdentity.RhinoCommonPath(rhinoPath, coreRuntime);
                // Compares the RhinoCommon actually loaded against the assembly name read from the
                // expected file on disk.
                if (!StartupIdentity.MatchesRhinoCommon(rhinoCommon.GetName(), rhinoCommon.Location, AssemblyName.GetAssemblyName(rhinoCommonPath), rhinoPath, coreRuntime))
                    throw new StartupRejectedException("当前 Rhino 运行库身份不匹配。");
                Assembly currentAssembly = typeof(StartupSession).Assembly;
                _version = currentAssembly.GetName().Version;
                _tutorPath = StartupIdentity.TutorPath(currentAssembly.Location);
                _validation = Task.Run(delegate { return ValidateInstalledLicense(); });
                // The handler is attached before the scan, so a Grasshopper load between the two
                // steps is not missed; if both paths see it, the flags make the second call a
                // no-op.
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(loaded.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase)) { TryPrepare(loaded); break; }
                }
            }
            catch (Exception error)
            {
                LogFailure("启动引导未启用", error);
                // Also runs when the handler was never attached; removing an unattached handler
                // has no effect.
                Dispose();
            }
        }

        private bool ValidateInstalledLicense()
        {
            try
            {
                Elrivia.GhTutor.Licensing.LicenseCheckResult result = Elrivia.GhTutor.Licensing.ActivationService.LoadInstalledLicense();
                // Once the session is stopped, failures are no longer logged.
                if (!result.IsValid && !_stopped) Log("启动授权未通过，保持原版显示（" + result.FailureReason + "）。");
                return result.IsValid;
            }
            catch (Exception error)
            {
                if (!_stopped) LogFailure("启动授权验证失败，保持原版显示", error);
                return false;
            }
        }

        private void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            if (string.Equals(args.LoadedAssembly.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase))
                TryPrepare(args.LoadedAssembly);
        }

        private void TryPrepare(Assembly grasshopper)
        {
            lock (_sync)
            {
                if (_stopped || _processing || _prepared) return;
                _processing = true;
                try
                {
                    // Reads the name from the file without loading it, which gives the version
                    // that the loaded Grasshopper must match.
                    AssemblyName grasshopperName = AssemblyName.GetAssemblyName(_grasshopperPath);
                    if (grasshopperName.Name != "Grasshopper" || grasshopperName.Version.Major != 8 || !StartupIdentity.Matches(grasshopper.GetName(), grasshopper.Location, "Grasshopper", grasshopperName.Version, _grasshopperPath))
                        throw new StartupRejectedException("Grasshopper 不是当前 Rhino 的官方程序集。");
                    // Rejects any second Grasshopper assembly besides the instance being prepared.
                    foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                        if (string.Equals(loaded.GetName().Name, "Grasshopper", StringComparison.OrdinalIgnoreCase) && !object.ReferenceEquals(loaded, grasshopper))
                            throw new StartupRejectedException("发现重复的 Grasshopper 程序集。");
                    if (!File.Exists(_tutorPath)) throw new StartupRejectedException("同安装目录缺少主插件。");
                    AssemblyName tutorName = AssemblyName.GetAssemblyName(_tutorPath);
                    if (!StartupIdentity.Matches(tutorName, _tutorPath, "Elrivia.GhTutor", _version, _tutorPath))
                        throw new StartupRejectedException("同目录主插件版本不匹配。");
                    Assembly tutor = null;
                    foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        if (!string.Equals(loaded.GetName().Name, "Elrivia.GhTutor", StringComparison.OrdinalIgnoreCase)) continue;
                        // A second loaded tutor assembly, or one from another path or version,
                        // rejects the session.
                        if (tutor != null || !StartupIdentity.Matches(loaded.GetName(), loaded.Location, "Elrivia.GhTutor", _version, _tutorPath))
                            throw new StartupRejectedException("已载入的主插件目录或版本冲突。");
                        tutor = loaded;
                    }
                    if (tutor == null) tutor = Assembly.LoadFrom(_tutorPath);
                    if (!StartupIdentity.Matches(tutor.GetName(), tutor.Location, "Elrivia.GhTutor", _version, _tutorPath))
                        throw new StartupRejectedException("主插件载入结果身份不匹配。");
                    MethodInfo prepare, restore;
                    // Extracts the prepare and restore methods from the banner type; GetType is
                    // called with false, so a missing type comes back as null rather than throwing
                    // here.
                    StartupIdentity.BannerMethods(tutor.GetType("Elrivia.GhTutor.BannerStartupLocalization", false), out prepare, out restore);
                    _restore = restore;
                    prepare.Invoke(null, new object[] { _validation });
                    _prepared = true;
                }
                catch (Exception error)
                {
                    LogFailure("启动显示保留原版", error);
                    Dispose();
                }
                finally { _processing = false; }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Makes Dispose idempotent, so restore runs at most once.
                if (_stopped) return;
                _stopped = true;
                AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
                MethodInfo restore = _restore;
                _restore = null;
                _prepared = false;
                try { if (restore != null) restore.Invoke(null, null); }
                catch (Exception error) { LogFailure("启动显示清理未完成", error); }
            }
        }

        private static void LogFailure(string message, Exception error)
        {
            while (error is TargetInvocationException && error.InnerException != null) error = error.InnerException;
            // Only rejection messages are logged verbatim; for any other exception, only its type
            // name is logged.
            Log(message + "：" + (error is StartupRejectedException ? error.Message : error.GetType().Name + "。"));
        }

        private static void Log(string message)
        {
            // If Rhino's command line cannot be written, the same text goes to Trace instead.
            try { Rhino.RhinoApp.WriteLine("课程助手：" + message); }
            catch { Trace.WriteLine("课程助手：" + message); }
        }
    }
}
