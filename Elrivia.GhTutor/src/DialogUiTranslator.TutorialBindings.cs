/*
 * Swaps the English captions of Grasshopper dialogs, tutorial panels and the tutorial submenu for
 * Chinese ones, and puts the originals back. Each binding wraps its controls' text in TextBinding
 * objects, which record the original text and apply or restore it for a LocalizationMode. Each
 * binding also subscribes to disposal, visibility, parent or control-removal events on the
 * controls it changed. When the UI it targets goes away or no longer has the expected shape, the
 * binding unhooks itself and restores the original text, heights and preview images. Restore and
 * Dispose always unhook events before writing text back.
 */
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    internal static partial class DialogUiTranslator
    {
        private sealed partial class RemotePanelBinding
        {
            /// <summary>
            /// Unhooks every event this binding subscribed to before the texts are put back, so
            /// later owner, parent, visibility or disposal events no longer send this panel to
            /// RestoreRemotePanel.
            /// </summary>
            public void Restore()
            {
                _panel.Disposed -= OnOwnerChanged;
                _panel.VisibleChanged -= OnVisibleChanged;
                _panel.ParentChanged -= OnOwnerChanged;
                _toolbar.ParentChanged -= OnOwnerChanged;
                foreach (var button in _buttons)
                {
                    button.OwnerChanged -= OnOwnerChanged;
                    button.Disposed -= OnOwnerChanged;
                }
                foreach (var text in _texts) text.Restore();
            }

            /// <summary>
            /// A change of owner or parent, or a disposal, on the panel, its toolbar or any button
            /// is not handled here; the whole panel goes to DialogUiTranslator.RestoreRemotePanel.
            /// </summary>
            private void OnOwnerChanged(object sender, EventArgs e)
            {
                DialogUiTranslator.RestoreRemotePanel(_panel);
            }

            private void OnVisibleChanged(object sender, EventArgs e)
            {
                // Only hiding the panel triggers a restore; becoming visible again does nothing.
                if (!_panel.Visible) DialogUiTranslator.RestoreRemotePanel(_panel);
            }
        }

        /// <summary>
        /// Translates a server browser form's title and, when one is supplied, its warning label;
        /// disposal, hiding or the label moving to another form all route to
        /// RestoreServerBrowserDialog.
        /// </summary>
        private sealed class ServerBrowserBinding
        {
            private readonly Form _form;
            public readonly Label Warning;
            private readonly List<TextBinding> _texts = new List<TextBinding>();

            public ServerBrowserBinding(Form form, Label warning)
            {
                _form = form;
                Warning = warning;
                // The form's runtime type picks the title pair: a settings browser maps
                // "GH_SettingsServerBrowser", and any other form maps "Undo Server".
                bool settings =
                    form.GetType().FullName == DialogUiTranslator.SettingsBrowserType;
                Add(() => form.Text, value => form.Text = value,
                    settings ? "GH_SettingsServerBrowser" : "Undo Server",
                    settings ? "Grasshopper 设置浏览器" : "撤销历史");
                // A null warning means only the title is bound, and no ParentChanged handler is
                // attached.
                if (warning != null)
                {
                    Add(() => warning.Text, value => warning.Text = value,
                        DialogUiTranslator.SettingsBrowserWarning,
                        "修改直接影响数据库，且无法撤销！");
                    warning.ParentChanged += OnWarningParentChanged;
                }
                form.Disposed += OnDisposed;
                form.VisibleChanged += OnVisibleChanged;
            }

            /// <summary>
            /// Captures the current text as both Original and Applied. The translator returns the
            /// Chinese text only on an exact, case-sensitive match with the English string, and
            /// null for anything else.
            /// </summary>
            private void Add(Func<string> get, Action<string> set,
                string english, string chinese)
            {
                var original = get();
                _texts.Add(new TextBinding
                {
                    Original = original, Applied = original, Get = get, Set = set,
                    Translate = text => text == english ? chinese : null
                });
            }

            public void Apply(LocalizationMode mode)
            {
                foreach (var text in _texts) text.Apply(mode);
            }

            public void Restore()
            {
                _form.Disposed -= OnDisposed;
                _form.VisibleChanged -= OnVisibleChanged;
                if (Warning != null) Warning.ParentChanged -= OnWarningParentChanged;
                foreach (var text in _texts) text.Restore();
            }

            private void OnDisposed(object sender, EventArgs e)
            {
                DialogUiTranslator.RestoreServerBrowserDialog(_form);
            }

            private void OnVisibleChanged(object sender, EventArgs e)
            {
                if (!_form.Visible)
                    DialogUiTranslator.RestoreServerBrowserDialog(_form);
            }

            /// <summary>
            /// FindForm returns another form, or null once the label is detached; either differs
            /// from _form and restores the dialog.
            /// </summary>
            private void OnWarningParentChanged(object sender, EventArgs e)
            {
                if (Warning.FindForm() != _form)
                    DialogUiTranslator.RestoreServerBrowserDialog(_form);
            }
        }

        /// <summary>
        /// Cache entry tying a recognised tutorial path to the file's size and UTC timestamps.
        /// Matches compares the path case-insensitively and fails when Spec is null or when the
        /// length, last-write or creation time differs, so any rewrite of the file invalidates it.
        /// </summary>
        private sealed class RecentTutorialEvidence
        {
            internal string Path;
            internal long Length;
            internal DateTime Modified;
            internal DateTime Created;
            internal TutorialFileSpec Spec;

            internal bool Matches(string path, FileInfo file)
            {
                return Spec != null && string.Equals(Path, path, StringComparison.OrdinalIgnoreCase)
                    && Length == file.Length && Modified == file.LastWriteTimeUtc
                    && Created == file.CreationTimeUtc;
            }
        }

        /// <summary>
        /// Immutable triple of English caption, Chinese caption and hash. Later checks compare
        /// instances by reference, so a file that maps to a different spec object counts as
        /// changed.
        /// </summary>
        private sealed class TutorialFileSpec
        {
            internal readonly string English, Chinese, Hash;

            internal TutorialFileSpec(string english, string chinese, string hash)
            {
                English = english;
                Chinese = chinese;
                Hash = hash;
            }
        }

        /// <summary>
        /// Binds one tutorial panel: its caption label, its clickable preview and a Chinese preview
        /// image. The _labelHeight and _panelHeight fields are the baselines to restore; the
        /// _applied fields hold what this binding last wrote, so resizes made by other code can be
        /// told apart.
        /// </summary>
        private sealed class TutorialCaption
        {
            internal Control Panel;
            internal Label Label;
            internal Panel Preview;
            internal TutorialFileSpec Spec;
            internal string Path;
            internal TextBinding Text;
            private int _labelHeight, _panelHeight, _appliedLabelHeight, _appliedPanelHeight;
            private Image _originalPreview;
            private Bitmap _translatedPreview;
            private bool _previewChecked;

            /// <summary>
            /// Returns null unless the control has exactly the tutorial panel type and exactly two
            /// children. Those children must be a top-docked plain Label whose text equals the
            /// spec's English caption and a top-docked plain Panel. Any other child aborts. The
            /// preview's Click must still be wired to the panel's PanelClick.
            /// </summary>
            internal static TutorialCaption Create(Control panel)
            {
                if (panel.GetType() != DialogUiTranslator.TutorialPanelType
                    || panel.Controls.Count != 2) return null;
                var pathField = DialogUiTranslator.TutorialPanelType.GetField(
                    "_FilePath", BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                // A missing _FilePath field or a non-string value yields a null path, which is
                // then checked through FindTutorialFile.
                var path = pathField == null ? null : pathField.GetValue(panel) as string;
                var spec = DialogUiTranslator.FindTutorialFile(path);
                if (spec == null) return null;
                Label label = null;
                Panel preview = null;
                foreach (Control control in panel.Controls)
                {
                    if (control.GetType() == typeof(Label)
                        && control.Dock == DockStyle.Top && control.Text == spec.English)
                        label = (Label)control;
                    else if (control.GetType() == typeof(Panel)
                        && control.Dock == DockStyle.Top)
                        preview = (Panel)control;
                    else return null;
                }
                if (label == null || preview == null || !DialogUiTranslator.HasTutorialHandler(
                    preview, typeof(Control), "click", panel,
                    DialogUiTranslator.TutorialPanelType.GetMethod("PanelClick",
                        BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                    return null;
                // Baseline and applied heights start equal, so the first Apply treats the current
                // sizes as the originals.
                return new TutorialCaption
                {
                    Panel = panel, Label = label, Preview = preview, Spec = spec,
                    Path = path, Text = DialogUiTranslator.TutorialText(label,
                    () => label.Text, text => label.Text = text,
                    spec.English, spec.Chinese),
                    _labelHeight = label.Height, _panelHeight = panel.Height,
                    _appliedLabelHeight = label.Height, _appliedPanelHeight = panel.Height
                };
            }

            /// <summary>
            /// Re-checks at any time that the panel structure seen by Create is unchanged. This
            /// covers the parent flow, the two children, the same _FilePath value and the click
            /// handler. The static Equals also handles a null path.
            /// </summary>
            internal bool IsOwned(Control flow)
            {
                return !Panel.IsDisposed && !Label.IsDisposed && !Preview.IsDisposed
                    && Panel.Parent == flow && Panel.Controls.Count == 2
                    && Label.Parent == Panel && Preview.Parent == Panel
                    && Equals(DialogUiTranslator.TutorialPanelType.GetField("_FilePath",
                        BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).GetValue(Panel), Path)
                    && DialogUiTranslator.HasTutorialHandler(Preview, typeof(Control),
                        "click", Panel, DialogUiTranslator.TutorialPanelType.GetMethod(
                        "PanelClick", BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }

            /// <summary>
            /// A height that differs from what was last applied was set elsewhere and becomes the
            /// new baseline. The panel grows by the same delta as the label. Example: label 20 and
            /// panel 150, with the Chinese text measuring 32 → label 32+4=36, panel 150+36−20=166.
            /// </summary>
            internal void Apply(LocalizationMode mode)
            {
                Text.Apply(mode);
                if (Label.Height != _appliedLabelHeight) _labelHeight = Label.Height;
                if (Panel.Height != _appliedPanelHeight) _panelHeight = Panel.Height;
                int labelHeight = _labelHeight;
                // Measures only when not in English mode and the caption started as the spec's
                // English text. The width is clamped to at least 1, and the height can only grow,
                // never shrink below the baseline.
                if (mode != LocalizationMode.English
                    && Text.Original == Spec.English)
                    labelHeight = Math.Max(labelHeight, TextRenderer.MeasureText(
                        Label.Text, Label.Font,
                        new Size(Math.Max(1, Label.ClientSize.Width), int.MaxValue),
                        TextFormatFlags.WordBreak).Height + 4);
                _appliedLabelHeight = labelHeight;
                _appliedPanelHeight = _panelHeight + labelHeight - _labelHeight;
                Label.Height = _appliedLabelHeight;
                Panel.Height = _appliedPanelHeight;
                ApplyPreview();
            }

            /// <summary>
            /// The image swap is attempted once per caption. After that, this only checks whether
            /// other code replaced the translated bitmap. If it did, RestorePreview disposes the
            /// bitmap without overwriting the newer image.
            /// </summary>
            private void ApplyPreview()
            {
                if (_previewChecked)
                {
                    if (_translatedPreview != null && !ReferenceEquals(
                        Preview.BackgroundImage, _translatedPreview)) RestorePreview();
                    return;
                }
                // Set before any work, so a missing resource or a failed check is never retried on
                // later Apply calls.
                _previewChecked = true;
                Bitmap translated = null;
                try
                {
                    // The resource name comes from the first two characters of the English
                    // caption. A shorter caption throws here and lands in the catch, where
                    // RestorePreview finds nothing stored yet.
                    string resource = "Elrivia.GhTutor.TutorialPreviews."
                        + Spec.English.Substring(0, 2) + ".zh-CN.png";
                    using (Stream stream = typeof(DialogUiTranslator).Assembly
                        .GetManifestResourceStream(resource))
                        translated = DialogUiTranslator.ReadTutorialPreview(stream);
                    if (translated == null) return;
                    var original = Preview.BackgroundImage;
                    // The swap only happens when the displayed bitmap matches the thumbnail read
                    // from the file and the path still maps to this same spec. Otherwise the
                    // existing image is left alone.
                    using (var expected = GH_DocumentIO.GetDocumentThumbnail(Path))
                        if (!DialogUiTranslator.SameTutorialPreview(
                            original as Bitmap, expected)
                            || DialogUiTranslator.FindTutorialFile(Path) != Spec) return;
                    // The upstream renderer can assign after the thumbnail read.
                    if (!ReferenceEquals(Preview.BackgroundImage, original)) return;
                    // Ownership moves to the fields; clearing the local stops the finally block
                    // from disposing the bitmap now shown.
                    _originalPreview = original;
                    _translatedPreview = translated;
                    translated = null;
                    Preview.BackgroundImage = _translatedPreview;
                    // If the assignment did not stick, the swap is undone at once and the bitmap
                    // is released.
                    if (_translatedPreview != null && !ReferenceEquals(
                        Preview.BackgroundImage, _translatedPreview)) RestorePreview();
                }
                catch { RestorePreview(); }
                finally { if (translated != null) translated.Dispose(); }
            }

            /// <summary>
            /// Fields are cleared first, so repeated calls do nothing. The original image goes back
            /// only while the translated bitmap is still displayed. The translated bitmap is
            /// disposed in every case, and exceptions from a disposed Preview are swallowed.
            /// </summary>
            private void RestorePreview()
            {
                var translated = _translatedPreview;
                var original = _originalPreview;
                _translatedPreview = null;
                _originalPreview = null;
                if (translated == null) return;
                try
                {
                    if (ReferenceEquals(Preview.BackgroundImage, translated))
                        Preview.BackgroundImage = original;
                }
                catch { }
                finally { translated.Dispose(); }
            }

            /// <summary>
            /// Marking the preview as checked stops a later Apply from loading the image again.
            /// Heights are restored only when they still equal what this binding applied, which
            /// keeps resizes made by other code.
            /// </summary>
            internal void Restore()
            {
                _previewChecked = true;
                RestorePreview();
                Text.Restore();
                if (!Label.IsDisposed && Label.Height == _appliedLabelHeight)
                    Label.Height = _labelHeight;
                if (!Panel.IsDisposed && Panel.Height == _appliedPanelHeight)
                    Panel.Height = _panelHeight;
            }
        }

        /// <summary>
        /// Binds a whole tutorial browser form: its title, help label, startup check box and every
        /// caption in the flow panel. Dispose restores everything and removes the form from
        /// TutorialBrowsers.
        /// </summary>
        private sealed class TutorialBrowserBinding : IDisposable
        {
            private readonly Form _form;
            private readonly GH_DocumentEditor _editor;
            private readonly Label _help;
            private readonly CheckBox _startup;
            private readonly FlowLayoutPanel _flow;
            private readonly List<TutorialCaption> _captions;
            private readonly TextBinding[] _texts;
            private int _helpHeight, _startupHeight, _appliedHelpHeight, _appliedStartupHeight;
            private bool _disposed;

            internal TutorialBrowserBinding(Form form, GH_DocumentEditor editor,
                Label help, CheckBox startup, FlowLayoutPanel flow,
                List<TutorialCaption> captions)
            {
                _form = form;
                _editor = editor;
                _help = help;
                _startup = startup;
                _flow = flow;
                _captions = captions;
                _helpHeight = _appliedHelpHeight = help.Height;
                _startupHeight = _appliedStartupHeight = startup.Height;
                // The order matters: Apply resizes using _texts[1] for the help label and
                // _texts[2] for the startup check box.
                _texts = new[] {
                    TutorialText(form, () => form.Text, text => form.Text = text,
                        TutorialTitle, "Grasshopper 入门教程…"),
                    TutorialText(help, () => help.Text, text => help.Text = text,
                        TutorialHelp, "这些教程文件也可从“帮助”菜单打开。"),
                    TutorialText(startup, () => startup.Text, text => startup.Text = text,
                        TutorialStartup, "启动 Grasshopper 时显示教程浏览窗口。")
                };
                form.Disposed += Disposed;
                form.VisibleChanged += VisibilityChanged;
                // Removing a control from the form, the flow or any caption panel triggers an
                // ownership re-check.
                form.ControlRemoved += StructureChanged;
                flow.ControlRemoved += StructureChanged;
                foreach (var caption in captions)
                    caption.Panel.ControlRemoved += StructureChanged;
            }

            /// <summary>
            /// Valid only while the form is owned by the editor and holds exactly help, startup and
            /// flow. The flow's child count must equal the caption count, the check box must still
            /// be wired to ShowTutorialsCheckedChanged, and each caption must pass its own IsOwned.
            /// </summary>
            internal bool IsOwned()
            {
                if (_disposed || _form.IsDisposed || _editor.IsDisposed
                    || !ReferenceEquals(_form.Owner, _editor)
                    || _form.Controls.Count != 3
                    || _help.Parent != _form || _startup.Parent != _form
                    || _flow.Parent != _form || _flow.Controls.Count != _captions.Count
                    || !DialogUiTranslator.HasTutorialHandler(_startup,
                        typeof(CheckBox), "checkedchanged", _editor,
                        typeof(GH_DocumentEditor).GetMethod("ShowTutorialsCheckedChanged",
                            BindingFlags.Instance | BindingFlags.Public
                            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)))
                    return false;
                foreach (var caption in _captions)
                    if (!caption.IsOwned(_flow)) return false;
                return true;
            }

            internal void Apply(LocalizationMode mode)
            {
                // _disposed is re-checked after every step and the loop stops if it is set, so
                // nothing is written after Dispose has restored the form.
                if (_disposed) return;
                foreach (var text in _texts)
                {
                    text.Apply(mode);
                    if (_disposed) return;
                }
                foreach (var caption in _captions)
                {
                    caption.Apply(mode);
                    if (_disposed) return;
                }
                ResizeCaption(_help, _texts[1], TutorialHelp, mode,
                    ref _helpHeight, ref _appliedHelpHeight, 0);
                // The startup text is measured against a width 24 pixels narrower than the check
                // box client area; the help label uses its full width.
                ResizeCaption(_startup, _texts[2], TutorialStartup, mode,
                    ref _startupHeight, ref _appliedStartupHeight, 24);
            }

            /// <summary>
            /// Uses the same baseline rule as TutorialCaption. Example: client width 300 with
            /// extraWidth 24 wraps at 276; a measured height of 30 gives max(original, 34).
            /// </summary>
            private static void ResizeCaption(Control control, TextBinding text,
                string expected, LocalizationMode mode, ref int originalHeight,
                ref int appliedHeight, int extraWidth)
            {
                if (control.Height != appliedHeight) originalHeight = control.Height;
                int height = originalHeight;
                if (mode != LocalizationMode.English && text.Original == expected)
                    height = Math.Max(height, TextRenderer.MeasureText(control.Text,
                        control.Font, new Size(
                        Math.Max(1, control.ClientSize.Width - extraWidth),
                        int.MaxValue), TextFormatFlags.WordBreak).Height + 4);
                control.Height = appliedHeight = height;
            }

            private void Disposed(object sender, EventArgs e) { Dispose(); }

            /// <summary>
            /// Hiding the form, or losing the expected structure, ends the binding.
            /// </summary>
            private void VisibilityChanged(object sender, EventArgs e)
            {
                if (!_form.Visible || !IsOwned()) Dispose();
            }

            private void StructureChanged(object sender, ControlEventArgs e)
            {
                if (!IsOwned()) Dispose();
            }

            /// <summary>
            /// Idempotent. Events are unhooked first, then form texts and captions are restored,
            /// and heights reset only when still as applied. Finally the form leaves the
            /// TutorialBrowsers registry.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _form.Disposed -= Disposed;
                _form.VisibleChanged -= VisibilityChanged;
                _form.ControlRemoved -= StructureChanged;
                _flow.ControlRemoved -= StructureChanged;
                foreach (var caption in _captions)
                    caption.Panel.ControlRemoved -= StructureChanged;
                foreach (var text in _texts) text.Restore();
                foreach (var caption in _captions) caption.Restore();
                if (!_help.IsDisposed && _help.Height == _appliedHelpHeight)
                    _help.Height = _helpHeight;
                if (!_startup.IsDisposed && _startup.Height == _appliedStartupHeight)
                    _startup.Height = _startupHeight;
                TutorialBrowsers.Remove(_form);
            }
        }

        /// <summary>
        /// Translates the tutorial entries of a submenu under the editor's Help menu. The entries
        /// are re-scanned each time Help opens, using the Mode set from outside.
        /// </summary>
        private sealed class TutorialMenuBinding : IDisposable
        {
            private readonly GH_DocumentEditor _editor;
            private readonly ToolStripMenuItem _help, _root;
            private readonly Dictionary<ToolStripItem, TextBinding> _texts =
                new Dictionary<ToolStripItem, TextBinding>();
            private bool _disposed;

            internal LocalizationMode Mode;

            internal TutorialMenuBinding(GH_DocumentEditor editor,
                ToolStripMenuItem help, ToolStripMenuItem root)
            {
                _editor = editor;
                _help = help;
                _root = root;
                help.DropDownOpening += Opening;
                editor.Disposed += Disposed;
            }

            internal void Refresh()
            {
                if (_disposed) return;
                // The Help item must still sit on the editor's main menu strip and the root inside
                // Help's dropdown; otherwise the whole binding is disposed.
                if (_editor.IsDisposed || _help.IsDisposed || _root.IsDisposed
                    || !ReferenceEquals(_help.Owner, _editor.MainMenuStrip)
                    || !ReferenceEquals(_root.Owner, _help.DropDown)) { Dispose(); return; }
                var current = new HashSet<ToolStripItem>();
                // Only plain ToolStripMenuItems directly in the root dropdown count. Each needs a
                // Tag path that FindTutorialFile recognises and a Click still wired to
                // Menu_OpenTutorialFile. Separators, nested items and rewired items are skipped.
                foreach (ToolStripItem item in _root.DropDownItems)
                {
                    if (item.GetType() != typeof(ToolStripMenuItem)
                        || !ReferenceEquals(item.Owner, _root.DropDown)) continue;
                    var spec = FindTutorialFile(item.Tag as string);
                    if (spec == null || !HasTutorialHandler(item, typeof(ToolStripItem),
                        "click", _editor, typeof(GH_DocumentEditor).GetMethod(
                        "Menu_OpenTutorialFile", BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))) continue;
                    TextBinding binding;
                    // An existing binding is reused, so Original remains the text seen at first
                    // bind. New items get OwnerChanged and Disposed handlers.
                    if (!_texts.TryGetValue(item, out binding))
                    {
                        binding = TutorialText(item, () => item.Text,
                            value => item.Text = value, spec.English, spec.Chinese);
                        _texts.Add(item, binding);
                        item.OwnerChanged += ItemRemoved;
                        item.Disposed += ItemRemoved;
                    }
                    binding.Apply(Mode);
                    current.Add(item);
                }
                // Items bound earlier but missing from this scan are restored. The loop runs over
                // a copy because RestoreItem removes entries from _texts.
                foreach (var item in new List<ToolStripItem>(_texts.Keys))
                    if (!current.Contains(item)) RestoreItem(item);
            }

            private void Opening(object sender, EventArgs e) { Refresh(); }

            private void ItemRemoved(object sender, EventArgs e)
            {
                RestoreItem((ToolStripItem)sender);
            }

            /// <summary>
            /// Unknown items are ignored, so a second OwnerChanged or Disposed event for the same
            /// item does nothing.
            /// </summary>
            private void RestoreItem(ToolStripItem item)
            {
                TextBinding binding;
                if (!_texts.TryGetValue(item, out binding)) return;
                item.OwnerChanged -= ItemRemoved;
                item.Disposed -= ItemRemoved;
                binding.Restore();
                _texts.Remove(item);
            }

            private void Disposed(object sender, EventArgs e) { Dispose(); }

            /// <summary>
            /// Idempotent. Every bound item is restored and unhooked, then the editor is removed
            /// from the TutorialMenus registry.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _help.DropDownOpening -= Opening;
                _editor.Disposed -= Disposed;
                foreach (var item in new List<ToolStripItem>(_texts.Keys))
                    RestoreItem(item);
                TutorialMenus.Remove(_editor);
            }
        }
    }
}
