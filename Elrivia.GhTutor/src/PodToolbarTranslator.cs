/*
 * Swaps the English tooltips on buttons of one specific add-on toolbar inside the Grasshopper
 * document editor for Chinese or bilingual text, and puts the English back when switched off.
 * Apply creates one Binding per editor and keeps it in a shared static map. The Binding walks the
 * editor's control tree, and for each toolbar item whose runtime type and name match a TooltipSpec
 * and whose assembly passes the identity check, it attaches a TipState that rewrites that item's
 * tooltip. A half-second timer repeats the walk so items added or rebuilt later are picked up.
 * Disposing a Binding or TipState restores any text it wrote that is still showing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Elrivia.GhTutor
{
	internal static class PodToolbarTranslator
	{
		/// <summary>
		/// Expected assembly display name, module version id and file hash. IsPinnedAssembly
		/// requires all three to match before any item from that assembly is touched.
		/// </summary>
		private const string PodIdentity = "pOd_GH_Button, Version=2022.8.15.1, Culture=neutral, PublicKeyToken=null";
		private const string PodMvid = "f4e6e85f-f653-4799-8d23-5096a5c6a5ea";
		private const string PodSha256 = "DBCC874D0AEC356CBFBE4015E9E5C0BD921CF2C6251FEACEF9D581D89F8A6484";
		/// <summary>
		/// Cache of hash results per loaded assembly, so each file is hashed at most once and later
		/// checks are a lookup. A hash mismatch is cached as false as well.
		/// </summary>
		private static readonly Dictionary<Assembly, bool> Assemblies = new Dictionary<Assembly, bool>();
		/// <summary>
		/// One Binding per open editor. A Binding removes its own entry when it is disposed.
		/// </summary>
		private static readonly Dictionary<GH_DocumentEditor, Binding> Bindings = new Dictionary<GH_DocumentEditor, Binding>();

		/// <summary>
		/// Off takes the restore path, even for an editor that was never bound. Only an editor
		/// whose runtime type is exactly GH_DocumentEditor gets bound, so subclasses are ignored.
		/// Repeat calls reuse the existing Binding, change its mode and walk the editor at once
		/// instead of waiting for the next timer tick.
		/// </summary>
		internal static void Apply(GH_DocumentEditor editor, LocalizationMode mode)
		{
			if (mode == LocalizationMode.Off) { Restore(editor); return; }
			if (editor == null || editor.IsDisposed || editor.Disposing || editor.GetType() != typeof(GH_DocumentEditor)) return;
			Binding binding;
			if (!Bindings.TryGetValue(editor, out binding)) { binding = new Binding(editor); Bindings.Add(editor, binding); }
			binding.Mode = mode;
			binding.Refresh();
		}

		internal static void Restore()
		{
			// Iterates a copy because each Binding.Dispose removes itself from Bindings, which
			// would otherwise break the enumeration.
			foreach (Binding binding in new List<Binding>(Bindings.Values)) binding.Dispose();
		}

		internal static void Restore(GH_DocumentEditor editor)
		{
			Binding binding;
			// A null or unbound editor is a no-op.
			if (editor != null && Bindings.TryGetValue(editor, out binding)) binding.Dispose();
		}

		/// <summary>
		/// Returns the first spec with this full type name and item name, or null. Several specs
		/// share one type and name, one per button state. The spec returned only serves as the
		/// identity passed to TranslateKnownState, so which of them comes first does not change the
		/// translation.
		/// </summary>
		internal static TooltipSpec FindSpec(string type, string name)
		{
			foreach (TooltipSpec spec in Specs) if (type == spec.TypeName && name == spec.Name) return spec;
			return null;
		}

		/// <summary>
		/// Looks up the translation by identity plus an exact ordinal match of the English tooltip,
		/// so the state the button currently shows picks its own entry. For example, for the
		/// HideWireButton identity, a tooltip starting "Enabled.Change wire to Hidden" matches only
		/// that entry. Any difference in the text, including line breaks or colon width, returns
		/// null and leaves the tooltip as it is.
		/// </summary>
		internal static string TranslateKnownState(TooltipSpec identity, string original)
		{
			if (identity == null) return null;
			foreach (TooltipSpec spec in Specs)
				if (spec.TypeName == identity.TypeName && spec.Name == identity.Name && spec.English == original) return spec.Chinese;
			return null;
		}

		internal static bool IsPinnedAssembly(Assembly assembly)
		{
			try
			{
				// The cheap checks run first. The file is hashed only for an assembly whose
				// display name and module version id already match, and dynamic assemblies are
				// rejected since they have no file to hash.
				if (assembly == null || assembly.IsDynamic || assembly.FullName != PodIdentity || assembly.ManifestModule.ModuleVersionId.ToString("D") != PodMvid) return false;
				bool result;
				if (!Assemblies.TryGetValue(assembly, out result))
				{
					// The hash is the uppercase hex form of SHA-256 with the dashes removed,
					// matching the constant's format. If opening or reading the file throws, for
					// example for an assembly with an empty Location, the catch returns false
					// before anything is cached, so the check runs again on the next call.
					using (FileStream stream = File.OpenRead(assembly.Location))
					using (SHA256 hash = SHA256.Create()) result = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", string.Empty) == PodSha256;
					Assemblies.Add(assembly, result);
				}
				return result;
			}
			catch { return false; }
		}

		internal static bool IsOwnedStrip(ToolStrip strip, GH_DocumentEditor editor)
		{
			try
			{
				// A strip only counts if it is exactly a GH_Toolstrip inside this editor's form.
				// Exact type checks keep derived strip types out.
				if (strip == null || strip.IsDisposed || strip.GetType() != typeof(GH_Toolstrip) || editor == null || editor.GetType() != typeof(GH_DocumentEditor) || strip.FindForm() != editor) return false;
				// A strip placed directly on a GH_Canvas is accepted without reflection.
				if (strip.Parent != null && strip.Parent.GetType() == typeof(GH_Canvas)) return true;
				// Otherwise the strip must be the very instance returned by the editor's own
				// CanvasToolbar property. This is read by reflection, so a non-public property
				// also works; if the property is absent or has another type, the strip is
				// rejected.
				PropertyInfo property = typeof(GH_DocumentEditor).GetProperty("CanvasToolbar", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				return property != null && property.PropertyType == typeof(GH_Toolstrip) && property.GetValue(editor, null) == strip;
			}
			catch { return false; }
		}

		/// <summary>
		/// One translation entry: the item's type name, the item's Name, and the exact English
		/// tooltip with its Chinese replacement. The constructor prefixes a fixed namespace to the
		/// type name so it compares directly with Type.FullName.
		/// </summary>
		internal sealed class TooltipSpec
		{
			internal readonly string TypeName, Name, English, Chinese;
			internal TooltipSpec(string type, string name, string english, string chinese) { TypeName = "pOd.LevinButton." + type; Name = name; English = english; Chinese = chinese; }
		}

		/// <summary>
		/// Owns the rewriting of one toolbar item's tooltip. It remembers the text the item last
		/// showed on its own (_original) and the text this class wrote (_applied). This lets it
		/// tell its own writes from changes made by the item's owner, and undo only its own.
		/// </summary>
		internal sealed class TipState : IDisposable
		{
			private readonly ToolStripItem _item;
			private readonly TooltipSpec _spec;
			/// <summary>
			/// Re-checked on every update; once it fails, the state detaches itself.
			/// </summary>
			private readonly Func<bool> _isOwned;
			private string _original, _applied;
			private LocalizationMode _mode;
			private bool _disposed;

			internal bool IsDisposed { get { return _disposed; } }

			internal TipState(ToolStripItem item, TooltipSpec spec, Func<bool> isOwned)
			{
				// The tooltip at construction becomes the first original. Hovering re-applies the
				// last mode, since the owner may have changed the tooltip between timer ticks. A
				// change of owner or disposal of the item detaches the state.
				_item = item; _spec = spec; _isOwned = isOwned; _original = item.ToolTipText;
				item.MouseEnter += Enter; item.OwnerChanged += OwnerChanged; item.Disposed += ItemDisposed;
			}

			internal void Update(LocalizationMode mode)
			{
				// Once disposed, or once the item is gone, updates do nothing. An item that is no
				// longer owned detaches here and gets its original text back in Dispose.
				if (_disposed || _item.IsDisposed) return;
				if (!_isOwned()) { Dispose(); return; }
				_mode = mode;
				string current = _item.ToolTipText;
				// If nothing is applied, or the tooltip no longer equals what was written, the
				// owner has replaced it, so the current text becomes the new original. Example:
				// the button switches from "Disabled. ..." to "Enabled. ..."; the next update sees
				// text it did not write and translates the Enabled entry instead.
				if (_applied == null || current != _applied) _original = current;
				string translated = PodToolbarTranslator.TranslateKnownState(_spec, _original);
				// Off, or no matching entry, keeps the original. Bilingual shows the translation,
				// a blank line and then the English. Any other mode shows the translation alone.
				string desired = mode != LocalizationMode.Off && translated != null ? (mode == LocalizationMode.Bilingual ? translated + "\r\n\r\n" + _original : translated) : _original;
				// Null means the desired text is the original, so nothing written by this state is
				// on the item.
				_applied = desired == _original ? null : desired;
				// Writing only on change avoids resetting the tooltip on every timer tick.
				if (current != desired) _item.ToolTipText = desired;
			}

			private void Enter(object sender, EventArgs e) { Update(_mode); }
			private void OwnerChanged(object sender, EventArgs e) { Dispose(); }
			private void ItemDisposed(object sender, EventArgs e) { Dispose(); }
			public void Dispose()
			{
				if (_disposed) return;
				_disposed = true;
				_item.MouseEnter -= Enter; _item.OwnerChanged -= OwnerChanged; _item.Disposed -= ItemDisposed;
				// The original is put back only if the item still shows exactly what this state
				// wrote, so text the owner set afterwards is not overwritten.
				if (!_item.IsDisposed && _applied != null && _item.ToolTipText == _applied) _item.ToolTipText = _original;
			}
		}

		/// <summary>
		/// Tracks one editor: holds a TipState per matched item, walks the editor again every 500
		/// ms, and tears everything down when the editor is disposed.
		/// </summary>
		private sealed class Binding : IDisposable
		{
			private readonly GH_DocumentEditor _editor;
			private readonly Timer _timer;
			private readonly Dictionary<ToolStripItem, TipState> _items = new Dictionary<ToolStripItem, TipState>();
			private bool _disposed;
			internal LocalizationMode Mode;

			internal Binding(GH_DocumentEditor editor)
			{
				_editor = editor; _editor.Disposed += EditorDisposed;
				// The timer keeps Refresh running so items that appear, disappear or are rebuilt
				// after Apply are handled. Only Dispose stops it.
				_timer = new Timer { Interval = 500 }; _timer.Tick += Tick; _timer.Start();
			}

			internal void Refresh()
			{
				if (_disposed) return;
				// An editor that is being torn down ends the binding instead of having its
				// controls walked.
				if (_editor.IsDisposed || _editor.Disposing) { Dispose(); return; }
				// Any exception during the walk disposes the whole binding rather than leaving it
				// partly updated.
				try
				{
					// Items reached by this walk are collected in seen. States for items not
					// reached, such as removed items or items moved to another strip, are disposed
					// and dropped, which restores their text if it is still ours. A copy of the
					// map is iterated because entries are removed inside the loop.
					HashSet<ToolStripItem> seen = new HashSet<ToolStripItem>();
					Visit(_editor, seen);
					foreach (KeyValuePair<ToolStripItem, TipState> pair in new List<KeyValuePair<ToolStripItem, TipState>>(_items))
						if (!seen.Contains(pair.Key)) { pair.Value.Dispose(); _items.Remove(pair.Key); }
				}
				catch { Dispose(); }
			}

			/// <summary>
			/// Depth-first walk that attaches or updates a TipState for every matching item of
			/// every owned strip under the control.
			/// </summary>
			private void Visit(Control control, HashSet<ToolStripItem> seen)
			{
				if (control.IsDisposed) return;
				ToolStrip strip = control as ToolStrip;
				if (strip != null && IsOwnedStrip(strip, _editor))
				{
					foreach (ToolStripItem item in strip.Items)
					{
						// Items whose Owner is another strip are skipped, even if they appear in
						// this Items collection.
						if (item.IsDisposed || item.Owner != strip) continue;
						Type type = item.GetType();
						TooltipSpec spec = FindSpec(type.FullName, item.Name);
						// The type and name must have a spec, and the item's type must come from
						// the pinned assembly; otherwise the item is left alone.
						if (spec == null || !IsPinnedAssembly(type.Assembly)) continue;
						TipState state;
						// A state disposed by its own checks (owner change, item disposal, failed
						// ownership) is replaced by a fresh one, which takes the current tooltip
						// as its original.
						if (!_items.TryGetValue(item, out state) || state.IsDisposed)
						{
							// The ownership check captures this item, strip and spec. It also
							// fails if the item is renamed, so a reused item never keeps a stale
							// spec.
							state = new TipState(item, spec, () => !item.IsDisposed && item.Owner == strip && item.Name == spec.Name && IsOwnedStrip(strip, _editor));
							_items[item] = state;
						}
						// Update runs on every walk, so a mode change from Apply reaches existing
						// items immediately.
						seen.Add(item); state.Update(Mode);
					}
				}
				// Only children whose types come from the Windows Forms or Grasshopper assemblies
				// are descended into. Controls of any other type, and everything below them, are
				// not visited.
				foreach (Control child in control.Controls)
					if (child.GetType().Assembly == typeof(Control).Assembly || child.GetType().Assembly == typeof(GH_DocumentEditor).Assembly) Visit(child, seen);
			}

			private void Tick(object sender, EventArgs e) { Refresh(); }
			private void EditorDisposed(object sender, EventArgs e) { Dispose(); }
			public void Dispose()
			{
				if (_disposed) return;
				// The timer and the editor handler are released first, then every tracked item's
				// text is restored.
				_disposed = true; _timer.Stop(); _timer.Tick -= Tick; _timer.Dispose(); _editor.Disposed -= EditorDisposed;
				foreach (TipState state in _items.Values) state.Dispose();
				// The map entry is removed only if it still refers to this instance, so an entry
				// holding another Binding is left in place.
				_items.Clear(); Binding current; if (Bindings.TryGetValue(_editor, out current) && ReferenceEquals(current, this)) Bindings.Remove(_editor);
			}
		}

		/// <summary>
		/// Translation table. Entries repeat a type and name once per tooltip state the button
		/// shows, such as Disabled and Enabled, and HideWireButton has several. The English text
		/// must equal the item's tooltip character for character, including full-width colons and
		/// \r\n breaks, or no translation is found.
		/// </summary>
		private static readonly TooltipSpec[] Specs =
		{
			new TooltipSpec("About", "pOd_About", "LMB：pOd_Button plugin information\r\nRMB：Tool's location settings", "左键：查看 pOd_Button 插件信息\r\n右键：设置工具栏位置"),
			new TooltipSpec("ReloadAssemblies", "pOd_ReloadAssemblies", "LMB：Reload a gha plug-in.\r\nRMB：Forced to reload Grasshopper.", "左键：重新加载一个 gha 插件。\r\n右键：强制重新加载 Grasshopper。"),
			new TooltipSpec("CustomViewportButton", "pOd_CustomViewport", "Disabled. remove the rhinoview of Grasshopper canvas.\r\n------------------------------\r\nLMB：Enable/Disable canvas rhinoview function.\r\nRMB：Create a topmost floating perspective rhinoview.(Press and hold the shift key to create top view)", "已停用：移除 Grasshopper 画布中的 Rhino 视口。\r\n------------------------------\r\n左键：启用/停用画布中的 Rhino 视口。\r\n右键：创建置顶的浮动透视视口（按住 Shift 键创建顶视图）。"),
			new TooltipSpec("ProfilerSortButton", "pOd_ProfilerSort", "LMB：Search the specific components and contents\r\nRMB：Show the profilers of all components.", "左键：搜索指定组件及内容\r\n右键：显示所有组件的运算耗时。"),
			new TooltipSpec("DisentangleClusters", "pOd_DisentangleClusters", "Disabled. Remove the highlighting of clusters.\r\n------------------------------\r\nLMB：Enable/Disable highlight the same cluster function.\r\nRMB：Sever ties between all selected clusters and the others.", "已停用：取消封包高亮。\r\n------------------------------\r\n左键：启用/停用相同封包高亮。\r\n右键：解除所有选中封包与其他实例的关联。"),
			new TooltipSpec("HideReferenceObject", "pOd_HideReferenceObject", "LMB：Hide the referenced rhino objects in document or in all selected params.\r\nRMB：Show the referenced rhino objects in document or in all selected params.", "左键：隐藏文档中或所有选中参数所引用的 Rhino 对象。\r\n右键：显示文档中或所有选中参数所引用的 Rhino 对象。"),
			new TooltipSpec("DefaultWireButton", "pOd_DefaultWire", "LMB：Switch all components or all selected components to default wire display type.", "左键：将所有组件或所有选中组件的连线恢复为默认显示方式。"),
			new TooltipSpec("DeleteWireButton", "pOd_DeleteWire", "Disabled. Chop wires by box selection (Press and hold the Ctrl key)\r\n------------------------------\r\nLMB：Enable/Disable chop wire function.", "已停用：按住 Ctrl 键框选以切断连线。\r\n------------------------------\r\n左键：启用/停用切断连线功能。"),
			new TooltipSpec("EasyWireButton", "pOd_EasyWire", "Disabled. Add wires by click without hold the LMB all the time.\r\n------------------------------\r\nLMB：Enable/Disable easy wire function.", "已停用：通过单击添加连线，无需一直按住鼠标左键。\r\n------------------------------\r\n左键：启用/停用便捷连线功能。"),
			new TooltipSpec("HideWireButton", "pOd_HideWire", "Disabled.Change wire to Faint type by box selection (Press and hold the Shift key).\r\n------------------------------\r\nLMB: Enable / Disable easy wire function.\r\nRMB: Switching the wire type mode.", "已停用：按住 Shift 键框选，将连线改为淡显。\r\n------------------------------\r\n左键：启用/停用框选修改连线显示功能。\r\n右键：切换连线显示方式。"),
			new TooltipSpec("AutoBackupButton", "pOd_AutoBackup", "Disabled. Auto backup grasshopper document\r\n------------------------------\r\nLMB：Enable/Disable auto backup\r\nRMB：Set the backup interval.", "已停用：自动备份 Grasshopper 文档\r\n------------------------------\r\n左键：启用/停用自动备份\r\n右键：设置备份间隔。"),
			new TooltipSpec("NormalPalette", "pOd_NormalPalette", "Disabled. Use the default user palette settings.\r\n------------------------------\r\nLMB：Enable/Disable normal palette style", "已停用：使用默认的用户配色设置。\r\n------------------------------\r\n左键：启用/停用常规配色样式"),
			new TooltipSpec("SortRibbonTabs", "pOd_SortRibbonTabs", "Disabled. Restore the default order of ribbon tabs.\r\n------------------------------\r\nLMB：Enable/Disable Sort function\r\nRMB：Set the frequently-used plugins.", "已停用：恢复工具列选项卡的默认顺序。\r\n------------------------------\r\n左键：启用/停用排序功能\r\n右键：设置常用插件。"),
			new TooltipSpec("ManagePlugins", "pOd_ManagePlugins", "Load or Unload gha or ghuser plugins, Should restart rhino and grasshopper.\r\n------------------------------\r\nLMB：Open the dialog to manage all the gha plugins.\r\nRMB：Open the dialog to manage all the ghusers.", "加载或卸载 gha / ghuser 插件后，需要重启 Rhino 和 Grasshopper。\r\n------------------------------\r\n左键：打开 gha 插件管理窗口。\r\n右键：打开 ghuser 用户对象管理窗口。"),
			new TooltipSpec("CustomViewportButton", "pOd_CustomViewport", "Enabled. Show a rhinoview in Grasshopper canvas.\r\n------------------------------\r\nLMB：Enable/Disable canvas rhinoview function.\r\nRMB：Create a topmost floating perspective rhinoview.(Press and hold the shift key to create top view)", "已启用：在 Grasshopper 画布中显示 Rhino 视口。\r\n------------------------------\r\n左键：启用/停用画布中的 Rhino 视口。\r\n右键：创建置顶的浮动透视视口（按住 Shift 键创建顶视图）。"),
			new TooltipSpec("AutoBackupButton", "pOd_AutoBackup", "Enabled. Auto backup grasshopper document.\r\n------------------------------\r\nLMB：Enable/Disable auto backup\r\nRMB：Set the backup interval.", "已启用：自动备份 Grasshopper 文档。\r\n------------------------------\r\n左键：启用/停用自动备份\r\n右键：设置备份间隔。"),
			new TooltipSpec("NormalPalette", "pOd_NormalPalette", "Enabled. Remove all warnings and errors.\r\n------------------------------\r\nLMB：Enable/Disable normal palette style", "已启用：隐藏警告和错误的配色提示。\r\n------------------------------\r\n左键：启用/停用常规配色样式"),
			new TooltipSpec("DeleteWireButton", "pOd_DeleteWire", "Enabled. Chop wires by box selection (Press and hold the Ctrl key)\r\n------------------------------\r\nLMB：Enable/Disable chop wire function.", "已启用：按住 Ctrl 键框选以切断连线。\r\n------------------------------\r\n左键：启用/停用切断连线功能。"),
			new TooltipSpec("EasyWireButton", "pOd_EasyWire", "Enabled. Add wires by click without hold the LMB all the time.\r\n------------------------------\r\nLMB：Enable/Disable easy wire function.", "已启用：通过单击添加连线，无需一直按住鼠标左键。\r\n------------------------------\r\n左键：启用/停用便捷连线功能。"),
			new TooltipSpec("HideWireButton", "pOd_HideWire", "Disabled.Change wire to Faint type by box selection (Press and hold the Shift key).\r\n------------------------------\r\nLMB: Enable / Disable change wire display function.\r\nRMB: Switching the wire type mode.", "已停用：按住 Shift 键框选，将连线改为淡显。\r\n------------------------------\r\n左键：启用/停用框选修改连线显示功能。\r\n右键：切换连线显示方式。"),
			new TooltipSpec("HideWireButton", "pOd_HideWire", "Enabled.Change wire to Hidden type by box selection (Press and hold the Shift key).\r\n------------------------------\r\nLMB: Enable / Disable change wire display function.\r\nRMB: Switching the wire type mode.", "已启用：按住 Shift 键框选，将连线改为隐藏。\r\n------------------------------\r\n左键：启用/停用框选修改连线显示功能。\r\n右键：切换连线显示方式。"),
			new TooltipSpec("HideWireButton", "pOd_HideWire", "Enabled.Change wire to Faint type by box selection (Press and hold the Shift key).\r\n------------------------------\r\nLMB: Enable / Disable change wire display function.\r\nRMB: Switching the wire type mode.", "已启用：按住 Shift 键框选，将连线改为淡显。\r\n------------------------------\r\n左键：启用/停用框选修改连线显示功能。\r\n右键：切换连线显示方式。"),
			new TooltipSpec("HideWireButton", "pOd_HideWire", "Disabled.Change wire to Hidden type by box selection (Press and hold the Shift key).\r\n------------------------------\r\nLMB: Enable / Disable easy wire function.\r\nRMB: Switching the wire type mode.", "已停用：按住 Shift 键框选，将连线改为隐藏。\r\n------------------------------\r\n左键：启用/停用框选修改连线显示功能。\r\n右键：切换连线显示方式。"),
			new TooltipSpec("SortRibbonTabs", "pOd_SortRibbonTabs", "Enabled. Sort the ribbon tabs by name.\r\n------------------------------\r\nLMB：Enable/Disable Sort function\r\nRMB：Set the frequently-used plugins.", "已启用：按名称排列工具列选项卡。\r\n------------------------------\r\n左键：启用/停用排序功能\r\n右键：设置常用插件。"),
			new TooltipSpec("DisentangleClusters", "pOd_DisentangleClusters", "Enabled. Highlight the same clusters.\r\n------------------------------\r\nLMB：Enable/Disable highlight the same cluster function.\r\nRMB：Sever ties between all selected clusters and the others.", "已启用：高亮相同的封包。\r\n------------------------------\r\n左键：启用/停用相同封包高亮。\r\n右键：解除所有选中封包与其他实例的关联。")
		};
	}
}
