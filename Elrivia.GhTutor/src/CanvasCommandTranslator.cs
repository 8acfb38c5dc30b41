/*
 * Localizes two built-in Grasshopper UI surfaces into Chinese: the radial menu's tooltips and the
 * context menu shown on a blank canvas. Each path first checks the exact shape it expects: runtime
 * types from the Grasshopper assembly and exact English strings compared ordinally. On any
 * mismatch it returns false, so UI it does not recognize is left as it is. Tooltip translation
 * rewrites the event arguments in place. The menu path only returns item/text pairs for the caller
 * to apply. Compose and ComposeDescription build the final text from the mode, reading the two
 * static tables, which are never modified.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Translates fixed Grasshopper UI commands.
    /// </summary>
    internal static class CanvasCommandTranslator
    {
        /// <summary>
        /// Compared against the menu's runtime full name, alongside the assembly check, so a
        /// same-named type from another assembly does not match.
        /// </summary>
        private const string CanvasMenuTypeName = "Grasshopper.GUI.Canvas.GH_CanvasMenuStrip";

        /// <summary>
        /// Pairs a menu item with the text it should get; building these does not touch the item,
        /// so the caller decides when the text is applied.
        /// </summary>
        internal sealed class CanvasMenuTextChange
        {
            internal CanvasMenuTextChange (ToolStripMenuItem item, string text)
            {
                Item = item;
                Text = text;
            }

            internal ToolStripMenuItem Item { get; }

            internal string Text { get; }
        }

        /// <summary>
        /// One radial tooltip, identified by both its English title and its English description
        /// together.
        /// </summary>
        private sealed class RadialTooltipSpec
        {
            internal RadialTooltipSpec (
                string englishTitle,
                string englishDescription,
                string chineseTitle,
                string chineseDescription)
            {
                EnglishTitle = englishTitle;
                EnglishDescription = englishDescription;
                ChineseTitle = chineseTitle;
                ChineseDescription = chineseDescription;
            }

            internal string EnglishTitle { get; }

            internal string EnglishDescription { get; }

            internal string ChineseTitle { get; }

            internal string ChineseDescription { get; }
        }

        /// <summary>
        /// One expected position in the canvas menu; separators carry null titles and are checked
        /// only by type, and the private constructor leaves the two factories as the only way to
        /// create slots.
        /// </summary>
        private sealed class CanvasMenuSlot
        {
            private CanvasMenuSlot (bool isSeparator, string englishTitle, string chineseTitle)
            {
                IsSeparator = isSeparator;
                EnglishTitle = englishTitle;
                ChineseTitle = chineseTitle;
            }

            internal bool IsSeparator { get; }

            internal string EnglishTitle { get; }

            internal string ChineseTitle { get; }

            internal static CanvasMenuSlot Command (string englishTitle, string chineseTitle)
            {
                return new CanvasMenuSlot(false, englishTitle, chineseTitle);
            }

            internal static CanvasMenuSlot Separator ()
            {
                return new CanvasMenuSlot(true, null, null);
            }
        }

        /// <summary>
        /// Searched linearly and the first entry whose title and description both match wins, so
        /// each English pair should stay distinct.
        /// </summary>
        private static readonly RadialTooltipSpec[] RadialTooltipSpecs = new RadialTooltipSpec[]
        {
            new RadialTooltipSpec(
                "Enable Preview",
                "Enable preview for all selected objects",
                "开启预览",
                "为所有已选对象开启预览"),
            new RadialTooltipSpec(
                "Disable Preview",
                "Disable preview for all selected objects",
                "关闭预览",
                "为所有已选对象关闭预览"),
            new RadialTooltipSpec(
                "Enable",
                "Enable all selected objects",
                "启用",
                "启用所有已选对象"),
            new RadialTooltipSpec(
                "Disable",
                "Disable all selected objects",
                "禁用",
                "禁用所有已选对象"),
            new RadialTooltipSpec(
                "Bake",
                "Bake geometry in all selected objects",
                "烘焙",
                "将所有已选对象的几何体烘焙到 Rhino"),
            new RadialTooltipSpec(
                "Zoom",
                "Zoom to preview geometry of all selected objects",
                "缩放定位",
                "缩放至所有已选对象的预览几何体"),
            new RadialTooltipSpec(
                "Group",
                "Create a group containing all selected objects",
                "成组",
                "为所有已选对象创建一个组"),
            new RadialTooltipSpec(
                "Cluster",
                "Convert all selected objects into a cluster",
                "群集",
                "将所有已选对象转换为群集"),
            new RadialTooltipSpec(
                "Find",
                "Search the document for components and parameters",
                "查找",
                "在当前文档中查找组件和参数"),
            new RadialTooltipSpec(
                "Navigate",
                "Navigate the document using a scaled down map",
                "导航",
                "使用缩略图导航当前文档"),
            new RadialTooltipSpec(
                "Disable Solver",
                "Disable the global Grasshopper solver",
                "禁用求解器",
                "禁用 Grasshopper 全局求解器"),
            new RadialTooltipSpec(
                "Enable Solver",
                "Enable the global Grasshopper solver",
                "启用求解器",
                "启用 Grasshopper 全局求解器"),
            new RadialTooltipSpec(
                "Recompute",
                "Force all objects in the document to recompute",
                "重新计算",
                "强制重新计算文档中的所有对象"),
            new RadialTooltipSpec(
                "Preferences",
                "Show the Grasshopper preferences window",
                "首选项",
                "打开 Grasshopper 首选项窗口"),
        };

        /// <summary>
        /// Expected menu layout, index by index: 17 entries, 13 commands and 4 separators. Changing
        /// the number of commands also requires changing the capacity of 13 and the count check of
        /// 13 in TryGetBlankCanvasMenuChanges.
        /// </summary>
        private static readonly CanvasMenuSlot[] CanvasMenuSlots = new CanvasMenuSlot[]
        {
            CanvasMenuSlot.Command("Preview On", "开启预览"),
            CanvasMenuSlot.Command("Preview Off", "关闭预览"),
            CanvasMenuSlot.Command("Enable", "启用"),
            CanvasMenuSlot.Command("Disable", "禁用"),
            CanvasMenuSlot.Separator(),
            CanvasMenuSlot.Command("Bake", "烘焙"),
            CanvasMenuSlot.Command("Zoom", "缩放定位"),
            CanvasMenuSlot.Separator(),
            CanvasMenuSlot.Command("Group", "成组"),
            CanvasMenuSlot.Command("Cluster", "群集"),
            CanvasMenuSlot.Separator(),
            CanvasMenuSlot.Command("Recompute", "重新计算"),
            CanvasMenuSlot.Command("Lock Solver", "锁定求解器"),
            CanvasMenuSlot.Separator(),
            CanvasMenuSlot.Command("Preferences…", "首选项…"),
            CanvasMenuSlot.Command("Navigate", "导航"),
            CanvasMenuSlot.Command("Find", "查找"),
        };

        /// <summary>
        /// Returns true only when args.Title and args.Text were rewritten; every false return
        /// leaves args unchanged.
        /// </summary>
        internal static bool TryTranslateRadialTooltip (
            GH_Canvas canvas,
            GH_TooltipDisplayEventArgs args,
            LocalizationMode mode)
        {
            if (canvas == null || args == null || mode == LocalizationMode.Off)
            {
                return false;
            }

            // The tooltip is handled only while the active interaction is exactly the radial menu
            // type from the Grasshopper assembly; subclasses are rejected.
            IGH_MouseInteraction interaction = canvas.ActiveInteraction;
            if (interaction == null ||
                interaction.GetType() != typeof(GH_RadialMenuInteraction) ||
                interaction.GetType().Assembly != typeof(GH_Canvas).Assembly)
            {
                return false;
            }

            RadialTooltipSpec spec = null;
            // Both strings must match, so for example a "Zoom" title with any other description is
            // not rewritten.
            for (int i = 0; i < RadialTooltipSpecs.Length; i++)
            {
                RadialTooltipSpec candidate = RadialTooltipSpecs[i];
                if (string.Equals(args.Title, candidate.EnglishTitle, StringComparison.Ordinal) &&
                    string.Equals(args.Text, candidate.EnglishDescription, StringComparison.Ordinal))
                {
                    spec = candidate;
                    break;
                }
            }

            if (spec == null)
            {
                return false;
            }

            // In Bilingual mode the Enable Preview entry becomes "开启预览 · Enable Preview"; in any
            // other mode except Off it becomes "开启预览" alone.
            args.Title = Compose(spec.ChineseTitle, spec.EnglishTitle, mode);
            args.Text = ComposeDescription(
                spec.ChineseDescription,
                spec.EnglishDescription,
                mode);
            return true;
        }

        /// <summary>
        /// On false, changes is null and no item has been modified; on true, it holds exactly 13
        /// changes, one per command slot in menu order.
        /// </summary>
        internal static bool TryGetBlankCanvasMenuChanges (
            GH_Canvas canvas,
            ContextMenuStrip menu,
            LocalizationMode mode,
            out List<CanvasMenuTextChange> changes)
        {
            changes = null;
            // SourceControl must be this same canvas object, and the item count must equal the
            // slot count, so a menu with added or removed items is not treated as the canvas menu.
            if (canvas == null ||
                menu == null ||
                mode == LocalizationMode.Off ||
                menu.GetType().Assembly != typeof(GH_Canvas).Assembly ||
                !string.Equals(
                    menu.GetType().FullName,
                    CanvasMenuTypeName,
                    StringComparison.Ordinal) ||
                !object.ReferenceEquals(menu.SourceControl, canvas) ||
                menu.Items.Count != CanvasMenuSlots.Length)
            {
                return false;
            }

            // The capacity equals the number of command slots in CanvasMenuSlots.
            var result = new List<CanvasMenuTextChange>(13);
            for (int i = 0; i < CanvasMenuSlots.Length; i++)
            {
                CanvasMenuSlot slot = CanvasMenuSlots[i];
                ToolStripItem item = menu.Items[i];
                if (slot.IsSeparator)
                {
                    // The exact type is required; a separator subclass or any other item at a
                    // separator index rejects the whole menu.
                    if (item == null || item.GetType() != typeof(ToolStripSeparator))
                    {
                        return false;
                    }
                    continue;
                }

                var menuItem = item as ToolStripMenuItem;
                // Items with submenus or of a subclass type are rejected. The text must still be
                // the English title, so a menu whose items already carry translated text fails
                // here and is not processed again.
                if (menuItem == null ||
                    menuItem.GetType() != typeof(ToolStripMenuItem) ||
                    menuItem.HasDropDownItems ||
                    !string.Equals(menuItem.Text, slot.EnglishTitle, StringComparison.Ordinal))
                {
                    return false;
                }

                // The list is only returned after every slot has matched; any single mismatch
                // returns false before this, so a partial set of changes is never handed out.
                result.Add(new CanvasMenuTextChange(
                    menuItem,
                    Compose(slot.ChineseTitle, slot.EnglishTitle, mode)));
            }

            // Exactly 17 slots = 13 native commands + 4 separators.
            if (result.Count != 13)
            {
                return false;
            }

            changes = result;
            return true;
        }

        /// <summary>
        /// Every mode other than Bilingual returns the Chinese text alone; both public methods have
        /// already returned false for Off before they reach this.
        /// </summary>
        private static string Compose (
            string chinese,
            string english,
            LocalizationMode mode)
        {
            if (mode != LocalizationMode.Bilingual)
            {
                return chinese;
            }
            return chinese + " · " + english;
        }

        /// <summary>
        /// In Bilingual mode a blank line separates the two texts and the English part follows a
        /// "英文：" label. For the Bake entry this gives "将所有已选对象的几何体烘焙到 Rhino", a blank line, then
        /// "英文：Bake geometry in all selected objects". The \r\n pairs produce that blank line
        /// between them.
        /// </summary>
        private static string ComposeDescription (
            string chinese,
            string english,
            LocalizationMode mode)
        {
            if (mode != LocalizationMode.Bilingual)
            {
                return chinese;
            }
            return chinese + "\r\n\r\n英文：" + english;
        }
    }
}
