/*
 * Translates the text of transient Grasshopper and plug-in dialogs into Chinese while a
 * non-English localization mode is active, and puts the English back when the mode returns to
 * English. Update starts a 160 ms WinForms timer whose ticks call RefreshOpenDialogs, which sweeps
 * open forms, tracked menu controls and other views. TranslateForm sends each form either to a
 * dedicated handler or to a per-form DialogBinding cached in Bindings. The type-specific helpers
 * check the owner's full type name, the exact control type, the control name and the exact English
 * text before returning a Chinese string; otherwise they return null. Restore stops the timer and
 * undoes every kind of translation; _mode and the _refreshing guard are shared by all paths.
 */
using System;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    /// <summary>Translates transient Grasshopper dialogs opened by ordinary UI actions.</summary>
    internal static partial class DialogUiTranslator
    {
        /// <summary>
        /// Selects instance members of any visibility that are declared on the type itself, leaving
        /// out inherited ones.
        /// </summary>
        private const BindingFlags OwnedMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        /// <summary>
        /// Stays null until Update runs in a non-English mode; Restore stops it, detaches OnTick,
        /// disposes it and sets it back to null.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// Re-entrancy guard: a tick or an Update call that arrives while a refresh is still
        /// running returns at once instead of nesting.
        /// </summary>
        private static bool _refreshing;
        private static Assembly _etoAssembly;
        /// <summary>
        /// The {0} placeholder takes the plug-in name, so the text must be formatted before it can
        /// be compared with a label's text.
        /// </summary>
        private const string LoadProtectionExplanation = "The plug-in {0}.gha has been load protected. This means your permission is required in order to load this plug-in.\r\n\r\n" +
                                                         "If you do not allow the plug-in to load, then none of the components defined in this plug-in will be available for the duration of this session.";
        /// <summary>
        /// Types are identified by full-name strings, so these browsers can be matched without a
        /// compile-time reference to their classes.
        /// </summary>
        private const string SettingsBrowserType = "Grasshopper.GUI.GH_SettingsServerBrowser";
        private const string UndoBrowserType = "Grasshopper.GUI.GH_UndoServerBrowser";
        private const string SettingsBrowserWarning = "Changes affect the database directly and cannot be undone!";
        private const string TutorialTitle = "Getting started with Grasshopper…";
        private const string TutorialHelp = "All these files are available from the Help menu as well.";
        private const string TutorialStartup = "Show the tutorial browser when Grasshopper starts.";

        private static bool IsAssemblyInformationDialog(Type type)
        {
            // Both the assembly and the full name must match, so a same-named type from another
            // assembly does not qualify.
            return type.Assembly == OfficialAssembly
                && (type.FullName == "Grasshopper.GUI.GH_AssemblyInfoDialog" ||
                    type.FullName == "Grasshopper.GUI.GH_KernelAssemblyCopyLocalWarning");
        }

        /// <summary>
        /// Returns null for any other owner or title, including a title that has already been
        /// translated.
        /// </summary>
        private static string TranslateAssemblyInformationTitle(Control owner, string text)
        {
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_AssemblyInfoDialog" &&
                text == "GHA Information") return "GHA 程序集信息";
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_KernelAssemblyCopyLocalWarning" &&
                text == "CopyLocal Alert") return "CopyLocal 警告";
            return null;
        }

        /// <summary>
        /// Every test uses an exact GetType() comparison, so subclasses of Button, GroupBox or
        /// Label never match. The name and the English text must also both match, so translated
        /// text passes through as null.
        /// </summary>
        private static string TranslateAssemblyInformationCaption(Control owner, Control control, string text)
        {
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_AssemblyInfoDialog")
            {
                if (control.GetType() == typeof(Button) && control.Name == "btnClose" && text == "OK") return "确定";
                if (control.GetType() == typeof(GroupBox))
                {
                    if (control.Name == "grpAssembly" && text == "Library") return "组件库";
                    if (control.Name == "grpAuthor" && text == "Author") return "作者";
                }
                if (control.GetType() == typeof(Label) && control.Name == "lblLoadMechanism")
                {
                    switch (text)
                    {
                        case "Unknown loading mechanism": return "加载方式未知";
                        case "Loaded from file data": return "已从文件数据加载";
                        case "Loaded from COFF data": return "已从 COFF 数据加载";
                    }
                }
            }
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_KernelAssemblyCopyLocalWarning")
            {
                if (control.GetType() == typeof(Button) && control.Name == "btnOK" && text == "OK") return "确定";
                if (control.GetType() == typeof(Label) && control.Name == "lblPath" && text == "Conflicting dll location:")
                    return "冲突 DLL 的位置：";
                // Matches only when the label holds the full CopyLocalExplanation text; any change
                // in wording leaves the label in English.
                if (control.GetType() == typeof(Label) && control.Name == "lblMessage" && text == CopyLocalExplanation)
                    return "发生了严重错误，从当前情况看，问题似乎与您的设置有关。在搜索可能包含 Grasshopper 电池的 GHA 文件时，发现了名为" +
                           "“Grasshopper.dll”的文件。" + Environment.NewLine + Environment.NewLine +
                           "名为“Grasshopper.dll”的文件应当只有一份。存在多份文件可能导致版本判断混乱。" + Environment.NewLine + Environment.NewLine +
                           "重复的“Grasshopper.dll”通常源于 Visual Studio 项目的 CopyLocal 标志设置错误。" +
                           "当 GHA 插件项目引用“Grasshopper.dll”时，Visual Studio 会将 CopyLocal 属性设为 True。" +
                           "请在项目属性或引用设置中切换此属性。";
            }
            return null;
        }

        private static string TranslateAssemblyInformationGroup(
            Control owner, ListView list, ListViewGroup group, string text)
        {
            // Returns nothing unless both the owner dialog and the exact list control named
            // lstComponents match; groups are then matched by group name and English header.
            if (owner.GetType().FullName != "Grasshopper.GUI.GH_AssemblyInfoDialog" ||
                list.GetType() != typeof(ListView) || list.Name != "lstComponents") return null;
            if (group.Name == "ParameterGroup" && text == "Parameters") return "参数";
            if (group.Name == "ComponentGroup" && text == "Components") return "电池";
            if (group.Name == "OtherGroup" && text == "Other") return "其他";
            return null;
        }

        private static bool IsCodeOrLogDialog(Type type)
        {
            return type.Assembly == OfficialAssembly
                && (type.FullName == "Grasshopper.GUI.GH_SourceCodeEditor" ||
                    type.FullName == "Grasshopper.GUI.GH_DebugLogForm");
        }

        private static string TranslateCodeOrLogTitle(Control owner, string text)
        {
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_SourceCodeEditor" &&
                text == "GH_FileParserSourceEditor") return "源代码编辑器";
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_DebugLogForm" &&
                text == "Grasshopper Debug Log") return "Grasshopper 调试日志";
            return null;
        }

        private static string TranslateCodeOrLogCaption(Control owner, Control control, string text)
        {
            // Only the source code editor has translatable buttons here; the debug log form gets
            // only its title translated.
            if (owner.GetType().FullName != "Grasshopper.GUI.GH_SourceCodeEditor" || control.GetType() != typeof(Button))
                return null;
            if (control.Name == "btnOK" && text == "OK") return "确定";
            if (control.Name == "btnCancel" && text == "Cancel") return "取消";
            return null;
        }

        private static bool IsDataBrowserDialog(Type type)
        {
            return type.Assembly == OfficialAssembly
                && (type.FullName == "Grasshopper.GUI.GH_LoadingExceptionBrowser" ||
                    type.FullName == "Grasshopper.GUI.GH_ParserFunctionViewer" ||
                    type.FullName == "Grasshopper.GUI.GH_UndoRecordBrowser");
        }

        private static string TranslateDataBrowserTitle(Control owner, string text)
        {
            // Each owner type accepts exactly one English title; an unmatched title or owner
            // yields null.
            switch (owner.GetType().FullName)
            {
                case "Grasshopper.GUI.GH_LoadingExceptionBrowser":
                    return text == "Grasshopper Loading Errors" ? "Grasshopper 加载错误" : null;
                case "Grasshopper.GUI.GH_ParserFunctionViewer":
                    return text == "Expression function list" ? "表达式函数列表" : null;
                case "Grasshopper.GUI.GH_UndoRecordBrowser":
                    return text == "Grasshopper Undo/Redo record browser" ? "Grasshopper 撤销与重做记录" : null;
            }
            return null;
        }

        private static string TranslateDataBrowserCaption(Control owner, Control control, string text)
        {
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_LoadingExceptionBrowser"
                && control.GetType() == typeof(Button))
            {
                if (control.Name == "CopyAsText" && text == "Copy As Text") return "复制为文本";
                if (control.Name == "ExportText" && text == "Export…") return "导出…";
                if (control.Name == "btnCancel" && text == "Close") return "关闭";
            }
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_UndoRecordBrowser"
                && control.GetType() == typeof(Label))
            {
                if (control.Name == "lblUndo" && text == "Undo records") return "撤销记录";
                if (control.Name == "lblRedo" && text == "Redo records") return "重做记录";
            }
            return null;
        }

        /// <summary>
        /// Columns are identified by the name of the field that holds them rather than by a control
        /// name, since list columns are not Controls.
        /// </summary>
        private static string TranslateDataBrowserColumn(Control owner, string fieldName, string text)
        {
            if (owner.GetType().FullName != "Grasshopper.GUI.GH_ParserFunctionViewer") return null;
            if (fieldName == "_colName" && text == "Name") return "名称";
            if (fieldName == "_colSignature" && text == "Signature") return "签名";
            if (fieldName == "_colDescription" && text == "Description") return "说明";
            return null;
        }

        /// <summary>
        /// An English mode hands off to Restore, which sets _mode to English again. Otherwise the
        /// timer is created once and reused, and an immediate refresh translates dialogs that are
        /// already open without waiting for the first 160 ms tick.
        /// </summary>
        public static void Update(LocalizationMode mode)
        {
            _mode = mode;
            if (mode == LocalizationMode.English)
            {
                Restore();
                return;
            }

            if (_timer == null)
            {
                _timer = new Timer { Interval = 160 };
                _timer.Tick += OnTick;
            }
            _timer.Start();
            RefreshOpenDialogs();
        }

        /// <summary>
        /// The timer is stopped first so that no tick can translate again while the restore is in
        /// progress.
        /// </summary>
        public static void Restore()
        {
            _mode = LocalizationMode.English;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= OnTick;
                _timer.Dispose();
                _timer = null;
            }

            // Each binding puts back its own form's texts before the dictionary is emptied.
            foreach (DialogBinding binding in Bindings.Values) binding.Restore();
            Bindings.Clear();
            foreach (DialogBinding binding in MenuControlBindings.Values) binding.Restore();
            MenuControlBindings.Clear();
            RestoreMarkupMenus();
            RestorePopupSearchMessages();
            RestoreEtoWindows();
            RestoreRemotePanels();
            RestoreServerBrowserDialogs();
            RestoreTutorialDisplays();
            RestoreSnappingViews();
            RestorePodPositionMenus();
            RestoreScribbleDefaults();
        }

        private static void OnTick(object sender, EventArgs e)
        {
            RefreshOpenDialogs();
        }

        /// <summary>
        /// All exceptions are swallowed, so a failing step stops the rest of this pass but not
        /// later ticks; finally always clears the guard.
        /// </summary>
        private static void RefreshOpenDialogs()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                RefreshTutorialDisplays();
                // Disposed forms are collected first because removing entries from Bindings while
                // its keys are being enumerated would throw.
                List<Form> disposed = new List<Form>();
                foreach (Form form in Bindings.Keys) if (form.IsDisposed || form.Disposing) disposed.Add(form);
                foreach (Form form in disposed)
                {
                    // Restore is still called on a disposed form's binding before the binding is
                    // dropped from the dictionary.
                    Bindings[form].Restore();
                    Bindings.Remove(form);
                }

                List<Form> forms = new List<Form>();
                // Application.OpenForms is copied up front because translating a form can open or
                // close forms and change the collection mid-loop.
                for (int index = 0; index < Application.OpenForms.Count; index++) forms.Add(Application.OpenForms[index]);
                foreach (Form form in forms)
                {
                    // Hidden forms are skipped until they become visible on a later tick.
                    if (form != null && form.Visible) TranslateForm(form, _mode);
                }

                // The keys are copied so that entries can be removed while looping; disposed
                // controls are restored, visible ones translated, and hidden ones left alone.
                foreach (Control control in new List<Control>(MenuControlBindings.Keys))
                {
                    if (control.IsDisposed || control.Disposing) RestoreMenuControl(control);
                    else if (control.Visible) MenuControlBindings[control].Translate(_mode);
                }

                RefreshMarkupMenus(_mode);
                ContextMenuTranslator.RefreshNativeMenus();
                RefreshEtoWindows(_mode);
                RefreshRemotePanels(_mode);
                RefreshSnappingViews(_mode);
            }
            catch { }
            finally { _refreshing = false; }
        }

        internal static bool TranslateForm(Form form, LocalizationMode mode)
        {
            // The settings form refresh runs for every live form. Tutorial, server-browser and
            // popup-search dialogs have their own handlers and return early. Any other form must
            // be a listed official type or belong to one of the plug-in families; if not, it
            // returns false and gets no binding.
            if (form == null || form.IsDisposed || form.Disposing) return false;
            UiTextTranslator.RefreshSettingsForm(form, mode);
            if (TryTranslateTutorialBrowser(form, mode)) return true;
            Type type = form.GetType();
            if (IsServerBrowserDialog(type)) return TranslateServerBrowserDialog(form, mode);
            if (IsPopupSearchDialog(type)) return TranslatePopupSearchMessages(form, mode);
            if (!(type.Assembly == OfficialAssembly && DialogTypes.Contains(type.FullName)) &&
                !IsGalapagosDialog(type) && !IsElefrontStageDialog(type) && !IsGhPythonDialog(type) &&
                !IsImageGalleryDialog(type) && !IsHareSliderDialog(type) && !IsLunchBoxDialog(type)) return false;

            DialogBinding binding;
            // One binding is created per form and reused on every tick, so translation state
            // persists across refreshes until the form is disposed.
            if (!Bindings.TryGetValue(form, out binding))
            {
                binding = new DialogBinding(form);
                Bindings.Add(form, binding);
            }
            binding.Translate(mode);
            TranslateScribbleDefault(form, mode);
            return true;
        }

        /// <summary>
        /// A dictionary lookup wins first; after that, a few dynamic patterns are rebuilt around
        /// their variable parts, and anything else returns null.
        /// </summary>
        private static string TranslateText(string source)
        {
            if (source == null) return null;
            string translated;
            if (Texts.TryGetValue(source, out translated)) return translated;

            if (source.StartsWith("Slider: ", StringComparison.Ordinal))
            {
                // 8 is the length of "Slider: ". For example, "Slider: Number Slider" becomes
                // "滑块：数字滑块", while "Slider: Length" becomes "滑块：Length".
                string value = source.Substring(8);
                return "滑块：" + (value == "Number Slider" ? "数字滑块" : value);
            }

            // The count may be digits or a literal X. For example, "12 recovery files" becomes "12
            // 个恢复文件" and "X unassociated files" becomes "X 个未关联文件".
            Match match = Regex.Match(source, @"^(\d+|X) (recovery files|unassociated files)$");
            if (match.Success)
            {
                return match.Groups[1].Value + (match.Groups[2].Value == "recovery files"
                    ? " 个恢复文件"
                    : " 个未关联文件");
            }
            match = Regex.Match(source, @"^The MRU list currently contains (\d+) files$");
            if (match.Success) return "最近文件列表当前包含 " + match.Groups[1].Value + " 个文件";
            // 15 is the length of "Revision Date: ", so the date text after it is kept unchanged.
            if (source.StartsWith("Revision Date: ", StringComparison.Ordinal)) return "修订日期：" + source.Substring(15);

            return null;
        }

        /// <summary>
        /// Bilingual mode puts the Chinese first, as in "数字 · Number". English returns the original
        /// text, and any other mode returns the Chinese alone.
        /// </summary>
        private static string Compose(string english, string chinese, LocalizationMode mode)
        {
            switch (mode)
            {
                case LocalizationMode.Bilingual: return chinese + " · " + english;
                case LocalizationMode.English: return english;
                default: return chinese;
            }
        }

    }
}
