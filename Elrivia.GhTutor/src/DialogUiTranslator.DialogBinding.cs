/*
 * Walks a dialog's control tree and uses reflection over each owner's declared fields to register
 * text bindings, each of which remembers the original string so it can later be swapped or put
 * back. The Visit methods decide which controls count as owners. TranslateOwner collects the
 * controls, tooltips, toolstrip items, columns and list groups those owners reference, then
 * registers them through BindText and BindProperty. A TextBinding is stored only when the
 * translator yields a value and the owner/key pair is new. Some extras are handled separately:
 * chosen combo boxes are owner-drawn through ComboBinding, slider rounding icons get redrawn
 * bitmaps, and a palette settings control gets painted labels. Restore undoes all of this and
 * clears every cache.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace Elrivia.GhTutor {
  internal static partial class DialogUiTranslator {
    private sealed partial class DialogBinding {
      /// <summary>
      /// Recursively visits every descendant. A child from OfficialAssembly whose full name is in
      /// NestedTypes has its fields translated, and recursion still continues into that child, so
      /// matches nested inside matches are also found.
      /// </summary>
      private void VisitNestedControls(Control parent) {
        foreach (Control child in parent.Controls) {
          var type = child.GetType();
          if (type.Assembly == OfficialAssembly &&
              NestedTypes.Contains(
                type.FullName)) {
            TranslateOwner(child);
          }
          VisitNestedControls(child);
        }
      }

      /// <summary>
      /// Recognised controls get TranslateOwner plus their own recursive walk. Any other control is
      /// considered only if it comes from the WinForms assembly: its caption is bound directly, and
      /// recursion happens only into container types.
      /// </summary>
      private void VisitGalapagosControls(
        Control parent) {
        foreach (Control child in parent.Controls) {
          var type = child.GetType();
          if (IsGalapagosControl(type)) {
            TranslateOwner(child);
            VisitGalapagosControls(child);
            continue;
          }
          // An unrecognised control from any other assembly is skipped together with its whole
          // subtree.
          if (type.Assembly != typeof(Control).Assembly) {
            continue;
          }
          // LinkLabel derives from Label but is excluded, so link text is never bound;
          // TranslateOwner uses the same caption filter.
          if ((child is Label && !(child is LinkLabel)) ||
              child is ButtonBase ||
              child is GroupBox ||
              child is TabPage) {
            BindText(child,
              "Text",
              () => child.Text,
              value => child.Text = value);
          }
          if (child is Panel ||
              child is GroupBox ||
              child is TabControl ||
              child is TabPage ||
              child is SplitContainer) {
            VisitGalapagosControls(child);
          }
        }
      }

      /// <summary>
      /// Only official controls in the settings namespace become owners. Recursion still runs into
      /// every child, so settings controls inside plain panels are found.
      /// </summary>
      private void VisitSettings(Control parent) {
        foreach (Control child in parent.Controls) {
          var type = child.GetType();
          if (type.Assembly == OfficialAssembly &&
              type.Namespace ==
                "Grasshopper.GUI.SettingsControls") {
            TranslateOwner(child);
          }
          VisitSettings(child);
        }
      }

      /// <summary>
      /// Only fields declared directly on the owner's runtime type are inspected, not inherited
      /// ones or owner.Controls. The first pass binds toolstrip items, columns, list groups and
      /// native tooltips at once, and collects controls and ToolTips. The second pass binds
      /// captions, string properties, combos and per-control tooltips for the collected controls.
      /// </summary>
      private void TranslateOwner(Control owner) {
        var controls = new List<Control>();
        var tips = new List<ToolTip>();
        foreach (var field in owner.GetType().GetFields(
          BindingFlags.Instance |
          BindingFlags.Public |
          BindingFlags.NonPublic |
          BindingFlags.DeclaredOnly)) {
          object value;
          // A field whose value cannot be read is skipped instead of aborting the rest of the
          // owner.
          try { value = field.GetValue(owner); }
          catch { continue; }
          // Several fields can reference the same control, so duplicates are filtered; disposed
          // controls are dropped.
          if (value is Control directControl &&
              !directControl.IsDisposed &&
              !controls.Contains(directControl)) {
            controls.Add(directControl);
          }
          if (value is ToolTip directTip &&
              !tips.Contains(directTip)) {
            tips.Add(directTip);
          }
          // Applies only to an exact GH_TooltipComponent (not a subclass) that targets this owner,
          // and only inside the panel editor. The dictionary check prevents subscribing twice when
          // the same owner is translated again.
          if (value is GH_TooltipComponent native &&
              native.GetType() ==
                typeof(GH_TooltipComponent) &&
              native.Target == owner &&
             owner.GetType().FullName ==
                "Grasshopper.GUI.GH_PanelEditorControl" &&
              !_nativeTips.ContainsKey(native)) {
            _nativeTips.Add(native, owner);
            native.PopulateTooltip +=
              TranslateNativeTooltip;
          }
          var item = value as ToolStripItem;
          var assemblyList = value as ListView;
          // Groups are bound only for the _lstComponents field of the assembly information dialog.
          // Each closure captures its own group, so each binding reads and writes that group's
          // header.
          if (assemblyList != null &&
              field.Name == "_lstComponents" &&
              IsAssemblyInformationDialog(
                owner.GetType())) {
            foreach (ListViewGroup group in
              assemblyList.Groups) {
              BindText(group,
                "Header",
                () => group.Header,
                text => group.Header = text,
                text =>
                  TranslateAssemblyInformationGroup(
                    owner,
                    assemblyList,
                    group,
                    text));
            }
          }
          var column = value as ColumnHeader;
          // Columns of the unrecognised objects form use the default translator. Data browser
          // columns pass the field name so the result can depend on which column it is. Columns in
          // any other owner are ignored.
          if (column != null &&
              owner.GetType().FullName ==
                "Grasshopper.GUI.GH_UnrecognizedObjectsForm") {
            BindText(column,
              "Text",
              () => column.Text,
              text => column.Text = text);
          } else if (column != null &&
              IsDataBrowserDialog(owner.GetType())) {
            BindText(column,
              "Text",
              () => column.Text,
              text => column.Text = text,
              text =>
                TranslateDataBrowserColumn(
                  owner, field.Name, text));
          }
          var gridColumn = value as
            DataGridViewColumn;
          // Grid column headers are bound only in GhPython dialogs, using the default translator.
          if (gridColumn != null &&
              IsGhPythonDialog(owner.GetType())) {
            BindText(gridColumn,
              "Header",
              () => gridColumn.HeaderText,
              text => gridColumn.HeaderText = text);
          }
          // Buttons and menu items are bound in every owner; split buttons and labels only in
          // Galapagos dialogs. Item text goes through TranslateGhPythonMenu. The tooltip uses key
          // "Tip" so it can coexist with the "Text" binding on the same item.
          if (item is ToolStripButton ||
              item is ToolStripMenuItem ||
            (IsGalapagosDialog(owner.GetType()) &&
              (item is ToolStripSplitButton ||
              item is ToolStripLabel))) {
            BindText(item,
              "Text",
              () => item.Text,
              text => item.Text = text,
              translate: text =>
                TranslateGhPythonMenu(
                  owner, item, text));
            BindText(item,
              "Tip",
              () => item.ToolTipText,
              text => item.ToolTipText = text);
          }
        }
        foreach (Control control in controls) {
          if ((control is Label && !(control is LinkLabel)) ||
              control is ButtonBase ||
              control is GroupBox ||
              control is TabPage) {
            // The translator is picked by dialog kind in a fixed order, and the first matching
            // predicate wins. TranslateWorkflowCaption is the fallback for every other owner.
            if (ShouldTranslateCaption(owner, control)) {
            BindText(control,
              "Text",
              () => control.Text,
              value => control.Text = value,
              value => IsEmbeddedValueEditor(
                owner.GetType()) ?
                TranslateValueEditorCaption(
                  owner, control, value) :
              IsAssemblyInformationDialog(
                owner.GetType()) ?
                TranslateAssemblyInformationCaption(
                  owner, control, value) :
              IsDataBrowserDialog(owner.GetType()) ?
                TranslateDataBrowserCaption(
                  owner, control, value) :
              IsCodeOrLogDialog(owner.GetType()) ?
                TranslateCodeOrLogCaption(
                  owner, control, value) :
                TranslateWorkflowCaption(
                  owner, control, value));
            }
          }
          // Digit scrollers are matched by assembly and full name. Embedded value editors bind
          // only the prefix, through their own translator; everywhere else prefix and suffix both
          // use the default one.
          if (control.GetType().Assembly ==
              OfficialAssembly &&
              control.GetType().FullName ==
                "Grasshopper.GUI.GH_DigitScroller") {
            if (IsEmbeddedValueEditor(owner.GetType())) {
              BindProperty(control,
                "Prefix",
                value =>
                  TranslateValueEditorPrefix(
                    control, value));
            } else {
              BindProperty(control, "Prefix");
              BindProperty(control, "Suffix");
            }
          }
          if (control.GetType().Assembly ==
              OfficialAssembly &&
              control.GetType().FullName ==
                "Grasshopper.GUI.GH_FolderPathBrowser") {
            // BindProperty ignores this if the folder browser type declares no read-write string
            // BrowseText.
            BindProperty(control, "BrowseText");
          }
          var combo = control as ComboBox;
          // A combo is wrapped at most once. If Create returns null nothing is stored, so the
          // combo is checked again the next time this owner is translated.
          if (combo != null && IsDisplayCombo(
                owner, combo) && !_combos.ContainsKey(combo)) {
            var binding = ComboBinding.Create(combo,
              IsLunchBoxDialog(owner.GetType()) ?
                (Func<string, string>)TranslateLunchBoxChoice :
                TranslateText);
            if (binding != null) _combos.Add(combo, binding);
          }
          // Every collected ToolTip is tried against every collected control. The index in the
          // key, e.g. "Tip:0" and "Tip:1", keeps two ToolTip components on the same control as
          // separate bindings.
          foreach (var tooltip in tips) {
            var ownedTip = tooltip;
            BindText(control,
              "Tip:" + tips.IndexOf(tooltip),
              () => ownedTip.GetToolTip(control),
              value => ownedTip.SetToolTip(control, value),
              value => IsEmbeddedValueEditor(
                owner.GetType()) ?
                TranslateValueEditorTip(
                  owner, control, value) :
              IsIconPicker(owner.GetType()) ?
                TranslateIconPickerTip(
                  owner, control, value) :
                TranslateText(value));
          }
        }
        // HashSet.Add returns false for an owner already present, so the Paint handler is attached
        // only once per palette control.
        if (owner.GetType().FullName ==
            "Grasshopper.GUI.SettingsControls.GH_GenericCapsulePaletteSettings" &&
            _paletteOverlays.Add(owner)) {
          owner.Paint += PaintPaletteLabels;
        }
      }

      /// <summary>
      /// Acts only while a mode is active, for a registered component, and only when the event
      /// concerns that component's own owner.
      /// </summary>
      private void TranslateNativeTooltip(
        object sender,
        GH_TooltipDisplayEventArgs e) {
        var native = sender as GH_TooltipComponent;
        Control owner;
        if (_mode == LocalizationMode.None ||
            e == null ||
            native == null ||
            !_nativeTips.TryGetValue(
              native, out owner) ||
            e.Control != owner) {
          return;
        }
        var title = TranslateText(e.Title);
        var summary = TranslateText(e.Text);
        // Title and text must both translate, otherwise the tooltip is left untouched. The
        // description is optional and composed on its own.
        if (title == null || summary == null) return;
        e.Title = Compose(e.Title, title, _mode);
        e.Text = Compose(e.Text, summary, _mode);
        var detail = TranslateText(e.Description);
        if (detail != null) {
          e.Description = Compose(
            e.Description, detail, _mode);
        }
      }

      /// <summary>
      /// Returns false for the exception dialog's name and exception labels. In the GUID conflict
      /// dialog, labels are excluded except lblConflictInfo and names ending in "Tag" (ordinal
      /// compare); non-label controls still pass. Any other owner outside the settings namespace
      /// passes everything. Inside that namespace, only the listed control of each of five
      /// front-end types is translated, and unlisted settings types translate nothing.
      /// </summary>
      private static bool ShouldTranslateCaption(
        Control owner,
        Control control) {
        if (owner.GetType().FullName ==
              "Grasshopper.GUI.GH_ObjectExceptionDialog" &&
            (control.Name == "lblName" ||
              control.Name == "lblException")) {
          return false;
        }
        if (owner.GetType().FullName ==
              "Grasshopper.GUI.GH_ComponentGuidConflictDialog" &&
            control is Label &&
            control.Name != "lblConflictInfo" &&
            !control.Name.EndsWith(
              "Tag", StringComparison.Ordinal)) {
          return false;
        }
        if (owner.GetType().Namespace !=
            "Grasshopper.GUI.SettingsControls") {
          return true;
        }
        switch (owner.GetType().Name) {
          case "GH_CanvasSettings_FrontEnd":
            return control.Name == "checkLegacyMenu";
          case "GH_AutoSaveSettingsFrontEnd":
            return control.Name == "lblUnassociatedFiles" ||
              control.Name == "lblAllAutoSaveFiles";
          case "GH_RecentFilesSettingsFrontEnd":
            return control.Name == "InfoLabel";
          case "GH_PruderySettingsFrontEnd":
            return control.Name == "PruderyLabel";
          case "GH_DefaultPreviewColourSettingsFrontEnd":
            return control.Name == "TemplateWarningLabel";
        }
        return false;
      }

      /// <summary>
      /// Finds only a property declared directly on the control's type, so inherited ones are
      /// missed. Anything that is not a readable and writable string is ignored. The property name
      /// doubles as the binding key.
      /// </summary>
      private void BindProperty(
        Control control,
        string name,
        Func<string, string> translate = null) {
        var property = control.GetType().GetProperty(
          name,
          BindingFlags.Instance |
          BindingFlags.Public |
          BindingFlags.NonPublic |
          BindingFlags.DeclaredOnly);
        if (property == null ||
            property.PropertyType != typeof(string) ||
            !property.CanRead ||
            !property.CanWrite) {
          return;
        }
        BindText(control,
          name,
          () => property.GetValue(
            control,
            null) as string,
          value => property.SetValue(
            control,
            value,
            null),
          translate);
      }

      /// <summary>
      /// Registers at most one binding per owner and key, found by a linear scan of _texts. The
      /// current text is stored as both Original and Applied. Nothing is stored when the translator
      /// returns null for that text, so a control whose text only becomes translatable later is
      /// picked up by a later call.
      /// </summary>
      private void BindText(
        object owner,
        string key,
        Func<string> get,
        Action<string> set,
        Func<string, string> translate = null) {
        foreach (var existing in _texts) {
          if (existing.Owner == owner &&
              existing.Key == key) {
            return;
          }
        }
        var text = get();
        // A null translate argument means the default TranslateText.
        translate = translate ?? TranslateText;
        if (translate(text) == null) {
          return;
        }
        _texts.Add(new TextBinding {
          Owner = owner,
          Key = key,
          Original = text,
          Applied = text,
          Get = get,
          Set = set,
          Translate = translate
        });
      }

      /// <summary>
      /// Applies only to the number slider popup. On first use, each of the four bitmap fields gets
      /// a same-sized copy with one character drawn centred, cached per field as [original,
      /// translated]. Later calls only switch the field between that pair.
      /// </summary>
      private void TranslateRoundingIcons(
        LocalizationMode mode) {
        if (_form.GetType().FullName !=
          "Grasshopper.GUI.GH_NumberSliderPopup") {
          return;
        }
        var names = new[] {
          "m_iconR", "m_iconN", "m_iconE", "m_iconO"
        };
        var characters = new[] { "实", "整", "偶", "奇" };
        for (var i = 0; i < names.Length; i++) {
          var field = _form.GetType().GetField(
            names[i],
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly);
          if (field == null ||
              field.FieldType != typeof(Bitmap)) continue;
          Bitmap[] pair;
          if (!_roundingIcons.TryGetValue(
            field, out pair)) {
            var original = field.GetValue(_form) as Bitmap;
            if (original == null) continue;
            var translated = new Bitmap(
              original.Width, original.Height);
            using (Graphics graphics =
              Graphics.FromImage(translated)) {
              // Font size in pixels is 70% of the icon height, with a minimum of 8. For example, a
              // 16 px icon gives max(8, 11.2) = 11.2, and a 10 px icon gives 8.
              using (Font font = new Font(
                "Microsoft YaHei UI",
                Math.Max(8f, original.Height * .7f),
                FontStyle.Regular,
                GraphicsUnit.Pixel))
              using (StringFormat format = new StringFormat {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
              }) {
                graphics.TextRenderingHint =
                  System.Drawing.Text
                  .TextRenderingHint.AntiAliasGridFit;
                graphics.DrawString(characters[i],
                  font,
                  Brushes.Black,
                  new RectangleF(0, 0,
                    translated.Width,
                    translated.Height),
                  format);
              }
            }
            pair = new[] { original, translated };
            _roundingIcons.Add(field, pair);
          }
          var current = field.GetValue(_form)
            as Bitmap;
          var wanted = mode == LocalizationMode.Chinese ?
            pair[1] : pair[0];
          // The swap happens only if the field still holds one of the cached pair, so a bitmap the
          // form replaced on its own is left alone. Invalidate(true) repaints child controls as
          // well.
          if ((current == pair[0] || current == pair[1]) &&
              current != wanted) {
            field.SetValue(_form, wanted);
            _form.Invalidate(true);
          }
        }
      }

      /// <summary>
      /// A fixed whitelist keyed on the owner's type name and the combo's Name. The LunchBox branch
      /// needs both the dialog predicate and the exact chart form type.
      /// </summary>
      private static bool IsDisplayCombo(
        Control owner,
        ComboBox combo) {
        var typeName = owner.GetType().FullName;
        return (typeName == "Grasshopper.GUI.GH_NumberSliderPopup" &&
            combo.Name == "cmbGripStyle") ||
          (typeName == "Grasshopper.GUI.GH_ImageSamplerSettingsDialog" &&
            combo.Name == "cmbTiling") ||
          (IsLoftMenuControl(owner.GetType()) &&
            (combo.Name == "cmbType" ||
             combo.Name == "cmbSimplify" ||
             combo.Name == "ComboBox1")) ||
          (IsLunchBoxDialog(owner.GetType()) &&
            owner.GetType().FullName ==
              "LunchBox.form_Chart" &&
            (combo.Name == "ComboBox_Type" ||
             combo.Name == "ComboBox_Theme")) ||
          (typeName ==
            "Grasshopper.GUI.SettingsControls.GH_MarkovWidgetSettingFrontEnd" &&
            combo.Name == "comboboxDock");
      }

      /// <summary>
      /// Paint handler for the capsule palette settings. To the right of each of the three swatch
      /// controls, it fills a box with the owner's back colour and draws the composed label over
      /// it. It draws nothing in None mode or if a swatch field is missing.
      /// </summary>
      private void PaintPaletteLabels(
        object sender,
        PaintEventArgs e) {
        if (_mode == LocalizationMode.None) return;
        var owner = sender as Control;
        if (owner == null) return;
        var fields = new[] {
          "_swatchEdge",
          "_swatchFill",
          "_swatchText"
        };
        var texts = new[] { "Edge", "Fill", "Text" };
        for (var i = 0; i < fields.Length; i++) {
          var field = owner.GetType().GetField(
            fields[i],
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.NonPublic |
            BindingFlags.DeclaredOnly);
          var swatch = field == null ? null :
            field.GetValue(owner) as Control;
          if (swatch == null) continue;
          // The width is the larger of the English word and the composed text, plus 4, clipped to
          // the space left. For example, Right 100, Width 150 and a 60 px measurement give min(64,
          // 48) = 48.
          var width = Math.Max(
            TextRenderer.MeasureText(
              texts[i],
              owner.Font).Width,
            TextRenderer.MeasureText(
              Compose(
                texts[i],
                Texts[texts[i]],
                _mode),
              owner.Font).Width);
          var bounds = new Rectangle(
            swatch.Right + 2,
            swatch.Top,
            Math.Min(width + 4,
              owner.Width - swatch.Right - 2),
            swatch.Height);
          // A swatch reaching the owner's right edge leaves zero or negative width, so its label
          // is skipped.
          if (bounds.Width <= 0) continue;
          using (var brush = new SolidBrush(owner.BackColor)) {
            e.Graphics.FillRectangle(brush, bounds);
          }
          TextRenderer.DrawText(
            e.Graphics,
            Compose(texts[i], Texts[texts[i]], _mode),
            owner.Font,
            bounds,
            owner.ForeColor,
            TextFormatFlags.NoPrefix |
            TextFormatFlags.VerticalCenter);
        }
      }

      /// <summary>
      /// Unhooks native tooltips and restores every text and combo binding. Each rounding icon
      /// field is switched back only if it still holds the translated bitmap, and that bitmap is
      /// disposed afterwards. Palette painting is detached, with a repaint to clear the drawn
      /// labels. Clearing the collections last lets a later pass rebuild everything from scratch.
      /// </summary>
      public void Restore() {
        if (_externalFileConflict != null)
          _externalFileConflict.Dispose();
        _externalFileConflict = null;
        foreach (var native in _nativeTips.Keys) {
          native.PopulateTooltip -=
            TranslateNativeTooltip;
        }
        _nativeTips.Clear();
        foreach (var binding in _texts) binding.Restore();
        foreach (var combo in _combos.Values) combo.Restore();
        foreach (var icon in _roundingIcons) {
          if (icon.Key.GetValue(_form) == icon.Value[1]) {
            icon.Key.SetValue(_form, icon.Value[0]);
          }
          icon.Value[1].Dispose();
        }
        foreach (var control in _paletteOverlays) {
          control.Paint -= PaintPaletteLabels;
          if (!control.IsDisposed) control.Invalidate();
        }
        _texts.Clear();
        _combos.Clear();
        _paletteOverlays.Clear();
        _roundingIcons.Clear();
      }
    }

    /// <summary>
    /// Shows translations in a drop-down list without changing its items or selection. It switches
    /// the combo to owner-draw and paints the composed text for each item.
    /// </summary>
    private sealed class ComboBinding {
      private readonly ComboBox _combo;
      private readonly DrawMode _originalDrawMode;
      private readonly Func<string, string> _translate;
      /// <summary>
      /// The mode that DrawItem passes to Compose; it is set by Update.
      /// </summary>
      private LocalizationMode _mode;

      /// <summary>
      /// The original draw mode is captured before any change. DrawItem is subscribed here, but it
      /// only fires while Update has the combo in owner-draw mode.
      /// </summary>
      private ComboBinding(
        ComboBox combo,
        Func<string, string> translate) {
        _combo = combo;
        _translate = translate;
        _originalDrawMode = combo.DrawMode;
        combo.DrawItem += DrawItem;
      }

      /// <summary>
      /// Only accepts non-editable drop-down lists in Normal draw mode, without a data source,
      /// whose items are all strings with a translation. A single untranslatable or non-string item
      /// rejects the whole combo; an empty combo qualifies.
      /// </summary>
      public static ComboBinding Create(
        ComboBox combo,
        Func<string, string> translate) {
        if (combo.DropDownStyle !=
            ComboBoxStyle.DropDownList ||
            combo.DrawMode != DrawMode.Normal ||
            combo.DataSource != null) {
          return null;
        }
        foreach (var item in combo.Items) {
          if (!(item is string) ||
              translate((string)item) == null) {
            return null;
          }
        }
        return new ComboBinding(combo, translate);
      }

      /// <summary>
      /// None restores the captured draw mode, which Create guarantees was Normal; any other mode
      /// uses fixed owner-draw. The combo is repainted only if the mode or the draw mode actually
      /// changed.
      /// </summary>
      public void Update(LocalizationMode mode) {
        var changed = _mode != mode;
        _mode = mode;
        var wanted = mode == LocalizationMode.None ?
          _originalDrawMode : DrawMode.OwnerDrawFixed;
        if (_combo.DrawMode != wanted) {
          _combo.DrawMode = wanted;
          changed = true;
        }
        if (changed) _combo.Invalidate();
      }

      private void DrawItem(object sender, DrawItemEventArgs e) {
        // A negative index falls back to the selected item. If that is also out of range, nothing
        // is drawn, not even the background.
        var index = e.Index >= 0 ? e.Index : _combo.SelectedIndex;
        if (index < 0 || index >= _combo.Items.Count) return;
        var original = _combo.GetItemText(_combo.Items[index]);
        // An item that has no translation now is drawn with its original text.
        var translated = _translate(original);
        e.DrawBackground();
        TextRenderer.DrawText(e.Graphics,
          translated == null ? original :
          Compose(original, translated, _mode),
          e.Font,
          e.Bounds,
          e.ForeColor,
          TextFormatFlags.EndEllipsis |
          TextFormatFlags.NoPrefix |
          TextFormatFlags.VerticalCenter);
        e.DrawFocusRectangle();
      }

      /// <summary>
      /// The handler is always detached; the draw mode is reset and repainted only on a live combo.
      /// </summary>
      public void Restore() {
        _combo.DrawItem -= DrawItem;
        if (!_combo.IsDisposed) {
          _combo.DrawMode = _originalDrawMode;
          _combo.Invalidate();
        }
      }
    }

    /// <summary>
    /// Replaces a text box's default text with a composed version only while the user has not
    /// edited it. _updating keeps this class's own writes from counting as edits.
    /// </summary>
    private sealed class ScribbleDefaultText {
      private readonly TextBox _editor;
      private bool _updating;
      private bool _edited;

      internal ScribbleDefaultText(TextBox editor) {
        _editor = editor;
        editor.TextChanged += Changed;
      }

      private void Changed(
        object sender,
        EventArgs e) {
        if (!_updating) _edited = true;
      }

      internal void Detach() {
        _editor.TextChanged -= Changed;
      }

      internal void Translate(LocalizationMode mode) {
        // Once any outside change has set _edited, the text is never touched again, in any mode.
        if (_edited || _editor.IsDisposed) return;
        var wanted = Compose(
          ScribbleDefault, "双击编辑", mode);
        if (_editor.Text == wanted) return;
        // Records whether the whole text was selected, which is also true for empty text with no
        // selection. If so, the selection is reapplied after replacement.
        var selected = _editor.SelectionLength ==
          _editor.TextLength;
        _updating = true;
        try {
          _editor.Text = wanted;
          if (selected) _editor.SelectAll();
        } finally {
          _updating = false;
        }
      }
    }

    private sealed partial class EtoWindowBinding {
      /// <summary>
      /// The Eto window object, accessed only through reflection.
      /// </summary>
      private readonly object _window;
      private readonly bool _gallery;
      private readonly bool _packageRestore;
      private readonly System.Reflection.EventInfo _closed;
      private readonly EventHandler<EventArgs> _closedHandler;
      private readonly List<TextBinding> _texts =
        new List<TextBinding>();

      /// <summary>
      /// Subscribes to Closed only when its handler type is exactly EventHandler&lt;EventArgs&gt;,
      /// matching the stored delegate. Closing then calls RestoreEtoWindow for this window.
      /// </summary>
      public EtoWindowBinding(
        object window,
        bool gallery) {
        _window = window;
        _gallery = gallery;
        _packageRestore =
          window.GetType().FullName ==
            PackageRestoreType;
        _closed = window.GetType().GetEvent("Closed");
        if (_closed != null &&
            _closed.EventHandlerType ==
              typeof(EventHandler<EventArgs>)) {
          _closedHandler = (sender, args) => {
            RestoreEtoWindow(_window);
          };
          _closed.AddEventHandler(
            window,
            _closedHandler);
        }
      }

      /// <summary>
      /// The binding set depends on the window kind: package restore, gallery (title plus a walk
      /// from the window), or other windows. Other windows bind the title plus the text and tooltip
      /// of three named fields. Bind runs on every call, and then every binding in _texts is
      /// applied with the given mode.
      /// </summary>
      public void Translate(
        LocalizationMode mode) {
        if (_packageRestore) {
          BindPackageRestore();
        } else if (_gallery) {
          Bind(_window, "Title", null);
          VisitGallery(_window, new HashSet<object>());
        } else {
          Bind(_window, "Title", null);
          foreach (var fieldName in new[] {
            "withEventsField_OKButton",
            "withEventsField_CacheButton",
            "withEventsField_RestoreCacheLabel"
          }) {
            var field = _window.GetType().GetField(
              fieldName,
              BindingFlags.Instance |
              BindingFlags.Public |
              BindingFlags.NonPublic |
              BindingFlags.DeclaredOnly);
            var value = field == null ? null :
              field.GetValue(_window);
            // A field is bound only if it holds an object from the Eto assembly.
            if (value != null &&
                value.GetType()
                  .Assembly == _etoAssembly) {
              Bind(value, "Text", null);
              Bind(value, "ToolTip", null);
            }
          }
        }
        foreach (var binding in _texts)
          binding.Apply(mode);
      }

      /// <summary>
      /// Each translator returns a replacement only for one exact English string and null
      /// otherwise. The label has no field of its own, so it is found by position, and only when
      /// the content layout matches exactly.
      /// </summary>
      private void BindPackageRestore() {
        Bind(_window, "Title", text =>
          text == "Package Restore" ?
            "恢复缺失插件" : null);
        var button = ReadPackageField(
          "_button", "Eto.Forms.Button");
        var helpLink = ReadPackageField(
          "_helpLink", "Eto.Forms.LinkButton");
        var output = ReadPackageField(
          "_output", "Eto.Forms.TextArea");
        if (button != null) {
          Bind(button, "Text", text =>
            text == "Cancel" ? "取消" :
              text == "Close" ? "关闭" : null);
        }
        if (helpLink != null) {
          Bind(helpLink, "Text", text =>
            text == "Find out more…" ?
              "了解详情…" : null);
        }
        var root = DialogUiTranslator.ReadEtoProperty(
          _window, "Content");
        if (root == null ||
            root.GetType().Assembly != _etoAssembly ||
            root.GetType().FullName !=
              "Eto.Forms.StackLayout") {
          return;
        }
        var controls = DialogUiTranslator.ReadEtoProperty(
          root, "Controls") as System.Collections.IEnumerable;
        if (controls == null) return;
        var children = new List<object>();
        foreach (var child in controls) {
          // Stops before reading a fifth child, so a layout with extra children leaves the label
          // unbound.
          if (children.Count >= 4) return;
          children.Add(child);
        }
        // The layout must be exactly label, help link, output and button, in that order and by
        // reference; any other arrangement binds nothing more.
        if (children.Count != 4 ||
            children[1] != helpLink ||
            children[2] != output ||
            children[3] != button) {
          return;
        }
        var label = children[0];
        if (label == null ||
            label.GetType().Assembly != _etoAssembly ||
            label.GetType().FullName !=
              "Eto.Forms.Label") {
          return;
        }
        Bind(label, "Text", text =>
          text == "Trying to download and install missing plug-ins…" ?
            "正在尝试下载并安装缺失的插件…" : null);
      }

      /// <summary>
      /// Returns the field value only when it is non-null, comes from the Eto assembly and has
      /// exactly the expected full type name; subclasses are rejected.
      /// </summary>
      private object ReadPackageField(
        string name,
        string expectedType) {
        var field = _window.GetType().GetField(
          name,
          BindingFlags.Instance |
          BindingFlags.Public |
          BindingFlags.NonPublic |
          BindingFlags.DeclaredOnly);
        var value = field == null ? null :
          field.GetValue(_window);
        return value == null ||
          value.GetType().Assembly != _etoAssembly ||
          value.GetType().FullName != expectedType ?
          null : value;
      }
    }
  }
}
