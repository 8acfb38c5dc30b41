/*
 * Attaches Chinese translations to Eto and Grasshopper dialog text by pairing each string with a
 * getter, a setter and a translator in a TextBinding, then applying or restoring the bindings by
 * LocalizationMode. The external file conflict dialog is identified by reflection. Its title and
 * explanation label are bound directly. Each of its two file panels gets a native window hook that
 * lets the panel paint and then draws translated Delete/Load captions and a size line over it, and
 * that also rewrites the panel's tooltips. Bindings tear themselves down when their form closes or
 * is disposed, which puts the English text back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Elrivia.GhTutor
{
    internal static partial class DialogUiTranslator
    {
        private sealed partial class EtoWindowBinding
        {
            /// <summary>
            /// Walks an Eto control tree depth-first from the given control and binds translatable
            /// strings on the way. The visited set breaks cycles and also caps the walk: once it
            /// holds 256 controls, every further control is skipped, so a very large tree is only
            /// partly bound.
            /// </summary>
            private void VisitGallery(object control, HashSet<object> visited)
            {
                // Add returns false for a control already seen, for example one reachable through
                // two containers, so no control is bound or descended into twice.
                if (control == null || visited.Count >= 256 || !visited.Add(control)) return;
                var type = control.GetType();
                bool isWindow = control == _window;
                // Apart from the root window, a control whose type lives outside _etoAssembly is
                // neither bound nor descended into, so that branch of the tree ends there.
                if (!isWindow && type.Assembly != _etoAssembly) return;
                // FullName is compared exactly, so a subclass of Label or Panel does not match
                // these names.
                string typeName = type.FullName;
                // Only captions of buttons, labels and containers are translated.
                if (typeName == "Eto.Forms.Label" || typeName == "Eto.Forms.Button" ||
                    typeName == "Eto.Forms.CheckBox" || typeName ==
                    "Eto.Forms.GroupBox" || typeName == "Eto.Forms.TabPage")
                {
                    Bind(control, "Text");
                }
                // ToolTip is tried on every visited control. Bind skips it without error when
                // there is no writable string ToolTip property or when the current tooltip has no
                // translation.
                Bind(control, "ToolTip");
                // Only the window and these container types are descended into. Their children are
                // read through the Controls property by reflection.
                if (isWindow || typeName == "Eto.Forms.Panel" ||
                    typeName == "Eto.Forms.TableLayout" ||
                    typeName == "Eto.Forms.StackLayout" ||
                    typeName == "Eto.Forms.GroupBox" ||
                    typeName == "Eto.Forms.TabControl" || typeName ==
                    "Eto.Forms.TabPage")
                {
                    // If Controls cannot be read as an IEnumerable, the pattern fails and this
                    // branch stops.
                    if (ReadEtoProperty(control, "Controls") is
                        IEnumerable children)
                    {
                        foreach (var child in children) VisitGallery(child,
                            visited);
                    }
                }
            }
            /// <summary>
            /// Registers a TextBinding for a public instance string property that can be both read
            /// and written. It uses TranslateText unless a translator is passed in. Each owner and
            /// property name pair is bound at most once, and only when the translator gives a
            /// non-null result for the current value, so text with no translation leaves no binding
            /// behind.
            /// </summary>
            private void Bind(object owner, string name, Func<string, string>
                translate = null)
            {
                translate = translate ?? TranslateText;
                // Linear scan for an existing binding with the same owner and name. A match ends
                // the call without touching the first binding.
                foreach (var binding in _texts)
                    if (binding.Owner == owner && binding.Key == name) return;
                var property = owner.GetType().GetProperty(name,
                    BindingFlags.Instance | BindingFlags.Public);
                if (property == null || !property.CanRead || !property.CanWrite ||
                    property.PropertyType != typeof(string))
                    return;
                // Original and Applied both start as the value read now. The Get and Set closures
                // below reuse the same PropertyInfo to read and write later.
                string original = property.GetValue(owner, null) as string;
                if (translate(original) == null) return;
                _texts.Add(new TextBinding { Owner = owner, Key = name, Original =
                    original, Applied = original, Get = () => property.GetValue(owner, null) as
                        string,
                    Set = value => property.SetValue(owner, value, null),
                    Translate = translate });
            }
            /// <summary>
            /// Writes each bound text back through its binding, detaches the Closed handler if one
            /// was attached, and then empties the list. Because Bind checks the list for
            /// duplicates, a cleared list lets a later visit bind the same properties again.
            /// </summary>
            public void Restore()
            {
                foreach (var binding in _texts) binding.Restore();
                if (_closedHandler != null)
                {
                    // Any exception from detaching is swallowed, so the list below is still
                    // cleared.
                    try { _closed.RemoveEventHandler(_window, _closedHandler); }
                    catch { }
                }
                _texts.Clear();
            }
        }
        /// <summary>
        /// Binds the Grasshopper external file conflict dialog: its title, its explanation label
        /// and its two file panels. Translate and Dispose keep all of these in step.
        /// </summary>
        private sealed class ExternalFileConflictBinding : IDisposable
        {
            /// <summary>
            /// Exact English explanations the info label is compared against. Any other label text
            /// is left untranslated.
            /// </summary>
            private const string IdenticalFiles = "Grasshopper has found two identical files. Only one of " +
            "these can be loaded. You can either choose to load one of these files this time " +
            "and be confronted with this message again the next time Grasshopper starts, or " +
            "you can choose to delete one of them now.";
            private const string SameNameFiles = "Grasshopper has found two different files with the same " +
            "name. It is technically possible that they represent two different files " +
            "entirely but it is more likely they are two different versions of the same file.";
            private readonly Form _form;
            private readonly Label _info;
            /// <summary>
            /// Kept so Translate can check that the form's _InfoLabel field still refers to this
            /// same label.
            /// </summary>
            private readonly FieldInfo _infoField;
            private readonly TextBinding _title;
            private readonly TextBinding _explanation;
            /// <summary>
            /// Always two slots, filled with the _FileA panel and then the _FileB panel.
            /// </summary>
            private readonly ExternalFilePanelWindow[] _panels;
            public bool IsDisposed { get; private set; }
            /// <summary>
            /// Read by the panel hooks on every paint and tooltip. Dispose resets it to English, so
            /// the hooks fall back to plain painting.
            /// </summary>
            public LocalizationMode Mode { get; private set; }
            /// <summary>
            /// The title translator recognises only "File Conflict". Every other title maps to
            /// null.
            /// </summary>
            private ExternalFileConflictBinding(Form form, Label info, FieldInfo infoField)
            {
                _form = form; _info = info; _infoField = infoField;
                _title = new TextBinding { Owner = form, Key = "Title",
                    Original = form.Text, Applied = form.Text, Get = () => form.Text,
                    Set = value => form.Text = value, Translate = value =>
                        value == "File Conflict" ? "文件冲突" : null };
                _explanation = new TextBinding { Owner = info, Key = "Text",
                    Original = info.Text, Applied = info.Text, Get = () => info.Text,
                    Set = value => info.Text = value, Translate = TranslateExplanation };
                _panels = new ExternalFilePanelWindow[2];
            }
            /// <summary>
            /// Returns a binding only when the form is the conflict dialog, its _InfoLabel field
            /// holds a plain Label that sits on this form, and both file panels pass
            /// ExternalFilePanelWindow.Create and are different controls. A failed check or an
            /// exception disposes any partly built binding and returns null. The form's FormClosed
            /// and Disposed handlers are attached only after every check has passed.
            /// </summary>
            public static ExternalFileConflictBinding Create(Form form)
            {
                ExternalFileConflictBinding binding = null;
                try
                {
                    // GH_ExternalFileConflictDialog is internal; an explicit reflected
                    // type check is the identity proof.
                    if (!IsExternalFileConflictDialog(form.GetType())) return null;
                    var infoField = form.GetType().GetField("_InfoLabel",
                        BindingFlags.DeclaredOnly | BindingFlags.Instance |
                        BindingFlags.Public | BindingFlags.NonPublic);
                    var info = infoField == null ? null : infoField.GetValue(form) as
                        Label;
                    // The exact type check rejects Label subclasses, and FindForm confirms that
                    // the label really belongs to this form.
                    if (info == null || info.GetType() != typeof(Label) || info.FindForm() !=
                        form) return null;
                    binding = new ExternalFileConflictBinding(form, info, infoField);
                    // i = 0 reads _FileA and i = 1 reads _FileB. A missing field still reaches
                    // ExternalFilePanelWindow.Create, which then returns null.
                    for (int i = 0; i < binding._panels.Length; i++)
                    {
                        var field = form.GetType().GetField(i == 0 ? "_FileA" :
                            "_FileB",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance |
                            BindingFlags.Public | BindingFlags.NonPublic);
                        var panel = field == null ? null : field.GetValue(form) as
                            Control;
                        binding._panels[i] =
                            ExternalFilePanelWindow.Create(binding, field, panel);
                        if (binding._panels[i] == null)
                        {
                            // Dispose also releases a hook created on an earlier pass of the loop.
                            // Empty slots are skipped there.
                            binding.Dispose();
                            return null;
                        }
                    }
                    // A dialog whose two fields hold the same control is refused.
                    if (binding._panels[0].Panel == binding._panels[1].Panel)
                    {
                        binding.Dispose();
                        return null;
                    }
                    form.FormClosed += binding.FormClosed;
                    form.Disposed += binding.FormDisposed;
                    return binding;
                }
                catch
                {
                    if (binding != null) binding.Dispose();
                    return null;
                }
            }
            /// <summary>
            /// Returns null for any text other than the two known explanations.
            /// </summary>
            private static string TranslateExplanation(string value)
            {
                if (value == IdenticalFiles) return "Grasshopper 发现了两个相同的文件，只能加载其中一个。" +
                    "您可以仅在本次选择加载其中一个文件，下次启动 Grasshopper 时仍会出现" +
                    "此提示；也可以现在删除其中一个。";
                if (value == SameNameFiles) return "Grasshopper 发现了两个同名但内容不同的文件。它们可能是" +
                    "完全不同的文件，但更可能是同一文件的两个版本。";
                return null;
            }
            /// <summary>
            /// True only while the binding, the form and the panel are all neither disposed nor
            /// disposing, the panel sits on this form, and the given field of the form still refers
            /// to that exact panel. Panels re-check this through IsCurrent on every paint and
            /// tooltip.
            /// </summary>
            public bool Owns(FieldInfo field, Control panel)
            {
                return !IsDisposed && !_form.IsDisposed && !_form.Disposing &&
                    panel != null && !panel.IsDisposed && !panel.Disposing &&
                    panel.FindForm() == _form && field.GetValue(_form) == panel;
            }
            /// <summary>
            /// Checks the label and both panels again before applying anything. If any of them has
            /// been replaced, moved off the form or disposed, the whole binding disposes itself
            /// instead of translating a stale control. On success Mode is stored before the panels
            /// are invalidated, so their repaint uses the new mode.
            /// </summary>
            public void Translate(LocalizationMode mode)
            {
                if (IsDisposed) return;
                if (_info.IsDisposed || _info.FindForm() != _form ||
                    _infoField.GetValue(_form) != _info)
                {
                    Dispose();
                    return;
                }
                foreach (var panel in _panels)
                    if (!panel.IsCurrent) { Dispose(); return; }
                Mode = mode;
                _title.Apply(mode); _explanation.Apply(mode);
                // Invalidating queues a WM_PAINT, which the panel hook turns into the translated
                // overlay.
                foreach (var panel in _panels) panel.Panel.Invalidate();
            }
            private void FormClosed(object sender, FormClosedEventArgs e) { Dispose(); }
            private void FormDisposed(object sender, EventArgs e) { Dispose(); }
            /// <summary>
            /// Safe to call more than once. It marks the binding disposed and sets Mode to English
            /// before releasing the panel hooks, so a repaint during teardown takes the plain path.
            /// It then restores the title and the label text.
            /// </summary>
            public void Dispose()
            {
                if (IsDisposed) return;
                IsDisposed = true; Mode = LocalizationMode.English;
                _form.FormClosed -= FormClosed;
                _form.Disposed -= FormDisposed;
                foreach (var panel in _panels)
                    if (panel != null) panel.Dispose();
                _title.Restore(); _explanation.Restore();
            }
        }
        /// <summary>
        /// Subclasses a GH_ExternalFilePanel's window procedure. After the panel paints, it draws
        /// translated action captions and size text over the result, and it translates the panel's
        /// tooltips. The panel's private fields and Rectangle properties are read by reflection
        /// each time they are needed.
        /// </summary>
        private sealed class ExternalFilePanelWindow : NativeWindow, IDisposable
        {
            /// <summary>
            /// Win32 message ids for WM_PAINT, WM_PRINT and WM_PRINTCLIENT.
            /// </summary>
            private const int WmPaint = 0x000F;
            private const int WmPrint = 0x0317;
            private const int WmPrintClient = 0x0318;
            private readonly ExternalFileConflictBinding _owner;
            private readonly FieldInfo _panelField, _file, _readOnly, _size, _tipField;
            private readonly PropertyInfo _deleteRegion, _loadRegion, _iconRegion,
                _sizeRegion, _dateRegion, _pathRegion,
                _sizeDescription;
            private readonly GH_TooltipComponent _tip;
            /// <summary>
            /// While _painting is set, a nested paint message goes straight to the panel with no
            /// overlay.
            /// </summary>
            private bool _disposed, _painting;
            public Control Panel { get; private set; }
            private ExternalFilePanelWindow(ExternalFileConflictBinding owner,
                FieldInfo field, Control panel, FieldInfo file, FieldInfo readOnly,
                FieldInfo tipField, GH_TooltipComponent tip, PropertyInfo
                    deleteRegion,
                PropertyInfo loadRegion, PropertyInfo iconRegion, FieldInfo size, PropertyInfo
                    sizeRegion, PropertyInfo dateRegion, PropertyInfo pathRegion,
                PropertyInfo
                    sizeDescription)
            {
                _owner = owner; _panelField = field; Panel = panel; _file = file; _readOnly =
                readOnly; _tipField = tipField; _tip = tip;
                _deleteRegion = deleteRegion; _loadRegion = loadRegion;
                _iconRegion = iconRegion;
                _size = size; _sizeRegion = sizeRegion; _dateRegion = dateRegion;
                _pathRegion = pathRegion; _sizeDescription = sizeDescription;
                // These events let the hook follow the panel's handle when it is recreated. The
                // handle is assigned now only if it already exists.
                panel.HandleCreated += HandleCreated;
                panel.HandleDestroyed += HandleDestroyed;
                panel.Disposed += PanelDisposed;
                tip.PopulateTooltip += PopulateTooltip;
                if (panel.IsHandleCreated) AssignHandle(panel.Handle);
            }
            /// <summary>
            /// Accepts only a GH_ExternalFilePanel from OfficialAssembly that the owner currently
            /// owns. Every reflected member must also exist with the expected shape: a string
            /// m_file, a bool m_readonly, a long m_size, a readable string SizeDescription, six
            /// readable non-indexed Rectangle region properties, and a GH_TooltipComponent that
            /// targets this panel. Any mismatch returns null, and the owner then rejects the whole
            /// dialog.
            /// </summary>
            public static ExternalFilePanelWindow Create(ExternalFileConflictBinding
                owner, FieldInfo field, Control panel)
            {
                if (field == null || panel == null || panel.GetType().Assembly !=
                    OfficialAssembly ||
                    panel.GetType().FullName != "Grasshopper.GUI.GH_ExternalFilePanel" ||
                    !owner.Owns(field, panel)) return null;
                var type = panel.GetType();
                var file = type.GetField("m_file", BindingFlags.DeclaredOnly |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var readOnly = type.GetField("m_readonly", BindingFlags.DeclaredOnly
                    | BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var tipField = type.GetField("_Tooltip", BindingFlags.DeclaredOnly |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var tip = tipField == null ? null : tipField.GetValue(panel) as
                    GH_TooltipComponent;
                var delete = type.GetProperty("RegionDelete",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                var load = type.GetProperty("RegionLoad", BindingFlags.DeclaredOnly
                    | BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var icon = type.GetProperty("RegionIcon", BindingFlags.DeclaredOnly
                    | BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var size = type.GetField("m_size", BindingFlags.DeclaredOnly |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var sizeRegion = type.GetProperty("RegionFileSize",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                var dateRegion = type.GetProperty("RegionFileDate",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                var path = type.GetProperty("RegionPath", BindingFlags.DeclaredOnly |
                    BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic);
                var sizeText = type.GetProperty("SizeDescription",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic);
                if (file == null || file.FieldType != typeof(string) ||
                    readOnly == null || readOnly.FieldType != typeof(bool) ||
                    tip == null || tip.GetType() != typeof(GH_TooltipComponent) ||
                    tip.Target != panel || !IsRectangle(delete) || !IsRectangle(load) ||
                    !IsRectangle(icon) || size == null || size.FieldType != typeof(long)
                    ||
                    !IsRectangle(sizeRegion) || !IsRectangle(dateRegion) ||
                    !IsRectangle(path) || sizeText == null ||
                    sizeText.PropertyType != typeof(string) || !sizeText.CanRead ||
                    sizeText.GetIndexParameters().Length != 0) return null;
                return new ExternalFilePanelWindow(owner, field, panel, file, readOnly,
                    tipField,
                    tip, delete, load, icon, size, sizeRegion, dateRegion, path,
                    sizeText);
            }
            /// <summary>
            /// Region properties must be readable, take no index and return exactly Rectangle,
            /// because Region unboxes them straight to Rectangle.
            /// </summary>
            private static bool IsRectangle(PropertyInfo property)
            {
                return property != null && property.PropertyType == typeof(Rectangle) &&
                    property.CanRead && property.GetIndexParameters().Length == 0;
            }
            /// <summary>
            /// In addition to ownership, requires the panel's _Tooltip field to still hold the same
            /// tooltip component, and that component to still target this panel.
            /// </summary>
            public bool IsCurrent
            {
                get
                {
                    return !_disposed && _owner.Owns(_panelField, Panel) &&
                    _tipField.GetValue(Panel) == _tip && _tip.Target == Panel;
                }
            }
            /// <summary>
            /// Reads the property from the panel on every call, so the layout is never cached.
            /// </summary>
            private Rectangle Region(PropertyInfo property)
            {
                return (Rectangle)property.GetValue(Panel, null);
            }
            /// <summary>
            /// Messages other than paint, nested paint, a disposed hook and English mode all go
            /// straight to the panel. Otherwise the panel paints first and the overlay is drawn on
            /// top. WM_PAINT with a zero wParam draws through a graphics created for the panel.
            /// WM_PRINT, WM_PRINTCLIENT, or a WM_PAINT that carries an HDC in wParam, draws onto
            /// that device context. Overlay errors are swallowed, so the panel's own painting
            /// stands.
            /// </summary>
            protected override void WndProc(ref Message message)
            {
                bool paint = message.Msg == WmPaint || message.Msg == WmPrintClient ||
                    message.Msg == WmPrint;
                if (_disposed || _painting || !paint || _owner.Mode ==
                    LocalizationMode.English)
                {
                    base.WndProc(ref message);
                    return;
                }
                _painting = true;
                try
                {
                    base.WndProc(ref message);
                    try
                    {
                        // A panel with a null or empty file path gets no overlay.
                        if (!IsCurrent || string.IsNullOrEmpty(_file.GetValue(Panel) as
                            string))
                            return;
                        if (message.Msg == WmPaint && message.WParam == IntPtr.Zero)
                            using (var graphics = Panel.CreateGraphics())
                                DrawActions(graphics);
                        else if (message.WParam != IntPtr.Zero)
                            using (var graphics =
                                Graphics.FromHdc(message.WParam))
                                DrawActions(graphics);
                    }
                    catch { }
                }
                finally { _painting = false; }
            }
            /// <summary>
            /// Draws nothing unless both action regions are non-empty, lie inside the client area,
            /// do not overlap each other, and do not overlap the icon, size, date or path regions.
            /// This way the background fill never covers another part of the panel.
            /// </summary>
            private void DrawActions(Graphics graphics)
            {
                var delete = Region(_deleteRegion);
                var load = Region(_loadRegion);
                if (delete.Width <= 0 || delete.Height <= 0 || load.Width <= 0 ||
                    load.Height <= 0 || !Panel.ClientRectangle.Contains(delete) ||
                    !Panel.ClientRectangle.Contains(load) ||
                    delete.IntersectsWith(load)) return;
                foreach (var property in new[] { _iconRegion, _sizeRegion, _dateRegion,
                    _pathRegion })
                    if (delete.IntersectsWith(Region(property)) ||
                        load.IntersectsWith(Region(property))) return;
                bool readOnly = (bool)_readOnly.GetValue(Panel);
                // Hover state comes from the current cursor position converted to client
                // coordinates, not from a mouse message.
                var mouse = Panel.PointToClient(Cursor.Position);
                // The text hint and smoothing set below are undone in finally, so the caller's
                // graphics is left as it was.
                var state = graphics.Save();
                try
                {
                    graphics.TextRenderingHint =
                        GH_TextRenderingConstants.GH_CrispText;
                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                    DrawAction(graphics, delete, "Delete…", "删除…", readOnly, mouse);
                    DrawAction(graphics, load, "Load", "加载", readOnly, mouse);
                    DrawSize(graphics);
                }
                finally { graphics.Restore(state); }
            }
            /// <summary>
            /// Rebuilds the English size caption from m_size and returns a translation only when it
            /// equals SizeDescription exactly, trailing NewLine included. Any wording it does not
            /// recognise is left alone. For 1500 bytes, 1500 / 1000.0 = 1.5, giving "Size: 1.5
            /// Kilobytes". A size of 999 stays "999 bytes", and 2500000 gives "2.5 Megabytes".
            /// Negative sizes return null.
            /// </summary>
            private string SizeCaption()
            {
                long size = (long)_size.GetValue(Panel);
                if (size < 0) return null;
                // Number formatting uses the current culture, so in some cultures 1.5 is written
                // with a decimal comma. It must match how SizeDescription was formatted.
                string number = size < 1000 ? size.ToString(CultureInfo.CurrentCulture)
                    : (size / (size < 1000000 ? 1000.0 : 1000000.0)).ToString("0.0",
                        CultureInfo.CurrentCulture);
                string unit = size < 1000 ? "bytes" : size < 1000000 ? "Kilobytes" :
                    "Megabytes";
                string english = "Size: " + number + " " + unit;
                if
                    (!string.Equals((string)_sizeDescription.GetValue(Panel, null),
                    english + Environment.NewLine, StringComparison.Ordinal)) return
                    null;
                string chinese = "大小：" + number + " " + (size < 1000 ? "字节" :
                    size < 1000000 ? "千字节" : "兆字节");
                // In bilingual mode the Chinese line comes first and the English line sits below
                // it. Other modes go through Compose.
                return _owner.Mode == LocalizationMode.Bilingual ? chinese +
                    Environment.NewLine + english : Compose(english, chinese,
                        _owner.Mode);
            }
            /// <summary>
            /// Skips drawing when there is no caption, or when the size region is empty, lies
            /// outside the client area, or overlaps any other region. In bilingual mode it first
            /// tries the two lines joined by " · " at the panel font. If that fits, the single line
            /// is used at full size; otherwise the two-line caption is tried at 95% of the panel
            /// font size. If the chosen text does not fit, nothing is drawn.
            /// </summary>
            private void DrawSize(Graphics graphics)
            {
                string caption = SizeCaption();
                var region = Region(_sizeRegion);
                if (caption == null || region.Width <= 0 || region.Height <= 0 ||
                    !Panel.ClientRectangle.Contains(region) ||
                    region.IntersectsWith(Region(_iconRegion)) ||
                    region.IntersectsWith(Region(_dateRegion)) ||
                    region.IntersectsWith(Region(_pathRegion)) ||
                    region.IntersectsWith(Region(_deleteRegion)) ||
                    region.IntersectsWith(Region(_loadRegion))) return;
                bool compact = _owner.Mode == LocalizationMode.Bilingual;
                if (compact)
                {
                    string single = caption.Replace(Environment.NewLine, " · ");
                    if (SizeCaptionFits(graphics, single, Panel.Font, region))
                    {
                        caption = single;
                        compact = false;
                    }
                }
                // A null resource in a using block is allowed. Only the compact font created here
                // is disposed; the panel's own font is left alone.
                using (Font compactFont = compact ? new Font(Panel.Font.FontFamily,
                    Panel.Font.SizeInPoints * 0.95f, Panel.Font.Style,
                    GraphicsUnit.Point, Panel.Font.GdiCharSet,
                    Panel.Font.GdiVerticalFont) : null)
                {
                    Font font = compactFont ?? Panel.Font;
                    if
                        (!SizeCaptionFits(graphics, caption, font, region)) return;
                    var state = graphics.Save();
                    try
                    {
                        graphics.SetClip(region, CombineMode.Intersect);
                        // Filling with the panel background hides the English size text underneath
                        // before the caption is drawn.
                        using (var background = new SolidBrush(Panel.BackColor))
                        graphics.FillRectangle(background, region);
                        graphics.DrawString(caption, font,
                            SystemBrushes.ControlDark, region,
                            GH_TextRenderingConstants.NearCenter);
                    }
                    finally { graphics.Restore(state); }
                }
            }
            /// <summary>
            /// Two checks must both pass. The unconstrained measured size must fit the region. A
            /// layout bounded by the region must also fit every character, so measured must equal
            /// the caption length and the bounded size must stay inside the region. A caption that
            /// would lose characters in the region is rejected.
            /// </summary>
            private static bool SizeCaptionFits(Graphics graphics, string caption, Font
                font, Rectangle region)
            {
                var fit = graphics.MeasureString(caption, font);
                if (fit.Width > region.Width || fit.Height > region.Height) return false;
                int measured, lines;
                var bounded = graphics.MeasureString(caption, font,
                    region.Size,
                    GH_TextRenderingConstants.NearCenter, out measured, out
                    lines);
                return measured == caption.Length && bounded.Width <= region.Width &&
                    bounded.Height <= region.Height;
            }
            /// <summary>
            /// Clears the action region to the background and redraws it. An editable panel gets a
            /// highlight box, the plain one while the cursor is inside the region and otherwise one
            /// given Color.Transparent and SystemColors.ControlDark. A read-only panel gets no box
            /// and greyed text.
            /// </summary>
            private void DrawAction(Graphics graphics, Rectangle region, string
                english,
                string chinese, bool readOnly, Point mouse)
            {
                var state = graphics.Save();
                try
                {
                    graphics.SetClip(region, CombineMode.Intersect);
                    using (var background = new SolidBrush(Panel.BackColor))
                    graphics.FillRectangle(background, region);
                    if (!readOnly)
                    {
                        if (region.Contains(mouse))
                            GH_GraphicsUtil.RenderHighlightBox(graphics, region, 3);
                        else
                            GH_GraphicsUtil.RenderHighlightBox(graphics, region, 3,
                                Color.Transparent, SystemColors.ControlDark);
                    }
                    graphics.DrawString(Compose(english, chinese, _owner.Mode),
                        Panel.Font,
                        readOnly ? SystemBrushes.ControlDark : SystemBrushes.ControlText,
                        region, GH_TextRenderingConstants.CenterCenter);
                }
                finally { graphics.Restore(state); }
            }
            /// <summary>
            /// Translates only while the hook is current, the mode is not English, and the event
            /// comes from this panel's own tooltip for this panel. The point is tested against the
            /// load region, then delete, then icon. The text is replaced only when the title and
            /// body still equal the expected English, so any other tooltip passes through
            /// unchanged.
            /// </summary>
            private void PopulateTooltip(object sender, GH_TooltipDisplayEventArgs
                e)
            {
                if (!IsCurrent || _owner.Mode == LocalizationMode.English || e ==
                    null ||
                    sender != _tip || e.Control != Panel) return;
                string title, text, chineseTitle, chineseText;
                if (Region(_loadRegion).Contains(e.Point))
                {
                    title = "Load External File"; text = "Load this version of the file and ignore the other one for now.";
                    chineseTitle = "加载外部文件"; chineseText = "加载此版本的文件，本次忽略另一版本。";
                }
                else if (Region(_deleteRegion).Contains(e.Point))
                {
                    // The expected body contains an Environment.NewLine at this exact position,
                    // and the comparison below depends on it.
                    title = "Delete External File"; text = "Delete this version of the file. It will be moved into the " +
                    Environment.NewLine + "recycle bin and the other version will be loaded instead.";
                    chineseTitle = "删除外部文件"; chineseText = "删除此版本的文件并将其移入回收站，随后加载另一版本。";
                }
                else if (Region(_iconRegion).Contains(e.Point))
                {
                    title = "External File"; text = "Click here to view the external file in Windows Explorer.";
                    chineseTitle = "外部文件"; chineseText = "单击此处，在 Windows 资源管理器中查看此外部文件。";
                }
                else return;
                if (e.Title != title || e.Text != text) return;
                e.Title = Compose(title, chineseTitle, _owner.Mode);
                e.Text = Compose(text, chineseText, _owner.Mode);
            }
            /// <summary>
            /// Reattaches the hook to a recreated handle. Handle is zero at this point because
            /// HandleDestroyed released the old one.
            /// </summary>
            private void HandleCreated(object sender, EventArgs e)
            {
                if (!_disposed && Handle == IntPtr.Zero &&
                    Panel.IsHandleCreated) AssignHandle(Panel.Handle);
            }
            /// <summary>
            /// Releasing on destroy means the hook never holds a dead handle. The hook object
            /// itself stays alive and rebinds in HandleCreated.
            /// </summary>
            private void HandleDestroyed(object sender, EventArgs e)
            {
                if (Handle != IntPtr.Zero) ReleaseHandle();
            }
            private void PanelDisposed(object sender, EventArgs e) { Dispose(); }
            /// <summary>
            /// Safe to call more than once. It detaches every event handler, releases the window
            /// handle, and invalidates a live panel so it repaints without the overlay.
            /// </summary>
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _tip.PopulateTooltip -= PopulateTooltip;
                Panel.HandleCreated -= HandleCreated;
                Panel.HandleDestroyed -= HandleDestroyed;
                Panel.Disposed -= PanelDisposed;
                if (Handle != IntPtr.Zero) ReleaseHandle();
                if (!Panel.IsDisposed && !Panel.Disposing) Panel.Invalidate();
            }
        }
        /// <summary>
        /// Binds a form's search message under the key SearchMessage. The message is read from a
        /// field and written through a setter method. When the form hides or is disposed,
        /// RestorePopupSearchMessage is called for it. Restore detaches those handlers and then
        /// writes the original text back through the binding.
        /// </summary>
        private sealed class PopupSearchMessageBinding
        {
            private readonly Form _form;
            private readonly TextBinding _text;
            public PopupSearchMessageBinding(Form form, FieldInfo message, MethodInfo
                setMessage)
            {
                _form = form;
                string value = message.GetValue(form) as string;
                _text = new TextBinding { Owner = form, Key = "SearchMessage",
                    Original = value, Applied = value, Get = () =>
                        message.GetValue(form) as string,
                    Set = text => setMessage.Invoke(form, new object[] { text }),
                    Translate = TranslatePopupSearchMessage };
                form.VisibleChanged += OnVisibleChanged;
                form.Disposed += OnDisposed;
            }
            public void Apply(LocalizationMode mode) { _text.Apply(mode); }
            public void Restore()
            {
                _form.VisibleChanged -= OnVisibleChanged;
                _form.Disposed -= OnDisposed;
                _text.Restore();
            }
            private void OnVisibleChanged(object sender, EventArgs e)
            {
                // Acts only when the form has just become hidden, not when it is shown.
                if (!_form.Visible) RestorePopupSearchMessage(_form);
            }
            private void OnDisposed(object sender, EventArgs e)
            {
                RestorePopupSearchMessage(_form);
            }
        }
        private sealed partial class RemotePanelBinding
        {
            private readonly Control _panel;
            private readonly ToolStrip _toolbar;
            private readonly ToolStripButton[] _buttons;
            private readonly List<TextBinding> _texts = new
                List<TextBinding>();
            /// <summary>
            /// Binds each button's Text to the English/Chinese pair at the same index in
            /// RemoteButtonEnglish and RemoteButtonChinese, then binds the tooltips of buttons 5
            /// and 6, so the array needs at least seven buttons. Owner changes and disposal of any
            /// button, the panel or the toolbar go to OnOwnerChanged, and panel visibility changes
            /// go to OnVisibleChanged.
            /// </summary>
            public RemotePanelBinding(Control panel, ToolStrip toolbar,
                ToolStripButton[] buttons)
            {
                _panel = panel; _toolbar = toolbar; _buttons = buttons;
                for (int i = 0; i < buttons.Length; i++)
                {
                    // A loop-local copy gives each closure its own button. The text pair is looked
                    // up now, while i still has this iteration's value.
                    var button = buttons[i];
                    Add(() => button.Text, value => button.Text = value,
                        RemoteButtonEnglish[i], RemoteButtonChinese[i]);
                    button.OwnerChanged += OnOwnerChanged;
                    button.Disposed += OnOwnerChanged;
                }
                Add(() => buttons[5].ToolTipText, value => buttons[5].ToolTipText =
                    value,
                    "Add user label to last group", "向最后一组添加自定义标签");
                Add(() => buttons[6].ToolTipText, value => buttons[6].ToolTipText =
                    value,
                    "Add separator to last group", "向最后一组添加分隔线");
                panel.Disposed += OnOwnerChanged;
                panel.VisibleChanged += OnVisibleChanged;
                panel.ParentChanged += OnOwnerChanged;
                toolbar.ParentChanged += OnOwnerChanged;
            }
            /// <summary>
            /// The translator returns Chinese only for the exact English string and null for
            /// anything else. Owner and Key are left unset on these bindings.
            /// </summary>
            private void Add(Func<string> get, Action<string> set, string
                english,
                string chinese)
            {
                string original = get();
                _texts.Add(new TextBinding { Original = original, Applied = original,
                    Get = get, Set = set,
                    Translate = text => text == english ? chinese : null });
            }
            /// <summary>
            /// Compares the toolbar and each button at the same index by reference. The loop runs
            /// over the length of the array passed in.
            /// </summary>
            public bool Matches(ToolStrip toolbar, ToolStripButton[] buttons)
            {
                if (toolbar != _toolbar) return false;
                for (int i = 0; i < buttons.Length; i++) if (buttons[i] !=
                    _buttons[i]) return false;
                return true;
            }
            /// <summary>
            /// Applies the mode to every button text and tooltip binding, in the order they were
            /// added.
            /// </summary>
            public void Apply(LocalizationMode mode)
            {
                foreach (var binding in _texts) binding.Apply(mode);
            }
        }
    }
}
