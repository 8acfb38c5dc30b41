/*
 * Replaces the labels of one third-party Grasshopper editor menu with Chinese or bilingual text,
 * and restores the earlier labels on request. ApplyMenu keeps one Binding per MenuStrip in a
 * static map. On each refresh a Binding accepts a top-level item only if Matches ties it and its
 * five children to fields of the single DropDownOpened handler target from an assembly that
 * IsPinned verifies. Each accepted menu gets a MenuState, which records the old texts, writes
 * translations and writes the old texts back when disposed. Choosing English mode, disposing the
 * strip, or disposing or re-parenting an item ends these states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace Elrivia.GhTutor {
  /// <summary>Translates only the exact, hash-pinned SnappingGecko 1.1.1 editor menu.</summary>
  internal static class SnappingGeckoMenuTranslator {
    private const string OwnerType = "weArk.Rhino.SnappingGecko.SnappingGeckoMain";
    private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Caches the hash result per assembly, so each file is hashed at most once. Only assemblies
    /// that pass the name and module id checks are stored.
    /// </summary>
    private static readonly Dictionary<Assembly, bool> Assemblies = new Dictionary<Assembly, bool>();
    private static readonly Dictionary<MenuStrip, Binding> Bindings = new Dictionary<MenuStrip, Binding>();
    /// <summary>
    /// Names, English and Chinese are parallel arrays: index 0 is the root item and indexes 1 to 5
    /// are its drop-down children in order. For example, index 2 pairs "Snap to edges" with "捕捉边缘".
    /// </summary>
    private static readonly string[] Names = { "sgToolStripMenuItem", "sgGlobalToggleMenuItem", "sgSnapToEdgesMenuItem", "sgSnapToCentersMenuItem", "sgSnapToWiresMenuItem", "sgAboutMenuItem" };
    private static readonly string[] English = { "SnappingGecko", "Toggle object snap", "Snap to edges", "Snap to centers", "Snap to wires", "About ..." };
    private static readonly string[] Chinese = { "对象捕捉", "启用对象捕捉", "捕捉边缘", "捕捉中心", "捕捉连线", "关于…" };

    internal static void Apply(GH_DocumentEditor editor, LocalizationMode mode) {
      // The exact type comparison rejects subclasses of the editor.
      if (editor == null || editor.IsDisposed || editor.Disposing || editor.GetType() != typeof(GH_DocumentEditor)) return;
      var strip = editor.MainMenuStrip;
      // Only a strip whose containing form is this editor is handled.
      if (strip != null && strip.FindForm() == editor) ApplyMenu(strip, mode);
    }

    internal static void ApplyMenu(MenuStrip strip, LocalizationMode mode) {
      if (strip == null) return;
      Binding binding;
      // English mode writes no text itself. Disposing the binding restores the recorded originals
      // and removes the binding from Bindings.
      if (mode == LocalizationMode.English) {
        if (Bindings.TryGetValue(strip, out binding)) binding.Dispose();
        return;
      }
      // This check comes after the English branch, so a strip that is being disposed can still be
      // restored but is never newly bound.
      if (strip.IsDisposed || strip.Disposing) return;
      if (!Bindings.TryGetValue(strip, out binding)) { binding = new Binding(strip); Bindings.Add(strip, binding); }
      binding.Refresh(mode);
    }

    internal static void Restore() {
      // Iterates a copy because each Dispose removes its entry from Bindings.
      foreach (var binding in new List<Binding>(Bindings.Values)) binding.Dispose();
    }

    internal static void Restore(GH_DocumentEditor editor) {
      if (editor != null) ApplyMenu(editor.MainMenuStrip, LocalizationMode.English);
    }

    internal static bool IsPinned(Assembly assembly) {
      try {
        // The cheap identity checks run first, so the file is hashed only when they all pass.
        if (assembly == null || assembly.IsDynamic || assembly.FullName != "SnappingGecko, Version=1.1.1.0, Culture=neutral, PublicKeyToken=null" || assembly.ManifestModule.ModuleVersionId != new Guid("00094013-7ee1-47fe-9325-a0ad95344398")) return false;
        bool pinned;
        if (!Assemblies.TryGetValue(assembly, out pinned)) {
          // The digest is formatted as uppercase hex without dashes. Any exception, such as an
          // unreadable file, returns false through the catch without caching a result.
          using (var stream = File.OpenRead(assembly.Location)) using (var sha = SHA256.Create()) pinned = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == "9A0372C4B070128B9BD1CCA01656C90D301CC66FD8EC035B818FEF272AE056A7";
          Assemblies.Add(assembly, pinned);
        }
        return pinned;
      } catch { return false; }
    }

    private static object FindOwner(ToolStripMenuItem root) {
      try {
        var flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // Two private static key names are tried in turn to find the key under which
        // DropDownOpened handlers are stored.
        var field = typeof(ToolStripDropDownItem).GetField("EventDropDownOpened", flags) ?? typeof(ToolStripDropDownItem).GetField("s_dropDownOpenedEvent", flags);
        if (field == null || field.FieldType != typeof(object)) return null;
        // Reads the protected Events list of the root item through reflection.
        var events = (System.ComponentModel.EventHandlerList)typeof(System.ComponentModel.Component).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(root, null);
        var invocation = events[field.GetValue(null)];
        if (invocation == null) return null;
        object owner = null;
        foreach (var handler in invocation.GetInvocationList()) {
          var targetType = handler.Target == null ? null : handler.Target.GetType();
          // A handler counts only if it is the method SgMenu_DropDownOpened declared on the exact
          // OwnerType, loaded from a pinned assembly. All other handlers are skipped.
          if (targetType == null || targetType.FullName != OwnerType || !IsPinned(targetType.Assembly) || handler.Method.DeclaringType != targetType || handler.Method.Name != "SgMenu_DropDownOpened") continue;
          // Two distinct matching targets make the owner ambiguous, so nothing is returned.
          if (owner != null && owner != handler.Target) return null;
          owner = handler.Target;
        }
        return owner;
      } catch { return null; }
    }

    private static bool Matches(ToolStripMenuItem root, MenuStrip strip, out ToolStripMenuItem[] items) {
      items = null;
      try {
        if (root == null || root.GetType() != typeof(ToolStripMenuItem) || root.Name != Names[0] || root.Owner != strip || root.DropDownItems.Count != 5) return false;
        var owner = FindOwner(root);
        if (owner == null) return false;
        var all = new ToolStripMenuItem[6];
        all[0] = root;
        for (int i = 1; i < all.Length; i++) {
          // For i from 1 to 5, the owner field Names[i] must hold the very object at
          // DropDownItems[i - 1]. For example, i = 1 checks DropDownItems[0] against
          // sgGlobalToggleMenuItem.
          var field = owner.GetType().GetField(Names[i], InstanceFields);
          var item = root.DropDownItems[i - 1] as ToolStripMenuItem;
          if (field == null || field.FieldType != typeof(ToolStripMenuItem) || item == null || item.GetType() != typeof(ToolStripMenuItem) || item.Name != Names[i] || !ReferenceEquals(field.GetValue(owner), item)) return false;
          all[i] = item;
        }
        items = all;
        return true;
      } catch { return false; }
    }

    private sealed class Binding : IDisposable {
      private readonly MenuStrip _strip;
      private readonly Dictionary<ToolStripMenuItem, MenuState> _menus = new Dictionary<ToolStripMenuItem, MenuState>();
      private bool _disposed;

      internal Binding(MenuStrip strip) {
        _strip = strip;
        strip.Disposed += StripDisposed;
      }

      internal void Refresh(LocalizationMode mode) {
        // This first pass drops states whose root no longer matches or whose children were
        // replaced. It iterates a copy because MenuState.Dispose removes entries from _menus
        // through its callback.
        foreach (var pair in new List<KeyValuePair<ToolStripMenuItem, MenuState>>(_menus)) {
          ToolStripMenuItem[] current;
          if (!SnappingGeckoMenuTranslator.Matches(pair.Key, _strip, out current) || !pair.Value.SameItems(current)) pair.Value.Dispose();
        }
        foreach (ToolStripItem item in _strip.Items) {
          var root = item as ToolStripMenuItem;
          ToolStripMenuItem[] items;
          if (!SnappingGeckoMenuTranslator.Matches(root, _strip, out items)) continue;
          MenuState state;
          if (!_menus.TryGetValue(root, out state)) {
            // The callback removes the root from _menus when the state ends itself, for example
            // when an item is disposed.
            state = new MenuState(items, delegate { _menus.Remove(root); });
            _menus.Add(root, state);
          }
          // Apply also runs for existing states, so a change between Chinese and Bilingual is
          // picked up.
          state.Apply(mode);
        }
      }

      private void StripDisposed(object sender, EventArgs e) { Dispose(); }

      public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        _strip.Disposed -= StripDisposed;
        foreach (var state in new List<MenuState>(_menus.Values)) state.Dispose();
        SnappingGeckoMenuTranslator.Bindings.Remove(_strip);
      }
    }

    private sealed class MenuState : IDisposable {
      private readonly ToolStripMenuItem[] _items;
      private readonly Action _remove;
      /// <summary>
      /// _original holds the text to restore. _applied holds the text this class last wrote, or
      /// null if it wrote nothing.
      /// </summary>
      private readonly string[] _original = new string[6];
      private readonly string[] _applied = new string[6];
      private bool _disposed;

      internal MenuState(ToolStripMenuItem[] items, Action remove) {
        _items = items;
        _remove = remove;
        for (int i = 0; i < items.Length; i++) {
          _original[i] = items[i].Text;
          // Disposal or an owner change on any of the six items ends the state and restores the
          // texts.
          items[i].OwnerChanged += EndBinding;
          items[i].Disposed += EndBinding;
        }
      }

      internal bool SameItems(ToolStripMenuItem[] items) {
        for (int i = 0; i < items.Length; i++) if (!ReferenceEquals(items[i], _items[i])) return false;
        return true;
      }

      internal void Apply(LocalizationMode mode) {
        for (int i = 0; i < _items.Length; i++) {
          // If the text differs from what was written, something else changed it, so that text
          // becomes the new original.
          if (_applied[i] != null && _items[i].Text != _applied[i]) _original[i] = _items[i].Text;
          _applied[i] = null;
          // Only an exact English label is translated. Other labels keep _applied null, so Dispose
          // leaves them untouched.
          if (_original[i] != English[i]) continue;
          // For example, Bilingual mode at index 3 gives "捕捉中心 | Snap to centers".
          _applied[i] = mode == LocalizationMode.Bilingual ? Chinese[i] + " | " + English[i] : Chinese[i];
          _items[i].Text = _applied[i];
        }
      }

      private void EndBinding(object sender, EventArgs e) { Dispose(); }

      public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        for (int i = 0; i < _items.Length; i++) {
          _items[i].OwnerChanged -= EndBinding;
          _items[i].Disposed -= EndBinding;
          // The original is written back only while the item still shows our text, so later
          // changes made elsewhere are kept.
          if (_applied[i] != null && _items[i].Text == _applied[i]) _items[i].Text = _original[i];
        }
        // Removes this state from the owning Binding's map.
        _remove();
      }
    }
  }
}
