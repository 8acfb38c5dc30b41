/*
 * Attaches postfix callbacks with Harmony to two non-public Grasshopper methods: the banner's load
 * handler and the component server's loading-UI factory. Install first undoes any earlier patches.
 * It then accepts only a Grasshopper 8 assembly loaded from the expected folder next to the host
 * executable, and only when the IL of both targets has the exact shape that MatchesBannerLoad and
 * MatchesCreateUi check. The callbacks and the patched methods live in static fields shared by
 * Install, Restore and the postfixes. LastError holds the exception type name from a failed patch
 * or restore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Elrivia.GhTutor.Prompts
{
    public static class StartupBannerHooks
    {
        /// <summary>
        /// Harmony ID. Unpatch below passes the specific postfix, so only these two patches are
        /// removed.
        /// </summary>
        private const string Owner = "example.gh-tutor.startup-banner";
        private static readonly Harmony Patcher = new Harmony(Owner);
        /// <summary>
        /// These are looked up by name, so the strings must match the private postfix methods at
        /// the bottom of the class.
        /// </summary>
        private static readonly MethodInfo LoadedPostfix = typeof(StartupBannerHooks).GetMethod("BannerLoaded", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo CreatedPostfix = typeof(StartupBannerHooks).GetMethod("LoadingUiCreated", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// Each is set just before its Patch call, so if patching throws, Restore still knows what
        /// to unpatch.
        /// </summary>
        private static MethodInfo _loadHandler, _loadingUiFactory;
        private static Action<object> _onLoaded, _onCreated;
        public static string LastError { get; private set; }

        /// <summary>
        /// Earlier patches are always removed first. The method then returns false without patching
        /// if the assembly, either callback, a type, a method or an IL check fails. LastError is
        /// cleared only after every check passes. After the original method returns, each callback
        /// receives the patched instance, either a banner or a component server.
        /// </summary>
        public static bool Install(Assembly grasshopper, Action<object> onLoaded, Action<object> onCreated)
        {
            Restore();
            if (!IsOfficial(grasshopper) || onLoaded == null || onCreated == null)
                return false;
            Type banner = grasshopper.GetType("Grasshopper.GUI.GH_Banner", false);
            Type server = grasshopper.GetType("Grasshopper.Kernel.GH_ComponentServer", false);
            if (banner == null || server == null)
                return false;
            // The exact parameter list plus DeclaredOnly picks the (object, EventArgs) handler
            // declared on the banner type itself, not an inherited one.
            MethodInfo load = banner.GetMethod("GH_Banner_Load", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { typeof(object), typeof(EventArgs) }, null);
            MethodInfo create = server.GetMethod("CreateLoadingUI", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (!VoidInstance(load) || !VoidInstance(create))
                return false;
            try
            {
                if (!MatchesBannerLoad(load, grasshopper) || !MatchesCreateUi(create, grasshopper))
                    return false;
                LastError = null;
                _onLoaded = onLoaded;
                _onCreated = onCreated;
                _loadHandler = load;
                // If the second Patch throws, the catch calls Restore, which removes the first
                // patch because _loadHandler is already set.
                Patcher.Patch(load, postfix: new HarmonyMethod(LoadedPostfix));
                _loadingUiFactory = create;
                Patcher.Patch(create, postfix: new HarmonyMethod(CreatedPostfix));
                return true;
            }
            catch (Exception error) { LastError = error.GetType().Name; Restore(); return false; }
        }

        public static void Restore()
        {
            // The callbacks are cleared first, so the postfixes become no-ops even if an unpatch
            // below fails.
            _onLoaded = null; _onCreated = null;
            if (_loadHandler != null)
            {
                // A field is nulled only after a successful unpatch, so a later Restore or Install
                // retries one that failed.
                try { Patcher.Unpatch(_loadHandler, LoadedPostfix); _loadHandler = null; }
                catch (Exception e) { LastError = "Banner load restore: " + e.GetType().Name; }
            }
            if (_loadingUiFactory != null)
            {
                try { Patcher.Unpatch(_loadingUiFactory, CreatedPostfix); _loadingUiFactory = null; }
                catch (Exception e) { LastError = "Loading UI restore: " + e.GetType().Name; }
            }
        }

        /// <summary>
        /// Harmony fills __instance, by parameter name, with the patched object. Exceptions from
        /// the callbacks are swallowed so they never reach Grasshopper's own code.
        /// </summary>
        private static void BannerLoaded(object __instance) { try { if (_onLoaded != null) _onLoaded(__instance); } catch { } }
        private static void LoadingUiCreated(object __instance) { try { if (_onCreated != null) _onCreated(__instance); } catch { } }

        private static bool IsOfficial(Assembly assembly)
        {
            if (assembly == null || assembly.GetName().Name != "Grasshopper" || assembly.GetName().Version.Major != 8)
                return false;
            // The expected path is the executable's folder, up one level, then
            // Plug-ins\Grasshopper\Grasshopper.dll. Both paths are normalized, then compared
            // case-insensitively.
            string expected = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "..", "Plug-ins", "Grasshopper", "Grasshopper.dll"));
            return string.Equals(Path.GetFullPath(assembly.Location), expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The method must have a body, because the IL checks read it; static, generic and non-void
        /// targets are rejected.
        /// </summary>
        private static bool VoidInstance(MethodInfo method) { return method != null && !method.IsStatic && !method.ContainsGenericParameters && method.ReturnType == typeof(void) && method.GetMethodBody() != null; }

        /// <summary>
        /// Accepts the banner load method only if it stores a Bitmap exactly twice to _background
        /// and once to _foreground, and calls none of Show, Refresh or DoEvents. On its own type it
        /// may call only the three text-drawing methods that take a single Graphics, once each.
        /// </summary>
        private static bool MatchesBannerLoad(MethodInfo method, Assembly gh)
        {
            int background = 0, foreground = 0, title = 0, version = 0, copyright = 0;
            List<CodeInstruction> code = new List<CodeInstruction>(PatchProcessor.GetOriginalInstructions(method));
            foreach (CodeInstruction instruction in code)
            {
                // Stores to fields of other types are ignored. Storing to any other field on the
                // banner type, or to a field that is not a Bitmap, rejects the method.
                FieldInfo field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Stfld && field != null && field.DeclaringType == method.DeclaringType)
                {
                    if (field.FieldType.FullName != "System.Drawing.Bitmap")
                        return false;
                    if (field.Name == "_background") background++;
                    else if (field.Name == "_foreground") foreground++;
                    else return false;
                }
                // Constructors are ConstructorInfo, not MethodInfo, so newobj instructions are
                // skipped here.
                MethodInfo called = instruction.operand as MethodInfo;
                if (called == null)
                    continue;
                if (called.Name == "Show" || called.Name == "Refresh" || called.Name == "DoEvents")
                    return false;
                // Calls into other types are allowed, apart from the names rejected just above.
                if (called.DeclaringType.Assembly != gh || called.DeclaringType != method.DeclaringType)
                    continue;
                if (!OneGraphics(called))
                    return false;
                if (called.Name == "DrawTitleText") title++;
                else if (called.Name == "DrawVersionText") version++;
                else if (called.Name == "DrawCopyrightText") copyright++;
                else return false;
            }
            int end = code.Count;
            return background == 2 && foreground == 1 && title == 1 && version == 1 && copyright == 1 && end >= 10 &&
                   code[end - 1].opcode == OpCodes.Ret && IsDirectCall(code[end - 2], method.DeclaringType, "DrawCopyrightText") &&
                   IsDirectCall(code[end - 5], method.DeclaringType, "DrawVersionText") && IsDirectCall(code[end - 8], method.DeclaringType, "DrawTitleText");
        }

        /// <summary>
        /// Accepts the factory only if it stores exactly one GH_Banner to _banner and one progress
        /// dialog to _progress, calls parameterless DestroyLoadingUI once, and calls Show once, as
        /// Form.Show(IWin32Window). Any other stored field of its own type, or any other Show
        /// overload, rejects it.
        /// </summary>
        private static bool MatchesCreateUi(MethodInfo method, Assembly gh)
        {
            int banner = 0, progress = 0, show = 0, destroy = 0;
            foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(method))
            {
                FieldInfo field = instruction.operand as FieldInfo;
                if (instruction.opcode == OpCodes.Stfld && field != null && field.DeclaringType == method.DeclaringType)
                {
                    if (field.Name == "_banner" && field.FieldType.Assembly == gh && field.FieldType.FullName == "Grasshopper.GUI.GH_Banner") banner++;
                    else if (field.Name == "_progress" && field.FieldType.Assembly == gh && field.FieldType.FullName == "Grasshopper.GUI.GH_ParseAssemblyProgressDialog") progress++;
                    else return false;
                }
                MethodInfo called = instruction.operand as MethodInfo;
                if (called == null)
                    continue;
                if (called.DeclaringType == method.DeclaringType && called.Name == "DestroyLoadingUI" && called.GetParameters().Length == 0)
                    destroy++;
                if (called.Name == "Show")
                {
                    ParameterInfo[] parameters = called.GetParameters();
                    if (called.DeclaringType.FullName != "System.Windows.Forms.Form" || parameters.Length != 1 || parameters[0].ParameterType.FullName != "System.Windows.Forms.IWin32Window")
                        return false;
                    show++;
                }
            }
            return banner == 1 && progress == 1 && show == 1 && destroy == 1;
        }

        private static bool OneGraphics(MethodInfo method)
        {
            ParameterInfo[] parameters = method.GetParameters();
            return method.ReturnType == typeof(void) && parameters.Length == 1 && parameters[0].ParameterType.FullName == "System.Drawing.Graphics";
        }

        private static bool IsDirectCall(CodeInstruction instruction, Type type, string name)
        {
            MethodInfo method = instruction.operand as MethodInfo;
            // Requires the plain call opcode, so a callvirt to the same method does not match.
            return instruction.opcode == OpCodes.Call && method != null && method.DeclaringType == type && method.Name == name && OneGraphics(method);
        }
    }
}
