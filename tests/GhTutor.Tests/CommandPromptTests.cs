/*
 * Drives Grasshopper's command-line prompts through the stub getters, which write to Console.Out
 * and read Console.In. CommandLine swaps both streams so a test can type a reply and read back
 * what was shown, and Click feeds a context-menu click through it. The first three tests switch
 * CommandPromptBridge between modes and check the prompt text, the point that was set, and the
 * effect of Restore and of a withdrawn authorization. Each of the three ends in Restore, so later
 * tests start from English prompts. The last two open an editor session on the UI thread and check
 * that the runtime-message and group menus come out translated.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino.Input.Custom;
using Xunit;

namespace Elrivia.GhTutor.Tests
{
    /// <summary>
    /// The prompts helper as the authorized attach starts it: CommandPromptBridge.Update loads it
    /// from the plug-in's build folder and hands it the translators; Grasshopper then asks on
    /// Rhino's command line through the patched getters.
    /// </summary>
    public class CommandPromptTests
    {
        /// <summary>
        /// Clicks the item of the object's context menu, with the reply typed on the command
        /// line, and returns what the command line showed.
        /// </summary>
        private static string Click(GH_DocumentObject obj, string item, string reply)
        {
            GH_CanvasMenuStrip menu = new GH_CanvasMenuStrip();
            obj.AppendMenuItems(menu);
            // Every item whose text matches is clicked. A misspelt item clicks nothing and gives
            // an empty string.
            return CommandLine(reply, () => { foreach (ToolStripItem entry in menu.Items) if (entry.Text == item) entry.PerformClick(); });
        }

        /// <summary>
        /// The reply is all the input there is. With "" the first ReadLine gets null, which the
        /// getter takes as cancel, so exactly one prompt line is shown.
        /// </summary>
        private static string CommandLine(string reply, Action ask)
        {
            TextReader input = Console.In;
            TextWriter output = Console.Out;
            StringWriter shown = new StringWriter();
            Console.SetIn(new StringReader(reply));
            Console.SetOut(shown);
            // The finally puts the real console back even when the click throws, so a failed test
            // does not leave later output captured.
            try { ask(); }
            finally { Console.SetIn(input); Console.SetOut(output); }
            // Console.WriteLine ends lines with "\r\n" on Windows, and dropping "\r" lets the
            // expected text use "\n" alone.
            return shown.ToString().Replace("\r", "");
        }

        [Fact]
        public void PointLocationPromptFollowsTheMode()
        {
            using (new TestHome())
            {
                Param_Point point = new Param_Point();
                try
                {
                    // Update runs inside CommandLine so anything it writes is captured, and the
                    // check is that the Chinese notice that prompt translation is off does not
                    // appear.
                    string chinese = CommandLine("", () => CommandPromptBridge.Update(LocalizationMode.Chinese, () => true));
                    Assert.DoesNotContain("命令提示汉化未启用", chinese);
                    Assert.Equal("请指定点的位置:\n", Click(point, "Set one Point", ""));
                    CommandPromptBridge.Update(LocalizationMode.Bilingual, () => true);
                    // Bilingual mode shows the Chinese prompt, then " · ", then the English. The
                    // reply "1,2,3" parses as a point instead of cancelling.
                    Assert.Equal("请指定点的位置 · Point location:\n", Click(point, "Set one Point", "1,2,3\n"));
                    // The Z of 3 from the typed "1,2,3" shows that the answer reached the
                    // parameter's persistent data.
                    Assert.Equal(3.0, point.PersistentData[0].Value.Z);
                    CommandPromptBridge.Update(LocalizationMode.English, () => true);
                    Assert.Equal("Point location:\n", Click(point, "Set one Point", ""));
                    CommandPromptBridge.Update(LocalizationMode.Chinese, () => true);
                    CommandPromptBridge.Restore();
                    // Restore undoes the patch even while the last mode set was Chinese, so the
                    // prompt is English again.
                    Assert.Equal("Point location:\n", Click(point, "Set one Point", ""));
                }
                finally { CommandPromptBridge.Restore(); }
            }
        }

        [Fact]
        public void WithdrawnAuthorizationLeavesTheEnglish()
        {
            using (new TestHome())
            {
                bool authorized = true;
                try
                {
                    CommandPromptBridge.Update(LocalizationMode.Chinese, () => authorized);
                    // The delegate is read when a prompt is asked, not only at Update, so turning
                    // it false afterwards already brings back the English.
                    authorized = false;
                    Assert.Equal("Point location:\n", Click(new Param_Point(), "Set one Point", ""));
                }
                finally { CommandPromptBridge.Restore(); }
            }
        }

        [Fact]
        public void OptionValueAndDefaultHintTranslateByTheirRules()
        {
            using (new TestHome())
            {
                try
                {
                    // Ask matches the reply against each option's stored name, ignoring case. The
                    // Chinese reply is taken as the Mode option, the prompt is asked again with
                    // the other mode, and then the input runs out and cancels.
                    CommandPromptBridge.Update(LocalizationMode.Bilingual, () => true);
                    // Choosing the Mode option switches the curve prompt from referencing to copying.
                    Assert.Equal("请选择要引用的曲线或边缘 · Curve or Edge to reference ( 模式=引用 ):\n" +
                                 "请选择要复制的曲线或边缘 · Curve or Edge to copy ( 模式=复制 ):\n",
                        Click(new Param_Curve(), "Set one Curve", "模式\n"));
                    // Only "Active View" is a translated default hint.
                    Assert.Equal("请指定点的位置 · Point location <当前视图 · Active View> ( Type=Copy ):\n", CommandLine("", () =>
                    {
                        using (GetPoint getter = new GetPoint())
                        {
                            getter.SetCommandPrompt("Point location");
                            getter.SetCommandPromptDefault("Active View");
                            // The option name and value have no translation and are shown as
                            // given.
                            getter.AddOption("Type", "Copy");
                            getter.Get();
                        }
                    }));
                }
                finally { CommandPromptBridge.Restore(); }
            }
        }

        [Fact]
        public void RuntimeMessageSubmenuPassesThroughTheTranslator()
        {
            // The editor opens and the canvas attaches behind the licence check, which starts the
            // bridge with the translators.
            RuntimeJobsTests.OnUi(() =>
            {
                // The settings server outlives a test; the stored mode is Chinese.
                Grasshopper.Instances.Settings.SetValue("Elrivia.GhTutor.Mode", (int)LocalizationMode.Chinese);
                using (var session = new RuntimeJobsTests.Session(true))
                {
                    // A warning text with no row in the message table is added so that the text
                    // and the tooltip can be told apart.
                    session.Addition.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Careful");
                    GH_CanvasMenuStrip menu = new GH_CanvasMenuStrip();
                    session.Addition.AppendMenuItems(menu);
                    ToolStripMenuItem warnings = menu.Items.OfType<ToolStripMenuItem>().First(item => item.Text == "Runtime warnings");
                    // The message itself stays English because the table has no row for it, while
                    // the tooltip next is translated.
                    Assert.Equal("1. Careful", warnings.DropDownItems[0].Text);
                    Assert.Equal("点击复制警告消息。", warnings.DropDownItems[0].ToolTipText);
                }
            });
        }

        [Fact]
        public void GroupMenuPassesThroughTheTranslator()
        {
            RuntimeJobsTests.OnUi(() =>
            {
                Grasshopper.Instances.Settings.SetValue("Elrivia.GhTutor.Mode", (int)LocalizationMode.Chinese);
                // The group menu is translated only with this setting on, and like the mode it
                // persists into later tests.
                Grasshopper.Instances.Settings.SetValue("Elrivia.GhTutor.LocalizeContextMenus", true);
                using (var session = new RuntimeJobsTests.Session(true))
                {
                    GH_Group group = new GH_Group();
                    group.AddObject(session.Addition.InstanceGuid);
                    session.Document.AddObject(group, false);
                    // Lays the group out around its member so that Bounds, from which the click
                    // point below is taken, is in place.
                    group.Attributes.PerformLayout();
                    // A right click on the group's title strip.
                    ContextMenuStrip menu = RuntimeJobsTests.RightClick(session.Editor.Canvas, new System.Drawing.PointF(group.Attributes.Bounds.Left + 4, group.Attributes.Bounds.Top + 4));
                    // A visible menu shows that the click opened the group's own menu.
                    Assert.True(menu.Visible);
                    // Only ToolStripMenuItems are compared, so separators don't count, and the
                    // three translated items must come in this order.
                    Assert.Equal(new[] { "全选组内对象", "添加到群组", "从群组移除" }, menu.Items.OfType<ToolStripMenuItem>().Select(item => item.Text));
                    // The menu is closed before the static field is cleared, so the reset does not
                    // happen while the menu is still open.
                    menu.Close();
                    // The runtime remembers the last clicked object for its help item; later tests start from none.
                    typeof(LocalizationRuntime).GetField("_lastContextObject", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                }
            });
        }
    }
}
