/*
 * Inserts a bold submenu directly after a given menu item on its strip, with one entry that opens
 * a tutorial window for the selected component and one that opens a general library window. A
 * single static binding owns everything inserted, and Attach always restores any previous binding
 * first, so at most one submenu exists. The authorization callback is checked again on attach, on
 * every drop-down opening and on every open, and a false or throwing result removes the submenu.
 * GetCurrentPublicName builds the display name from the first selected component and a translation
 * catalog.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Elrivia.GhTutor
{
    internal static class LearningLibraryMenu
    {
        /// <summary>
        /// The active binding, or null; set only by Attach and cleared by Restore.
        /// </summary>
        private static Binding _binding;

        /// <summary>
        /// The anchor must be alive and already on a strip, because the submenu is inserted into
        /// anchor.Owner. If any check fails, nothing is added, but the earlier submenu is still
        /// removed.
        /// </summary>
        internal static void Attach(ToolStripMenuItem anchor, Func<string> currentName, Func<bool> authorized)
        {
            Restore();
            if (anchor == null || anchor.IsDisposed || anchor.Owner == null || !Allowed(authorized)) return;
            _binding = new Binding(anchor, currentName, authorized);
        }

        internal static void Restore()
        {
            // The field is cleared before disposing, so it never points at a disposed binding,
            // even if Dispose throws.
            var current = _binding;
            _binding = null;
            current?.Dispose();
        }
        /// <summary>
        /// Returns null when there is no live canvas, no document or no selected component, which
        /// disables the tutorial entry. Only the first selected component counts. Without an
        /// English name, a fixed placeholder label is returned. Otherwise the result is Chinese and
        /// English names joined by " · ", or only the English name, so an empty Chinese name with
        /// "Loft" gives "Loft".
        /// </summary>
        internal static string GetCurrentPublicName(GH_Canvas canvas, TranslationCatalog catalog)
        {
            if (canvas == null || canvas.IsDisposed || canvas.Document == null) return null;
            var component = canvas.Document.SelectedObjects().OfType<IGH_Component>().FirstOrDefault();
            if (component == null) return null;
            var translation = catalog?.Resolve(component);
            if (translation == null || string.IsNullOrWhiteSpace(translation.EnglishName))
                return "当前所选电池（公开教程名称待整理）";
            return string.IsNullOrWhiteSpace(translation.ChineseName)
                ? translation.EnglishName
                : translation.ChineseName + " · " + translation.EnglishName;
        }

        private static bool Allowed(Func<bool> authorized)
        {
            // An exception counts as not authorized, so it never escapes into menu event handlers.
            try { return authorized != null && authorized(); }
            catch { return false; }
        }

        /// <summary>
        /// Owns the submenu, its bold font and the open window, and listens for disposal of the
        /// anchor, strip or menu to tear itself down.
        /// </summary>
        private sealed class Binding : IDisposable
        {
            private readonly ToolStripMenuItem _anchor, _menu, _current;
            private readonly ToolStrip _strip;
            private readonly Font _font;
            private readonly Func<string> _currentName;
            private readonly Func<bool> _authorized;
            private LibraryForm _window;
            private bool _disposed;

            internal Binding(ToolStripMenuItem anchor, Func<string> currentName, Func<bool> authorized)
            {
                // The strip is captured here because insertion, owner lookup and removal all go
                // through it.
                _anchor = anchor; _strip = anchor.Owner; _currentName = currentName; _authorized = authorized;
                _font = new Font(anchor.Font, FontStyle.Bold);
                _menu = new ToolStripMenuItem("青禾学习库 · 电池教程")
                {
                    Name = "ElriviaGhTutorLearningLibrary",
                    ForeColor = Color.FromArgb(20, 125, 82),
                    Font = _font
                };
                // Starts disabled; Opening enables it only while a non-blank name is available.
                _current = new ToolStripMenuItem("查看当前电池的详细教程…") { Enabled = false };
                _current.Click += OpenCurrent;
                var library = new ToolStripMenuItem("打开 GH 学习库…");
                library.Click += OpenLibrary;
                _menu.DropDownItems.Add(_current);
                _menu.DropDownItems.Add(library);
                _menu.DropDownOpening += Opening;
                _anchor.Disposed += AnchorDisposed;
                _strip.Disposed += AnchorDisposed;
                _menu.Disposed += AnchorDisposed;
                // Inserting at IndexOf(anchor) + 1 places the submenu right after the anchor.
                _strip.Items.Insert(_strip.Items.IndexOf(anchor) + 1, _menu);
            }

            private string CurrentName()
            {
                // A null callback or an exception yields null, which is treated as no selection.
                try { return _currentName?.Invoke(); }
                catch { return null; }
            }

            private void Opening(object sender, EventArgs e)
            {
                if (!Allowed(_authorized)) { Restore(); return; }
                _current.Enabled = !string.IsNullOrWhiteSpace(CurrentName());
            }
            private void OpenCurrent(object sender, EventArgs e) { Open(true); }
            private void OpenLibrary(object sender, EventArgs e) { Open(false); }

            private void Open(bool current)
            {
                if (_disposed) return;
                if (!Allowed(_authorized)) { Restore(); return; }
                var name = current ? CurrentName() : null;
                // The selection may have changed since the drop-down opened; a blank name now
                // disables the entry and opens nothing.
                if (current && string.IsNullOrWhiteSpace(name)) { _current.Enabled = false; return; }
                // Only one window at a time: the previous one is disposed before it is replaced.
                _window?.Dispose();
                _window = new LibraryForm(name);
                var owner = _strip.FindForm();
                if (owner != null && !owner.IsDisposed) _window.Show(owner); else _window.Show();
            }
            private void AnchorDisposed(object sender, EventArgs e)
            {
                // The active binding goes through Restore so the static field is cleared too; a
                // stale binding only disposes itself.
                if (ReferenceEquals(_binding, this)) Restore(); else Dispose();
            }
            public void Dispose()
            {
                // The flag makes repeated calls harmless, and the handlers are unhooked before the
                // menu is disposed so its Disposed event cannot re-enter.
                if (_disposed) return; _disposed = true;
                _anchor.Disposed -= AnchorDisposed;
                _strip.Disposed -= AnchorDisposed;
                _menu.Disposed -= AnchorDisposed;
                _menu.DropDownOpening -= Opening;
                _window?.Dispose(); _window = null;
                if (_menu.Owner != null) _menu.Owner.Items.Remove(_menu);
                _menu.Dispose(); _font.Dispose();
            }
        }

        /// <summary>
        /// A placeholder window; every font it creates is tracked and freed on disposal.
        /// </summary>
        private sealed class LibraryForm : Form
        {
            private readonly System.Collections.Generic.List<Font> _fonts = new System.Collections.Generic.List<Font>();
            internal LibraryForm(string currentName)
            {
                Text = "青禾学习库 · 电池教程";
                StartPosition = FormStartPosition.CenterParent;
                ClientSize = new Size(580, 440); MinimumSize = new Size(500, 440);
                MaximizeBox = false; ShowInTaskbar = false;
                BackColor = Color.White;
                Font = OwnFont(10f, FontStyle.Regular);
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(26, 22, 26, 22) };
                Controls.Add(panel);
                AddText(panel, "青禾幕墙铝单板设计知识平台", OwnFont(11f, FontStyle.Bold), Color.FromArgb(20, 125, 82));
                AddText(panel, "GH 电池教程 · 即将开放", OwnFont(19f, FontStyle.Bold), Color.FromArgb(26, 48, 39));
                // The heading names the component when one was given, otherwise it shows browsing
                // wording.
                AddText(panel, string.IsNullOrWhiteSpace(currentName) ? "浏览 GH 学习库" : "当前电池：" + currentName, OwnFont(11f, FontStyle.Bold), Color.FromArgb(40, 60, 52));
                AddText(panel, "计划提供：电池用法、输入输出说明、操作示例与常见问题。\n具体内容以正式开放后的学习库为准。", Font, Color.FromArgb(65, 75, 70));
                AddText(panel, "学习库小程序尚未正式开放。开放后，可在这里使用微信扫码查看，并按学员科目授权学习。", Font, Color.FromArgb(65, 75, 70));
                var close = new Button { Text = "返回 Grasshopper", AutoSize = true, Padding = new Padding(14, 6, 14, 6), Margin = new Padding(0, 12, 0, 0) };
                close.Click += delegate { Close(); };
                // The button is both Accept and Cancel, so Enter and Esc both close the window.
                panel.Controls.Add(close); AcceptButton = close; CancelButton = close;
            }

            private Font OwnFont(float size, FontStyle style)
            {
                var font = new Font("Microsoft YaHei UI", size, style, GraphicsUnit.Point);
                _fonts.Add(font); return font;
            }
            private static void AddText(Control parent, string text, Font font, Color color)
            {
                // A maximum width of 510 with height 0 makes labels wrap and grow downward;
                // UseMnemonic false shows '&' literally.
                parent.Controls.Add(new Label { Text = text, Font = font, ForeColor = color, AutoSize = true, MaximumSize = new Size(510, 0), Margin = new Padding(0, 0, 0, 18), UseMnemonic = false });
            }

            protected override void Dispose(bool disposing)
            {
                // Fonts are freed after the base disposes the labels using them, and only on
                // explicit disposal.
                base.Dispose(disposing);
                if (!disposing) return;
                foreach (var font in _fonts) font.Dispose();
                _fonts.Clear();
            }
        }
    }
}
