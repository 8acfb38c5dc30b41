/*
 * Loads a separate prompt helper assembly and Harmony from this plugin's directory, checks that
 * they match the runtime and this plugin, and binds static hook methods of a PromptHooks type to
 * delegates by reflection. Update enables the hooks only when the mode is not English and the
 * authorization callback returns true; otherwise, or after any failure, it falls back to Restore.
 * Loading is tried once per process through the _attempted flag; later Update calls pass
 * translator callbacks to whichever optional hooks were bound, refresh the runtime-message menu,
 * and call the main update hook with Grasshopper's editor assembly.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using Grasshopper.GUI;

namespace Elrivia.GhTutor
{
    internal static class CommandPromptBridge
    {
        /// <summary>
        /// All hook delegates stay null until Load succeeds; an optional hook also stays null when
        /// its method is missing or cannot be bound.
        /// </summary>
        private static Func<Assembly, int, Func<bool>, int> _update;
        private static Action _restore;
        private static Action<Func<object, string, int, string>, Func<object, int, IDisposable>> _tutorialDisplay;
        private static Action<Func<object, string, int, string>> _recentFileDisplay;
        private static Action<Action<object>> _groupMenuDisplay;
        private static Action<Action<object, object>> _runtimeMessageMenuDisplay;
        /// <summary>
        /// Set before Load runs, so a load that throws is not retried by later Update calls.
        /// </summary>
        private static bool _attempted;

        public static void Update(LocalizationMode mode, Func<bool> authorized)
        {
            // The authorization callback is called on every Update, so losing authorization
            // restores native behavior on the next call.
            if (mode == LocalizationMode.English || authorized == null || !authorized())
            {
                Restore();
                return;
            }
            try
            {
                if (!_attempted)
                {
                    _attempted = true;
                    Load();
                }
                if (_tutorialDisplay != null)
                {
                    // Only the tutorial hook has its own catch; exceptions from the other hooks
                    // reach the outer catch, which restores everything.
                    try
                    {
                        _tutorialDisplay(
                            TutorialAnnotationTranslator.Translate,
                            TutorialAnnotationTranslator.PrepareScribble);
                    }
                    catch (Exception ex)
                    {
                        LocalizationRuntime.SafeLog(
                            "教程显示适配未启用，已保留原文", ex);
                    }
                }
                if (_recentFileDisplay != null)
                {
                    _recentFileDisplay(
                        DialogUiTranslator.TranslateRecentTutorialTitle);
                }
                if (_groupMenuDisplay != null)
                {
                    _groupMenuDisplay(ContextMenuTranslator.PrepareGroupMenu);
                }
                if (_runtimeMessageMenuDisplay != null)
                {
                    _runtimeMessageMenuDisplay(
                        RuntimeMessageMenuTranslator.Prepare);
                }
                RuntimeMessageMenuTranslator.Refresh(mode);
                // Passes the mode as its integer value together with the authorization callback;
                // the returned value is not used.
                if (_update != null) _update(typeof(GH_DocumentEditor).Assembly, (int)mode, authorized);
            }
            catch (Exception ex)
            {
                Restore();
                LocalizationRuntime.SafeLog("命令提示汉化未启用，已保留原生交互", ex);
            }
        }

        public static void Restore()
        {
            // Runs outside the try and before any hooks exist, so the menu translator returns to
            // English even when loading never succeeded.
            RuntimeMessageMenuTranslator.Refresh(LocalizationMode.English);
            try
            {
                if (_restore != null) _restore();
            }
            catch (Exception ex)
            {
                LocalizationRuntime.SafeLog("命令提示汉化停用检查", ex);
            }
        }

        private static void Load()
        {
            Assembly assembly = LoadModule();
            // Passing true makes GetType throw when the hooks type is absent, which reaches
            // Update's catch and triggers Restore.
            var type = assembly.GetType("Elrivia.GhTutor.Prompts.PromptHooks", true);
            LoadHooks(type);
        }

        /// <summary>
        /// Finds and checks the prompt helper module beside this assembly and loads it. Also used
        /// by BannerStartupLocalization.
        /// </summary>
        internal static Assembly LoadModule()
        {
            // mscorlib is the core library name only on .NET Framework, so this picks which build
            // of the helpers must be present.
            bool net48 = typeof(object).Assembly.GetName().Name == "mscorlib";
            string directory = Path.GetDirectoryName(typeof(CommandPromptBridge).Assembly.Location);
            string harmonyPath = Path.Combine(directory, "0Harmony.dll");
            string promptPath = Path.Combine(directory, "Elrivia.GhTutor.Prompts.dll");
            // When the unsuffixed prompt module is absent, both paths switch to runtime-specific
            // file names such as a Net48 or NetCore suffix.
            if (!File.Exists(promptPath))
            {
                string suffix = net48 ? "Net48" : "NetCore";
                harmonyPath = Path.Combine(directory, "Elrivia.Harmony." + suffix + ".dll");
                promptPath = Path.Combine(directory, "Elrivia.GhTutor.Prompts." + suffix + ".dll");
            }
            if (!File.Exists(harmonyPath) || !File.Exists(promptPath)) throw new FileNotFoundException(
                "命令提示运行库缺失，请重新运行官方安装器。");

            var harmonyName = AssemblyName.GetAssemblyName(harmonyPath);
            Assembly harmony = null;
            // A Harmony assembly already loaded by another plugin is reused only if its full name,
            // including version and key, matches the file here; any other loaded copy throws.
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.GetName().Name != "0Harmony") continue;
                if (loaded.FullName != harmonyName.FullName) throw new InvalidOperationException(
                    "其他插件已加载不同版本的提示处理库。");
                harmony = loaded;
            }
            harmony = harmony ?? Assembly.LoadFrom(harmonyPath);
            string targetFramework = null;
            // Reads TargetFrameworkAttribute through attribute data without instantiating it; a
            // ".NETFramework," prefix must coincide with running on .NET Framework.
            foreach (var data in harmony.GetCustomAttributesData())
            {
                if (data.AttributeType.FullName == "System.Runtime.Versioning.TargetFrameworkAttribute" &&
                    data.ConstructorArguments.Count == 1)
                {
                    targetFramework = data.ConstructorArguments[0].Value as string;
                }
            }
            if (targetFramework == null || targetFramework.StartsWith(".NETFramework,", StringComparison.Ordinal) != net48)
            {
                throw new InvalidOperationException("提示处理库与 Rhino 的当前运行模式不匹配。");
            }

            // The prompt module must have the expected name and exactly this plugin's assembly
            // version before it is loaded.
            var promptName = AssemblyName.GetAssemblyName(promptPath);
            if (promptName.Name != "Elrivia.GhTutor.Prompts" ||
                promptName.Version != typeof(CommandPromptBridge).Assembly.GetName().Version)
            {
                throw new InvalidOperationException("命令提示模块版本与插件不一致。");
            }
            return Assembly.LoadFrom(promptPath);
        }

        /// <summary>
        /// Restore and Update are required: a missing method or mismatched signature makes
        /// CreateDelegate throw out of Load. The tutorial, recent-file and group hooks are optional
        /// and fall back to null when binding fails.
        /// </summary>
        private static void LoadHooks(Type type)
        {
            _restore = (Action)Delegate.CreateDelegate(typeof(Action), type.GetMethod("Restore"));
            _update = (Func<Assembly, int, Func<bool>, int>)Delegate.CreateDelegate(
                typeof(Func<Assembly, int, Func<bool>, int>), type.GetMethod("Update"));
            var tutorialConfiguration = type.GetMethod("ConfigureTutorialDisplay");
            if (tutorialConfiguration != null)
            {
                try
                {
                    _tutorialDisplay = (Action<Func<object, string, int, string>, Func<object, int, IDisposable>>)Delegate.CreateDelegate(
                        typeof(Action<Func<object, string, int, string>, Func<object, int, IDisposable>>),
                        tutorialConfiguration);
                }
                catch
                {
                    _tutorialDisplay = null;
                }
            }
            var recentConfiguration = type.GetMethod("ConfigureRecentFileDisplay");
            if (recentConfiguration != null)
            {
                try
                {
                    _recentFileDisplay = (Action<Func<object, string, int, string>>)Delegate.CreateDelegate(
                        typeof(Action<Func<object, string, int, string>>), recentConfiguration);
                }
                catch
                {
                    _recentFileDisplay = null;
                }
            }
            var groupConfiguration = type.GetMethod("ConfigureGroupMenuDisplay");
            var runtimeConfiguration = type.GetMethod(
                "ConfigureRuntimeMessageMenuDisplay");
            if (runtimeConfiguration != null)
            {
                // Unlike the other optional hooks, a binding failure here is not caught and
                // propagates out of Load.
                _runtimeMessageMenuDisplay =
                    (Action<Action<object, object>>)Delegate.CreateDelegate(
                        typeof(Action<Action<object, object>>),
                        runtimeConfiguration);
            }
            if (groupConfiguration != null)
            {
                try
                {
                    _groupMenuDisplay = (Action<Action<object>>)Delegate.CreateDelegate(
                        typeof(Action<Action<object>>), groupConfiguration);
                }
                catch
                {
                    _groupMenuDisplay = null;
                }
            }
        }
    }
}
