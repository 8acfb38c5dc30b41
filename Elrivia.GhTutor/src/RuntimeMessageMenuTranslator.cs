/*
 * Rewrites the texts of the runtime error, warning and remark submenus in a component's context
 * menu, and switches them between English, Chinese and bilingual forms. Prepare receives the
 * component and the drop-down, resolves the component's translation, and registers each matching
 * menu item. Register stores the item's first-seen English text and tooltip beside the translated
 * ones in a weakly keyed table and a weak list. TryRefreshItem and Refresh later rebuild the
 * visible texts from those stored pairs for whatever mode is current, so a mode change never needs
 * the original menu again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    // Grasshopper builds the three message submenus and their copy commands per component.
    // Only items whose text matches the component's current runtime messages exactly are
    // translated; all others keep the official English text. Originals are kept for restoring.
    internal static class RuntimeMessageMenuTranslator
    {
        /// <summary>
        /// Holds the English text and tooltip an item had when it was first registered, plus their
        /// translations; a null or empty translation makes Compose keep the English.
        /// </summary>
        private sealed class MessageText
        {
            internal string Original;
            internal string OriginalTip;
            internal string Chinese;
            internal string ChineseTip;
        }
        /// <summary>
        /// Keyed weakly on the menu item, so a stored pair does not keep a closed menu's item
        /// alive.
        /// </summary>
        private static readonly ConditionalWeakTable<ToolStripItem, MessageText> Items =
            new ConditionalWeakTable<ToolStripItem, MessageText>();
        /// <summary>
        /// Gives Refresh a list to walk over the registered items; entries whose item was collected
        /// or disposed are dropped there.
        /// </summary>
        private static readonly List<WeakReference> Tracked = new List<WeakReference>();

        /// <summary>
        /// Does nothing unless the owner is both an active object and a document object, the value
        /// is a drop-down, a catalog is loaded and the canvas is authorized.
        /// </summary>
        internal static void Prepare(object owner, object value)
        {
            IGH_ActiveObject active = owner as IGH_ActiveObject;
            IGH_DocumentObject documentObject = owner as IGH_DocumentObject;
            ToolStripDropDown root = value as ToolStripDropDown;
            if (active == null || documentObject == null || root == null ||
                LocalizationRuntime.Catalog == null || !LocalizationRuntime.IsCanvasAuthorized) return;
            ComponentTranslation translation = LocalizationRuntime.Catalog.Resolve(documentObject);
            // Re-applies the current mode to items registered earlier, and prunes dead ones,
            // before new items are added.
            Refresh(LocalizationRuntime.Mode);
            foreach (ToolStripItem parentItem in root.Items)
            {
                ToolStripMenuItem parent = parentItem as ToolStripMenuItem;
                if (parent == null) continue;
                GH_RuntimeMessageLevel level;
                string tooltip, translatedTip, furtherText, translatedFurtherText;
                // Submenus are recognized only by their exact English caption; any other caption
                // is skipped.
                switch (parent.Text)
                {
                    case "Runtime errors":
                        level = GH_RuntimeMessageLevel.Error; translatedTip = "点击复制错误消息。";
                        tooltip = "Click to copy error text to clipboard."; furtherText = "Further errors not shown...";
                        translatedFurtherText = "其余错误未显示…";
                        break;
                    case "Runtime warnings":
                        level = GH_RuntimeMessageLevel.Warning; translatedTip = "点击复制警告消息。";
                        tooltip = "Click to copy warning text to clipboard."; furtherText = "Further warnings not shown...";
                        translatedFurtherText = "其余警告未显示…";
                        break;
                    case "Runtime remarks":
                        level = GH_RuntimeMessageLevel.Remark; translatedTip = "点击复制提示消息。";
                        tooltip = "Click to copy remark text to clipboard."; furtherText = "Further remarks not shown...";
                        translatedFurtherText = "其余提示未显示…";
                        break;
                    default: continue;
                }
                // The messages of this submenu's level, in order; the n-th copy item is expected
                // to read "n. " followed by the n-th message.
                IList<string> messages = active.RuntimeMessages(level);
                int index = 0;
                foreach (ToolStripItem child in parent.DropDownItems)
                {
                    // The disabled overflow line gets its fixed translation. Any other child must
                    // carry the copy tooltip and read exactly "1. " plus the first message, "2. "
                    // plus the second, and so on, or it is left untouched.
                    if (child.Text == furtherText && !child.Enabled) Register(child, translatedFurtherText, child.ToolTipText);
                    else if (index < messages.Count && child.ToolTipText == tooltip && child.Text == (index + 1) + ". " + messages[index])
                    {
                        string translatedMessage = RuntimeMessageTooltipTranslator.TranslateRuntimeMessage(
                            messages[index], translation);
                        // A message with no translation registers a null text, so the item keeps
                        // its English text but still gets the translated tooltip.
                        Register(child, translatedMessage == null ? null : (index + 1) + ". " + translatedMessage,
                            translatedTip);
                    }
                    // The counter advances for every child, matched or not, so it tracks menu
                    // position rather than the number of matches.
                    index++;
                }
            }
        }

        /// <summary>
        /// Only the first registration of an item stores its texts. By a later call the item may
        /// already show translated text, so storing again would lose the English.
        /// </summary>
        private static void Register(ToolStripItem item, string translated, string tip)
        {
            MessageText ignored;
            if (!Items.TryGetValue(item, out ignored))
            {
                Items.Add(item, new MessageText { Original = item.Text, OriginalTip = item.ToolTipText,
                    Chinese = translated, ChineseTip = tip });
                Tracked.Add(new WeakReference(item));
            }
            TryRefreshItem(item, LocalizationRuntime.Mode);
        }

        /// <summary>
        /// Returns false for items that were never registered, leaving them unchanged.
        /// </summary>
        internal static bool TryRefreshItem(ToolStripItem item, LocalizationMode mode)
        {
            MessageText texts;
            if (!Items.TryGetValue(item, out texts)) return false;
            item.Text = Compose(texts.Original, texts.Chinese, mode);
            item.ToolTipText = Compose(texts.OriginalTip, texts.ChineseTip, mode);
            return true;
        }

        internal static void Refresh(LocalizationMode mode)
        {
            // Walks backwards so that RemoveAt does not shift entries not yet visited.
            for (int index = Tracked.Count - 1; index >= 0; index--)
            {
                ToolStripItem item = Tracked[index].Target as ToolStripItem;
                if (item == null || item.IsDisposed) { Tracked.RemoveAt(index); continue; }
                TryRefreshItem(item, mode);
            }
        }

        /// <summary>
        /// Example: translated "X" and original "Y" give "X · Y" in Bilingual mode and "X" in any
        /// other mode except Off. Off mode, or a null or empty translation, gives "Y".
        /// </summary>
        private static string Compose(string original, string translated, LocalizationMode mode)
        {
            if (mode == LocalizationMode.Off || string.IsNullOrEmpty(translated)) return original;
            return mode == LocalizationMode.Bilingual ? translated + " · " + original : translated;
        }
    }
}
