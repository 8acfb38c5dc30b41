using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace Elrivia.GhTutor
{
    internal static partial class DialogUiTranslator
    {
        private const string PopupSearchType = "Grasshopper.GUI.GH_PopupSearchDialog";
        private const string ScribbleDialogType = "Grasshopper.GUI.GH_ScribblePropertiesDialog";
        private const string ScribbleDefault = "Doubleclick Me!";
        private const string PackageRestoreType = "Grasshopper.GUI.GH_YakDownloadFormEto";

        /// <summary>
        /// The shared English to Chinese table. It reads no static field, because it runs as the
        /// initializer of Texts, and the order of initializers across the part files is not fixed.
        /// The general rows come first, so on a duplicate key they win over the dialog tables.
        /// </summary>
        private static Dictionary<string, string> BuildTexts()
        {
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            AddExternalEntries(texts,
                "OK\t确定\nCancel\t取消\n" +
                // The palette painter reads these three keys with the indexer.
                "Edge\t边框\nFill\t填充\nText\t文字\n" +
                "Number Slider\t数字滑块\nGrip\t滑块样式\nSimple\t简洁\nShape\t形状\nText Only\t仅文字\n" +
                "Rounding\t取整方式\nValue\t数值\nSet value\t设置数值\n" +
                "Drag the digits to change the value.\t拖动数字即可修改数值。");
            AddGalapagosTexts(texts);
            AddGhPythonTexts(texts);
            AddLibraryDialogTexts(texts);
            AddLoftMenuTexts(texts);
            AddWorkflowTexts(texts);
            return texts;
        }

        private static Dictionary<string, string> BuildSnappingViewTexts()
        {
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            AddExternalEntries(texts,
                "Snapping\t吸附\nValues\t数值\nExpression\t表达式\nAdd\t添加\nRemove\t移除\n" +
                "Clear\t清除\nOK\t确定\nCancel\t取消\nClose\t关闭");
            return texts;
        }

        /// <summary>
        /// A file counts as a tutorial only at its own path in Grasshopper's Tutorials folder and
        /// only with the SHA-256 of its spec. The element of TutorialFiles is returned, so callers
        /// may compare by reference; any other file, or a read failure, gives null.
        /// </summary>
        private static TutorialFileSpec FindTutorialFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            try
            {
                string fullPath = Path.GetFullPath(path);
                string folder = Path.Combine(Path.GetDirectoryName(OfficialAssembly.Location), "Tutorials");
                foreach (TutorialFileSpec spec in TutorialFiles)
                {
                    if (!string.Equals(fullPath, Path.Combine(folder, spec.English + ".gh"), StringComparison.OrdinalIgnoreCase))
                        continue;
                    using (FileStream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (SHA256 hash = SHA256.Create())
                        return string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty),
                            spec.Hash, StringComparison.Ordinal) ? spec : null;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The tutorial browser is known only by its shape: an editor-owned form of Grasshopper's
        /// assembly with the English title, the help label, the start-up check box and a flow of
        /// tutorial panels that each pass TutorialCaption.Create. A browser that changed shape is
        /// let go and restored.
        /// </summary>
        private static bool TryTranslateTutorialBrowser(Form form, LocalizationMode mode)
        {
            TutorialBrowserBinding binding;
            if (TutorialBrowsers.TryGetValue(form, out binding))
            {
                if (binding.IsOwned())
                {
                    binding.Apply(mode);
                    return true;
                }
                binding.Dispose();
            }
            GH_DocumentEditor editor = form.Owner as GH_DocumentEditor;
            if (mode == LocalizationMode.English || editor == null || form.GetType().Assembly != OfficialAssembly
                || form.Controls.Count != 3 || form.Text != TutorialTitle) return false;
            Label help = null;
            CheckBox startup = null;
            FlowLayoutPanel flow = null;
            foreach (Control control in form.Controls)
            {
                if (control.GetType() == typeof(Label) && control.Text == TutorialHelp) help = (Label)control;
                else if (control.GetType() == typeof(CheckBox) && control.Text == TutorialStartup) startup = (CheckBox)control;
                else if (control.GetType() == typeof(FlowLayoutPanel)) flow = (FlowLayoutPanel)control;
            }
            if (help == null || startup == null || flow == null) return false;
            List<TutorialCaption> captions = new List<TutorialCaption>();
            foreach (Control panel in flow.Controls)
            {
                TutorialCaption caption = TutorialCaption.Create(panel);
                if (caption == null) return false;
                captions.Add(caption);
            }
            binding = new TutorialBrowserBinding(form, editor, help, startup, flow, captions);
            if (!binding.IsOwned())
            {
                binding.Dispose();
                return false;
            }
            TutorialBrowsers.Add(form, binding);
            binding.Apply(mode);
            return true;
        }

        /// <summary>
        /// The tutorial submenu is found by its items, not by name: a submenu of a main menu item
        /// holding a verified tutorial item that opens through the editor's Menu_OpenTutorialFile.
        /// English mode lets the binding go, which restores every item.
        /// </summary>
        internal static void TranslateTutorialMenus(GH_DocumentEditor editor, LocalizationMode mode)
        {
            if (editor == null) return;
            TutorialMenuBinding binding;
            if (TutorialMenus.TryGetValue(editor, out binding))
            {
                if (mode == LocalizationMode.English)
                {
                    binding.Dispose();
                    return;
                }
                binding.Mode = mode;
                binding.Refresh();
                return;
            }
            if (mode == LocalizationMode.English || editor.IsDisposed || editor.MainMenuStrip == null) return;
            MethodInfo open = typeof(GH_DocumentEditor).GetMethod("Menu_OpenTutorialFile", OwnedMembers);
            foreach (ToolStripItem top in editor.MainMenuStrip.Items)
            {
                ToolStripMenuItem help = top as ToolStripMenuItem;
                if (help == null || !help.HasDropDownItems) continue;
                foreach (ToolStripItem child in help.DropDownItems)
                {
                    ToolStripMenuItem root = child as ToolStripMenuItem;
                    if (root == null || !root.HasDropDownItems) continue;
                    foreach (ToolStripItem item in root.DropDownItems)
                    {
                        // The handler is checked before the file, so only a tutorial item is hashed.
                        if (!HasTutorialHandler(item, typeof(ToolStripItem), "click", editor, open)
                            || FindTutorialFile(item.Tag as string) == null) continue;
                        binding = new TutorialMenuBinding(editor, help, root) { Mode = mode };
                        TutorialMenus.Add(editor, binding);
                        binding.Refresh();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Runs first in every timer pass: browsers that lost their shape are restored, and a
        /// tutorial menu is refreshed only when the mode changed, since each refresh hashes its
        /// files; otherwise the menu refreshes itself when it opens.
        /// </summary>
        private static void RefreshTutorialDisplays()
        {
            foreach (TutorialBrowserBinding browser in new List<TutorialBrowserBinding>(TutorialBrowsers.Values))
                if (!browser.IsOwned()) browser.Dispose();
            foreach (TutorialMenuBinding menu in new List<TutorialMenuBinding>(TutorialMenus.Values))
            {
                if (menu.Mode == _mode) continue;
                menu.Mode = _mode;
                menu.Refresh();
            }
        }

        /// <summary>
        /// Each Dispose removes its own entry, so both tables are walked over copies.
        /// </summary>
        private static void RestoreTutorialDisplays()
        {
            foreach (TutorialBrowserBinding browser in new List<TutorialBrowserBinding>(TutorialBrowsers.Values))
                browser.Dispose();
            foreach (TutorialMenuBinding menu in new List<TutorialMenuBinding>(TutorialMenus.Values))
                menu.Dispose();
        }

        /// <summary>
        /// The value editors Grasshopper hosts in a parameter's context menu, and in a few dialogs.
        /// </summary>
        private static bool IsEmbeddedValueEditor(Type type)
        {
            return type.Assembly == OfficialAssembly
                && (type.FullName == "Grasshopper.GUI.GH_NumericScrollerValueEditor"
                    || type.FullName == "Grasshopper.GUI.GH_ControlKnobValueEditor");
        }

        private static string TranslateValueEditorCaption(Control owner, Control control, string text)
        {
            return TranslateValueEditorText(text);
        }

        private static string TranslateValueEditorPrefix(Control control, string text)
        {
            return TranslateValueEditorText(text);
        }

        private static string TranslateValueEditorTip(Control owner, Control control, string text)
        {
            return TranslateText(text);
        }

        /// <summary>
        /// Value editor captions and scroller prefixes often end in a colon and spaces. A text the
        /// table lacks is tried without them, and the Chinese gets a full-width colon, so
        /// "Radius: " becomes "半径：" when "Radius" is known.
        /// </summary>
        private static string TranslateValueEditorText(string text)
        {
            string translated = TranslateText(text);
            if (translated != null || text == null) return translated;
            string core = text.TrimEnd();
            bool colon = core.EndsWith(":", StringComparison.Ordinal);
            if (colon) core = core.Substring(0, core.Length - 1).TrimEnd();
            if (core.Length == 0 || core == text) return null;
            translated = TranslateText(core);
            return translated == null ? null : translated + (colon ? "：" : "");
        }

        private static bool IsLunchBoxDialog(Type type)
        {
            return type.Namespace == "LunchBox" && IsExternalDialogAssembly(type, "LunchBox");
        }

        private static bool IsElefrontStageDialog(Type type)
        {
            return type.Namespace != null && type.Namespace.StartsWith("Elefront", StringComparison.Ordinal)
                && type.Name.IndexOf("Stage", StringComparison.Ordinal) >= 0
                && IsExternalDialogAssembly(type, "Elefront");
        }

        private static bool IsHareSliderDialog(Type type)
        {
            return type.Namespace != null && type.Namespace.StartsWith("Hare", StringComparison.Ordinal)
                && type.Name.IndexOf("Slider", StringComparison.Ordinal) >= 0
                && IsExternalDialogAssembly(type, "Hare");
        }

        /// <summary>
        /// A third-party dialog must be a form from the named plug-in's own .gha file; a type of
        /// the same name from any other assembly, or from memory, is refused.
        /// </summary>
        private static bool IsExternalDialogAssembly(Type type, string assemblyName)
        {
            try
            {
                return typeof(Form).IsAssignableFrom(type) && !type.Assembly.IsDynamic
                    && type.Assembly.GetName().Name == assemblyName
                    && string.Equals(Path.GetFileName(type.Assembly.Location), assemblyName + ".gha",
                        StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool IsServerBrowserDialog(Type type)
        {
            return type.Assembly == OfficialAssembly
                && (type.FullName == SettingsBrowserType || type.FullName == UndoBrowserType);
        }

        /// <summary>
        /// One binding per open browser. The settings browser's warning label is found by its
        /// English text when the binding is made; a rebuilt label is caught by the binding itself.
        /// </summary>
        private static bool TranslateServerBrowserDialog(Form form, LocalizationMode mode)
        {
            ServerBrowserBinding binding;
            if (!ServerBrowsers.TryGetValue(form, out binding))
            {
                if (mode == LocalizationMode.English) return true;
                Label warning = form.GetType().FullName == SettingsBrowserType
                    ? FindLabel(form, SettingsBrowserWarning) : null;
                binding = new ServerBrowserBinding(form, warning);
                ServerBrowsers.Add(form, binding);
            }
            binding.Apply(mode);
            return true;
        }

        private static Label FindLabel(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is Label && child.Text == text) return (Label)child;
                Label nested = FindLabel(child, text);
                if (nested != null) return nested;
            }
            return null;
        }

        private static void RestoreServerBrowserDialog(Form form)
        {
            ServerBrowserBinding binding;
            if (!ServerBrowsers.TryGetValue(form, out binding)) return;
            ServerBrowsers.Remove(form);
            binding.Restore();
        }

        private static void RestoreServerBrowserDialogs()
        {
            foreach (Form form in new List<Form>(ServerBrowsers.Keys)) RestoreServerBrowserDialog(form);
        }

        private static bool IsPopupSearchDialog(Type type)
        {
            return type.Assembly == OfficialAssembly && type.FullName == PopupSearchType;
        }

        /// <summary>
        /// The popup draws its hint from the m_message field and changes it through SetMessage,
        /// so the binding reads the one and writes through the other. A popup without them is
        /// left alone.
        /// </summary>
        private static bool TranslatePopupSearchMessages(Form form, LocalizationMode mode)
        {
            PopupSearchMessageBinding binding;
            if (!PopupSearchMessages.TryGetValue(form, out binding))
            {
                FieldInfo message = form.GetType().GetField("m_message", OwnedMembers);
                MethodInfo setMessage = form.GetType().GetMethod("SetMessage", OwnedMembers, null,
                    new[] { typeof(string) }, null);
                if (message == null || message.FieldType != typeof(string) || setMessage == null) return false;
                binding = new PopupSearchMessageBinding(form, message, setMessage);
                PopupSearchMessages.Add(form, binding);
            }
            binding.Apply(mode);
            return true;
        }

        private static string TranslatePopupSearchMessage(string message)
        {
            return string.IsNullOrEmpty(message) ? null : TranslateText(message);
        }

        private static void RestorePopupSearchMessage(Form form)
        {
            PopupSearchMessageBinding binding;
            if (!PopupSearchMessages.TryGetValue(form, out binding)) return;
            PopupSearchMessages.Remove(form);
            binding.Restore();
        }

        private static void RestorePopupSearchMessages()
        {
            foreach (Form form in new List<Form>(PopupSearchMessages.Keys)) RestorePopupSearchMessage(form);
        }

        /// <summary>
        /// A scribble dialog's editor is bound only while it still shows the default text, so a
        /// scribble the user already wrote is never touched. Closed dialogs are dropped first.
        /// </summary>
        private static void TranslateScribbleDefault(Form form, LocalizationMode mode)
        {
            foreach (Form closed in new List<Form>(ScribbleDefaults.Keys))
                if (closed.IsDisposed)
                {
                    ScribbleDefaults[closed].Detach();
                    ScribbleDefaults.Remove(closed);
                }
            if (form.GetType().Assembly != OfficialAssembly || form.GetType().FullName != ScribbleDialogType) return;
            ScribbleDefaultText text;
            if (!ScribbleDefaults.TryGetValue(form, out text))
            {
                TextBox editor = FindDefaultEditor(form);
                if (editor == null) return;
                text = new ScribbleDefaultText(editor);
                ScribbleDefaults.Add(form, text);
            }
            text.Translate(mode);
        }

        private static TextBox FindDefaultEditor(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child is TextBox && child.Text == ScribbleDefault) return (TextBox)child;
                TextBox nested = FindDefaultEditor(child);
                if (nested != null) return nested;
            }
            return null;
        }

        private static void RestoreScribbleDefaults()
        {
            foreach (ScribbleDefaultText text in ScribbleDefaults.Values)
            {
                text.Translate(LocalizationMode.English);
                text.Detach();
            }
            ScribbleDefaults.Clear();
        }

        /// <summary>
        /// Null for a missing owner, a missing or indexed property, or a getter that throws.
        /// </summary>
        private static object ReadEtoProperty(object owner, string name)
        {
            if (owner == null) return null;
            try
            {
                PropertyInfo property = owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
                return property == null || !property.CanRead || property.GetIndexParameters().Length != 0
                    ? null : property.GetValue(owner, null);
            }
            catch { return null; }
        }

        /// <summary>
        /// Open Eto windows come from Eto.Forms.Application.Instance.Windows. The Eto assembly is
        /// the one loaded under the name "Eto"; without it there are no Eto windows.
        /// </summary>
        private static List<object> OpenEtoWindows()
        {
            List<object> windows = new List<object>();
            if (_etoAssembly == null)
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    if (!assembly.IsDynamic && assembly.GetName().Name == "Eto") _etoAssembly = assembly;
            if (_etoAssembly == null) return windows;
            try
            {
                Type application = _etoAssembly.GetType("Eto.Forms.Application");
                PropertyInfo instance = application == null ? null
                    : application.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                IEnumerable open = ReadEtoProperty(instance == null ? null : instance.GetValue(null, null), "Windows")
                    as IEnumerable;
                if (open != null)
                    foreach (object window in open)
                        if (window != null && Equals(ReadEtoProperty(window, "Visible"), true)) windows.Add(window);
            }
            catch { }
            return windows;
        }

        /// <summary>
        /// Three Eto windows are translated: Grasshopper's package restore window, and the
        /// image gallery and script editors of the bundled component libraries. Windows that
        /// closed since the last pass are restored first.
        /// </summary>
        private static void RefreshEtoWindows(LocalizationMode mode)
        {
            List<object> windows = OpenEtoWindows();
            foreach (object window in new List<object>(EtoBindings.Keys))
                if (!windows.Contains(window)) RestoreEtoWindow(window);
            foreach (object window in windows)
            {
                Type type = window.GetType();
                bool gallery = type.Namespace == "OtherComponents"
                    && IsBundledDialogAssembly(type, "CurveComponents", "DD-A4-F5-EC-2C-D8-08-03");
                bool known = gallery
                    || (type.Assembly == OfficialAssembly && type.FullName == PackageRestoreType)
                    || (type.GetField("withEventsField_OKButton", OwnedMembers) != null
                        && IsBundledDialogAssembly(type, type.Assembly.GetName().Name, "DD-A4-F5-EC-2C-D8-08-03"));
                if (!known) continue;
                EtoWindowBinding binding;
                if (!EtoBindings.TryGetValue(window, out binding))
                {
                    binding = new EtoWindowBinding(window, gallery);
                    EtoBindings.Add(window, binding);
                }
                binding.Translate(mode);
            }
        }

        private static void RestoreEtoWindow(object window)
        {
            EtoWindowBinding binding;
            if (window == null || !EtoBindings.TryGetValue(window, out binding)) return;
            EtoBindings.Remove(window);
            binding.Restore();
        }

        private static void RestoreEtoWindows()
        {
            foreach (object window in new List<object>(EtoBindings.Keys)) RestoreEtoWindow(window);
        }

        /// <summary>
        /// The remote control panel is the control of Grasshopper's assembly whose type carries
        /// RemotePanelId. Its seven toolbar buttons are read from their fields and must sit on one
        /// tool strip inside the panel; a panel whose toolbar was rebuilt is bound afresh.
        /// </summary>
        private static void RefreshRemotePanels(LocalizationMode mode)
        {
            foreach (Control panel in new List<Control>(RemotePanels.Keys))
                if (panel.IsDisposed || !panel.Visible) RestoreRemotePanel(panel);
            List<Control> found = new List<Control>();
            for (int index = 0; index < Application.OpenForms.Count; index++)
                FindRemotePanels(Application.OpenForms[index], found);
            foreach (Control panel in found)
            {
                ToolStrip toolbar;
                ToolStripButton[] buttons = ReadRemoteButtons(panel, out toolbar);
                if (buttons == null) continue;
                RemotePanelBinding binding;
                if (RemotePanels.TryGetValue(panel, out binding) && !binding.Matches(toolbar, buttons))
                {
                    RestoreRemotePanel(panel);
                    binding = null;
                }
                if (binding == null)
                {
                    binding = new RemotePanelBinding(panel, toolbar, buttons);
                    RemotePanels.Add(panel, binding);
                }
                binding.Apply(mode);
            }
        }

        private static void FindRemotePanels(Control parent, List<Control> found)
        {
            if (parent == null) return;
            foreach (Control child in parent.Controls)
            {
                if (child.GetType().Assembly == OfficialAssembly && child.GetType().GUID == RemotePanelId && child.Visible)
                    found.Add(child);
                else FindRemotePanels(child, found);
            }
        }

        private static ToolStripButton[] ReadRemoteButtons(Control panel, out ToolStrip toolbar)
        {
            toolbar = null;
            ToolStripButton[] buttons = new ToolStripButton[RemoteButtonFields.Length];
            for (int index = 0; index < buttons.Length; index++)
            {
                FieldInfo field = panel.GetType().GetField(RemoteButtonFields[index], OwnedMembers);
                buttons[index] = field == null ? null : field.GetValue(panel) as ToolStripButton;
                if (buttons[index] == null || buttons[index].IsDisposed) return null;
                if (toolbar == null) toolbar = buttons[index].Owner;
                else if (buttons[index].Owner != toolbar) return null;
            }
            for (Control parent = toolbar; parent != null; parent = parent.Parent)
                if (parent == panel) return buttons;
            return null;
        }

        private static void RestoreRemotePanel(Control panel)
        {
            RemotePanelBinding binding;
            if (panel == null || !RemotePanels.TryGetValue(panel, out binding)) return;
            RemotePanels.Remove(panel);
            binding.Restore();
        }

        private static void RestoreRemotePanels()
        {
            foreach (Control panel in new List<Control>(RemotePanels.Keys)) RestoreRemotePanel(panel);
        }

        /// <summary>
        /// Snapping views are the open Eto windows of Grasshopper's assembly whose type name holds
        /// "Snapping". Their Eto captions are bound once each, through SnappingViewTexts only.
        /// </summary>
        private static void RefreshSnappingViews(LocalizationMode mode)
        {
            List<object> views = new List<object>();
            foreach (object window in OpenEtoWindows())
                if (window.GetType().Assembly == OfficialAssembly
                    && window.GetType().Name.IndexOf("Snapping", StringComparison.Ordinal) >= 0) views.Add(window);
            foreach (object view in new List<object>(SnappingViews.Keys))
                if (!views.Contains(view))
                {
                    foreach (TextBinding binding in SnappingViews[view].Values) binding.Restore();
                    SnappingViews.Remove(view);
                }
            foreach (object view in views)
            {
                Dictionary<object, TextBinding> bindings;
                if (!SnappingViews.TryGetValue(view, out bindings))
                {
                    bindings = new Dictionary<object, TextBinding>();
                    SnappingViews.Add(view, bindings);
                }
                BindSnappingTexts(ReadEtoProperty(view, "Content"), bindings, new HashSet<object>());
                foreach (TextBinding binding in bindings.Values) binding.Apply(mode);
            }
        }

        private static void BindSnappingTexts(object control, Dictionary<object, TextBinding> bindings, HashSet<object> visited)
        {
            // The walk stays inside Eto controls and stops at 256 of them, like the gallery walk.
            if (control == null || control.GetType().Assembly != _etoAssembly || visited.Count >= 256
                || !visited.Add(control)) return;
            PropertyInfo property = control.GetType().GetProperty("Text", BindingFlags.Instance | BindingFlags.Public);
            string text = property == null || property.PropertyType != typeof(string) || !property.CanWrite
                ? null : ReadEtoProperty(control, "Text") as string;
            if (!bindings.ContainsKey(control) && text != null && SnappingViewTexts.ContainsKey(text))
                bindings.Add(control, new TextBinding {
                    Owner = control, Key = "Text", Original = text, Applied = text,
                    Get = () => property.GetValue(control, null) as string,
                    Set = value => property.SetValue(control, value, null),
                    Translate = TranslateSnappingText });
            BindSnappingTexts(ReadEtoProperty(control, "Content"), bindings, visited);
            IEnumerable children = ReadEtoProperty(control, "Controls") as IEnumerable;
            if (children != null)
                foreach (object child in children) BindSnappingTexts(child, bindings, visited);
        }

        private static string TranslateSnappingText(string text)
        {
            string chinese;
            return text != null && SnappingViewTexts.TryGetValue(text, out chinese) ? chinese : null;
        }

        private static void RestoreSnappingViews()
        {
            foreach (Dictionary<object, TextBinding> bindings in SnappingViews.Values)
                foreach (TextBinding binding in bindings.Values) binding.Restore();
            SnappingViews.Clear();
        }
    }
}
