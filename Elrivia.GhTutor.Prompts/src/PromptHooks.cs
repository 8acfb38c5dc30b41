using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace Elrivia.GhTutor.Prompts
{
    /// <summary>
    /// Harmony prefixes on Rhino's command-line getters, so the prompts, options and default hints
    /// that Grasshopper sets reach the command line through PromptTexts, and postfixes and
    /// transpilers on the Grasshopper places that show a tutorial's notes, the recent-file titles, a group's context
    /// menu and a component's runtime-message submenu, which call the delegates handed in. Only a
    /// target whose declaring assembly and signature match is patched, so a changed host is left
    /// alone.
    /// </summary>
    public static class PromptHooks
    {
        private const string Owner = "example.gh-tutor.command-prompts";
        private static readonly Harmony Patcher = new Harmony(Owner);
        private static readonly List<MethodBase> Patched = new List<MethodBase>();
        private static int _mode;
        private static Func<bool> _authorized;
        private static Func<object, string, int, string> _tutorialText, _recentTitle;
        private static Func<object, int, IDisposable> _scribble;
        private static Action<object> _groupMenu;
        private static Action<object, object> _runtimeMenu;

        public static void ConfigureTutorialDisplay(Func<object, string, int, string> translate, Func<object, int, IDisposable> prepareScribble) { _tutorialText = translate; _scribble = prepareScribble; }

        public static void ConfigureRecentFileDisplay(Func<object, string, int, string> translate) { _recentTitle = translate; }

        public static void ConfigureGroupMenuDisplay(Action<object> prepare) { _groupMenu = prepare; }

        public static void ConfigureRuntimeMessageMenuDisplay(Action<object, object> prepare) { _runtimeMenu = prepare; }

        /// <summary>
        /// Records the mode and applies the patches once. Mode 0, or an authorization that answers
        /// false, patches nothing, and the hooks ask the authorization again on every call. Returns
        /// the number of patches that stand.
        /// </summary>
        public static int Update(Assembly grasshopper, int mode, Func<bool> authorized)
        {
            _mode = mode;
            _authorized = authorized;
            if (mode == 0 || authorized == null || !authorized() || grasshopper == null || Patched.Count > 0)
                return Patched.Count;
            // RhinoCommon is the one Grasshopper itself was built against.
            Assembly rhino = null;
            foreach (AssemblyName name in grasshopper.GetReferencedAssemblies())
                if (name.Name == "RhinoCommon") rhino = Assembly.Load(name);
            string[] text = { "System.String" };
            Type getter = rhino == null ? null : rhino.GetType("Rhino.Input.Custom.GetBaseClass", false);
            Patch(getter, "SetCommandPrompt", "System.Void", text, "PromptPrefix", null);
            Patch(getter, "SetCommandPromptDefault", "System.Void", text, "DefaultPrefix", null);
            Patch(getter, "AddOption", "System.Int32", new[] { "System.String", "System.String" }, "OptionPrefix", null);
            string[] render = { "Grasshopper.GUI.Canvas.GH_Canvas", "System.Drawing.Graphics", "Grasshopper.GUI.Canvas.GH_CanvasChannel" };
            Type scribble = grasshopper.GetType("Grasshopper.Kernel.Special.GH_ScribbleAttributes", false);
            Patch(scribble, "Render", "System.Void", render, "ScribblePrefix", "ScribblePostfix");
            // A tutorial's notes are the nicknames of its groups, panels, sliders and relays and
            // the text of its scribbles, read where their attributes paint them.
            foreach (Type notes in new[] { scribble, grasshopper.GetType("Grasshopper.Kernel.Special.GH_GroupAttributes", false),
                grasshopper.GetType("Grasshopper.Kernel.Special.GH_PanelAttributes", false), grasshopper.GetType("Grasshopper.Kernel.GH_FloatingParamAttributes", false) })
                Rewrite(Find(notes, "Render", "System.Void", render), "NoteTranspiler");
            // The recent-file panel paints the title that its TrimString makes of a file's name.
            Type recent = grasshopper.GetType("Grasshopper.GUI.Canvas.GH_FilePanel", false);
            if (recent != null)
                foreach (MethodInfo method in recent.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    Rewrite(method, "TitleTranspiler");
            string[] menu = { "System.Windows.Forms.ToolStripDropDown" };
            Patch(grasshopper.GetType("Grasshopper.Kernel.Special.GH_Group", false), "AppendMenuItems", "System.Void", menu, null, "GroupMenuPostfix");
            Patch(grasshopper.GetType("Grasshopper.Kernel.GH_ActiveObject", false), "Menu_AppendRuntimeMessages", "System.Void", menu, null, "RuntimeMenuPostfix");
            return Patched.Count;
        }

        public static void Restore()
        {
            // The mode is cleared first, so the hooks pass the host's text through even if an
            // unpatch fails; a method that fails stays listed and a later Restore retries it.
            _mode = 0;
            for (int index = Patched.Count - 1; index >= 0; index--)
            {
                try { Patcher.Unpatch(Patched[index], HarmonyPatchType.All, Owner); Patched.RemoveAt(index); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Patches one instance method declared on the type itself with exactly these parameter
        /// and return types and a body. Anything else leaves the target alone.
        /// </summary>
        private static void Patch(Type type, string name, string returns, string[] parameters, string prefix, string postfix)
        {
            MethodInfo method = Find(type, name, returns, parameters);
            if (method == null) return;
            try
            {
                Patcher.Patch(method, Hook(prefix), Hook(postfix));
                Patched.Add(method);
            }
            // A target that Harmony refuses is left alone and not counted.
            catch (Exception) { }
        }

        /// <summary>
        /// Transpiles a method only when its body reads at least one text that the transpiler
        /// rewrites; a body without one is left alone.
        /// </summary>
        private static void Rewrite(MethodInfo method, string transpiler)
        {
            if (method == null || method.IsStatic || method.ContainsGenericParameters || method.GetMethodBody() == null)
                return;
            try
            {
                bool found = false;
                foreach (CodeInstruction instruction in PatchProcessor.GetOriginalInstructions(method))
                    found |= transpiler == "NoteTranspiler" ? IsNoteText(instruction, method.DeclaringType.Assembly) : IsTitle(instruction, method.DeclaringType);
                if (!found) return;
                Patcher.Patch(method, transpiler: Hook(transpiler));
                // The scribble's Render is listed once, for its prefix and its transpiler alike.
                if (!Patched.Contains(method)) Patched.Add(method);
            }
            catch (Exception) { }
        }

        private static HarmonyMethod Hook(string name) { return name == null ? null : new HarmonyMethod(typeof(PromptHooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)); }

        private static MethodInfo Find(Type type, string name, string returns, string[] parameters)
        {
            if (type == null) return null;
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (method.Name == name && method.ReturnType.FullName == returns && !method.ContainsGenericParameters && method.GetMethodBody() != null && ParametersMatch(method.GetParameters(), parameters))
                    return method;
            return null;
        }

        private static bool ParametersMatch(ParameterInfo[] actual, string[] expected)
        {
            if (actual.Length != expected.Length) return false;
            for (int i = 0; i < actual.Length; i++)
                if (actual[i].ParameterType.FullName != expected[i]) return false;
            return true;
        }

        /// <summary>The recorded mode while the authorization still answers true, else 0.</summary>
        private static int Mode()
        {
            Func<bool> authorized = _authorized;
            try { return _mode != 0 && authorized != null && authorized() ? _mode : 0; }
            catch { return 0; }
        }

        // Harmony fills __0 and __1 with the target's arguments by position; the ref lets the
        // prefix hand the translated text on to the getter.
        private static void PromptPrefix(ref string __0) { __0 = PromptTexts.Prompt(__0, Mode()); }

        private static void DefaultPrefix(ref string __0) { __0 = PromptTexts.DefaultHint(__0, Mode()); }

        private static void OptionPrefix(ref string __0, ref string __1)
        {
            int mode = Mode();
            // The value is looked up under the English option name, so it goes first.
            __1 = PromptTexts.OptionValue(__0, __1, mode);
            __0 = PromptTexts.Option(__0, mode);
        }

        /// <summary>
        /// Callback exceptions are swallowed, so they cannot interrupt the host's painting or its
        /// menus; a failed translation shows the host's own text.
        /// </summary>
        private static void ScribblePrefix(object __instance, out IDisposable __state)
        {
            __state = null;
            int mode = Mode();
            Func<object, int, IDisposable> prepare = _scribble;
            try { if (mode != 0 && prepare != null) __state = prepare(__instance, mode); } catch { }
        }

        private static void ScribblePostfix(IDisposable __state) { try { if (__state != null) __state.Dispose(); } catch { } }

        /// <summary>
        /// A note's text is an object's NickName or Text, read through a Grasshopper getter. A call
        /// under "constrained." has a managed pointer below it, not the object, and is skipped.
        /// </summary>
        private static bool IsNoteText(CodeInstruction instruction, Assembly grasshopper)
        {
            MethodInfo called = instruction.operand as MethodInfo;
            return (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && called != null && !called.IsStatic &&
                   (called.Name == "get_NickName" || called.Name == "get_Text") && called.ReturnType == typeof(string) &&
                   called.GetParameters().Length == 0 && called.DeclaringType.Assembly == grasshopper;
        }

        private static bool IsTitle(CodeInstruction instruction, Type panel)
        {
            MethodInfo called = instruction.operand as MethodInfo;
            return instruction.opcode == OpCodes.Call && called != null && called.IsStatic && called.DeclaringType == panel && called.Name == "TrimString" &&
                   called.ReturnType == typeof(string) && called.GetParameters().Length == 1 && called.GetParameters()[0].ParameterType == typeof(string);
        }

        /// <summary>
        /// Keeps the object under its text, "dup; get_NickName; call NoteText(object, string)", so
        /// the delegate sees which object the text belongs to.
        /// </summary>
        private static IEnumerable<CodeInstruction> NoteTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo note = typeof(PromptHooks).GetMethod("NoteText", BindingFlags.NonPublic | BindingFlags.Static);
            CodeInstruction previous = null;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!IsNoteText(instruction, original.DeclaringType.Assembly) || (previous != null && previous.opcode == OpCodes.Constrained))
                {
                    yield return previous = instruction;
                    continue;
                }
                CodeInstruction dup = new CodeInstruction(OpCodes.Dup);
                instruction.MoveLabelsTo(dup);
                instruction.MoveBlocksTo(dup);
                yield return dup;
                yield return instruction;
                yield return previous = new CodeInstruction(OpCodes.Call, note);
            }
        }

        /// <summary>Follows each TrimString call with "ldarg.0; call Title(string, object)".</summary>
        private static IEnumerable<CodeInstruction> TitleTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo title = typeof(PromptHooks).GetMethod("Title", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (!IsTitle(instruction, original.DeclaringType)) continue;
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, title);
            }
        }

        private static string NoteText(object owner, string text) { return Translate(_tutorialText, owner, text); }

        private static string Title(string text, object panel) { return Translate(_recentTitle, panel, text); }

        private static string Translate(Func<object, string, int, string> translate, object target, string text)
        {
            int mode = Mode();
            try { return mode != 0 && translate != null ? translate(target, text, mode) ?? text : text; }
            catch { return text; }
        }

        private static void GroupMenuPostfix(object __0)
        {
            Action<object> prepare = _groupMenu;
            try { if (Mode() != 0 && prepare != null) prepare(__0); } catch { }
        }

        private static void RuntimeMenuPostfix(object __instance, object __0)
        {
            Action<object, object> prepare = _runtimeMenu;
            try { if (Mode() != 0 && prepare != null) prepare(__instance, __0); } catch { }
        }
    }
}
