/*
 * Runs the plug-in's load and editor jobs end to end on a dedicated STA thread with a message
 * loop, as the host runs them. OnUi marshals each test body to that thread inside a TestHome scope
 * and rethrows any failure on the calling thread. Session runs PriorityLoad and opens the document
 * editor on a document holding one Addition. For authorized runs it also calls the authorized
 * canvas attach, and its Dispose closes every open form. Helpers feed raw window messages to
 * controls, pump the loop until a condition holds, close modal dialogs on a timer, and read
 * private host fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Elrivia.GhTutor;
using Elrivia.GhTutor.Licensing;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Special;
using Rhino;
using Xunit;

/// <summary>
/// The plug-in's jobs as the host joins them: PriorityLoad, then the editor opening on a document.
/// Every job runs on one UI thread with a message loop, as in the host, so that
/// RhinoApp.InvokeOnUiThread reaches it. Jobs behind the licence check start there by calling the
/// authorized attach; none installs a licence.
/// </summary>
public class RuntimeJobsTests
{
    /// <summary>
    /// The name of the plug-in's root item in the editor's main menu strip, read by Root.
    /// </summary>
    private const string MenuName = "ElriviaGhTutorMenu";
    /// <summary>
    /// Started once, when the class is first used, and shared by every test; OnUi invokes through
    /// this control's handle.
    /// </summary>
    private static readonly Control Ui = StartUiThread();

    [Fact]
    public void LoadKeepsEditorEnglishWithActivationMenu()
    {
        OnUi(() =>
        {
            using (var session = new Session(false))
            {
                // The catalog these tests load has 17 entries; the status dialogs checked later
                // report the same count.
                Assert.Equal(17, LocalizationRuntime.Catalog.EntryCount);
                ToolStripMenuItem root = Root(session.Editor);
                Assert.Equal("ActivationOnly", root.Tag);
                // Without a licence, the root text ends with a pending-authorization marker and
                // the File menu keeps its English text.
                Assert.EndsWith("（待授权）", root.Text);
                Assert.Equal("&File", session.Editor.MainMenuStrip.Items["mnuFile"].Text);
                Assert.False(LocalizationRuntime.IsCanvasAuthorized);
            }
        });
    }

    [Fact]
    public void WithoutLicenceActivationFormRefusesCodeCopiesRequestAndShowsAbout()
    {
        OnUi(() =>
        {
            using (var session = new Session(false))
            {
                // Pump waits up to ten seconds for the activation form to open, since it may
                // appear only after queued work has run.
                Assert.True(Pump(() => OpenForm<ActivationForm>() != null));
                ActivationForm form = OpenForm<ActivationForm>();
                // An invalid code: the form reports a failure in its status label and stays open,
                // and the root menu stays activation-only.
                form.Controls.Find("LicenseCode", true)[0].Text = "not-a-licence";
                ((Button)form.Controls.Find("Activate", true)[0]).PerformClick();
                Assert.StartsWith("授权码未通过：", form.Controls.Find("Status", true)[0].Text);
                Assert.True(form.Visible);
                Assert.Equal("ActivationOnly", Root(session.Editor).Tag);

                // The copy and about items open modal message windows. Dismissing closes them and
                // returns what they said, and the clipboard must then hold this machine's request
                // code.
                Dismissing(() => Item(Root(session.Editor), "复制本机申请码").PerformClick());
                Assert.Equal(ActivationService.GetMachineRequestCode(), Clipboard.GetText());
                // The about entry must come from an AboutForm and contain the current version.
                Assert.Contains(Dismissing(() => Item(Root(session.Editor), "关于林老师").PerformClick()),
                    text => text.StartsWith("AboutForm") && text.Contains(Branding.Version));
            }
        });
    }

    /// <summary>
    /// Authorized mode items change the names painted on the canvas, the main menu and the
    /// tooltips, and store the chosen mode in the host settings.
    /// </summary>
    [Fact]
    public void AuthorizedModesChangeLabelsMenuAndTooltipsAndPersist()
    {
        OnUi(() =>
        {
            using (var session = new Session(true))
            {
                ToolStripMenuItem root = Root(session.Editor);
                Assert.Equal("Authorized", root.Tag);
                string painted = null;
                // Reads the component's name in the middle of a canvas paint, after the objects
                // are drawn, to see which name the canvas painted.
                session.Editor.Canvas.CanvasPostPaintObjects += canvas => painted = session.Addition.Name;

                Item(root, "中文优先").PerformClick();
                session.Editor.Canvas.Refresh();
                // During the paint the name is Chinese, and afterwards it is the English name
                // again: the object is renamed only for the paint.
                Assert.Equal("加法", painted);
                Assert.Equal("Addition", session.Addition.Name);
                Assert.Equal("文件(&F)", session.Editor.MainMenuStrip.Items["mnuFile"].Text);
                Assert.Equal("加法", Tooltip(session).Title);

                Item(root, "中英双语（推荐）").PerformClick();
                session.Editor.Canvas.Refresh();
                // On the canvas, Bilingual puts the English first and the Chinese on a second
                // line, the reverse of the menu and tooltip order.
                Assert.Equal("Addition\r\n加法", painted);
                Assert.Equal("文件 · &File", session.Editor.MainMenuStrip.Items["mnuFile"].Text);
                Assert.Equal("加法 · Addition (A+B)", Tooltip(session).Title);
                // The mode is saved as its integer value under the plug-in's settings key; -1 is
                // only the fallback when the key is missing.
                Assert.Equal((int)LocalizationMode.Bilingual, Instances.Settings.GetValue("Elrivia.GhTutor.Mode", -1));

                Item(root, "英文原版").PerformClick();
                session.Editor.Canvas.Refresh();
                Assert.Equal("Addition", painted);
                Assert.Equal("&File", session.Editor.MainMenuStrip.Items["mnuFile"].Text);
                Assert.Equal("Addition (A+B)", Tooltip(session).Title);
                Assert.Equal((int)LocalizationMode.English, Instances.Settings.GetValue("Elrivia.GhTutor.Mode", -1));
            }
        });
    }

    [Fact]
    public void AuthorizedHelpAliasesStatusAndToggles()
    {
        OnUi(() =>
        {
            // The Addition's GUID is read before the session starts, so the alias check after
            // Dispose can still use it.
            Guid addition = new Component_Addition().ComponentGuid;
            using (var session = new Session(true))
            {
                ToolStripMenuItem root = Root(session.Editor);
                Item(root, "中文优先").PerformClick();
                // The current-component help item acts on the selected object.
                session.Document.Select(session.Addition, false);
                Item(root, "当前电池中文说明").PerformClick();
                HelpForm help = OpenForm<HelpForm>();
                Assert.Equal("加法", help.Controls["Title"].Text);
                Assert.Contains("第一个加数", help.Controls["Body"].Text);
                // A component that is not in the catalog shows its own name and a not-in-catalog
                // message in the same help window.
                LocalizationRuntime.ShowHelp(new UnknownComponent(), false);
                Assert.Equal("Unknown", help.Controls["Title"].Text);
                Assert.Contains("中文词库未收录", help.Controls["Body"].Text);

                // While the session lives, both Chinese aliases resolve to Addition. The last
                // assert, after Dispose, shows that they are removed again.
                Assert.Contains(addition, Instances.ComponentServer.AliasTargets("加法"));
                Assert.Contains(addition, Instances.ComponentServer.AliasTargets("求和"));
                // The status and diagnostics items show modal dialogs that report the 17 catalog
                // entries.
                Assert.Contains(Dismissing(() => Item(root, "词库状态（本地安全）").PerformClick()), text => text.Contains("词条总数：17"));
                Assert.Contains(Dismissing(() => Item(root, "兼容性诊断").PerformClick()), text => text.Contains("词库条目: 17"));

                var toggles = new Dictionary<string, Func<bool>>
                {
                    { "中文优先时标题同时显示英文", () => LocalizationRuntime.ShowEnglishTitleInChineseMode },
                    { "右键自动显示中文说明", () => LocalizationRuntime.ShowHelpOnRightClick },
                    { "汉化电池右键菜单与帮助", () => LocalizationRuntime.LocalizeContextMenus },
                    { "汉化工具栏展开面板", () => LocalizationRuntime.LocalizeRibbonFlyouts },
                    { "显示画布品牌角标", () => LocalizationRuntime.ShowBrandBadge }
                };
                // Each toggle item flips its setting once, and the item's check mark then shows
                // the new value.
                foreach (var toggle in toggles)
                {
                    bool before = toggle.Value();
                    Item(root, toggle.Key).PerformClick();
                    Assert.NotEqual(before, toggle.Value());
                    Assert.Equal(!before, Item(root, toggle.Key).Checked);
                }

                // The learning library is a separate top-level menu; its open item shows a form
                // that is found by its type name.
                var library = (ToolStripMenuItem)session.Editor.MainMenuStrip.Items["ElriviaGhTutorLearningLibrary"];
                Item(library, "打开 GH 学习库…").PerformClick();
                Assert.Contains(Application.OpenForms.Cast<Form>(), form => form.GetType().Name == "LibraryForm");
            }
            // Once the session is disposed, the alias no longer resolves to Addition, so detaching
            // undoes the registration.
            Assert.DoesNotContain(addition, Instances.ComponentServer.AliasTargets("加法"));
        });
    }

    /// <summary>
    /// Opens Preferences and Document Properties from the File menu in Chinese, then follows both
    /// open dialogs through Bilingual and English.
    /// </summary>
    [Fact]
    public void AuthorizedPreferencesAndDocumentPropertiesFromFileMenuFollowTheMode()
    {
        OnUi(() =>
        {
            using (var session = new Session(true))
            {
                ToolStripMenuItem root = Root(session.Editor);
                var file = (ToolStripMenuItem)session.Editor.MainMenuStrip.Items["mnuFile"];
                // The file path gives the properties title its file name, Wall.gh.
                session.Document.FilePath = Path.Combine(Path.GetTempPath(), "Wall.gh");
                Item(root, "中文优先").PerformClick();
                file.DropDownItems["mnuPreferences"].PerformClick();
                file.DropDownItems["mnuDocumentProperties"].PerformClick();
                GH_SettingsGUI settings = OpenForm<GH_SettingsGUI>();
                GH_DocumentPropertiesEditor properties = OpenForm<GH_DocumentPropertiesEditor>();
                // The Show Messages checkbox sits inside a nested settings control, so it is
                // searched for among all descendants.
                Control show = Descendants(settings).OfType<Grasshopper.GUI.SettingsControls.GH_MessageWidgetFrontEnd>().Single().Controls["checkShow"];
                Control description = properties.Controls["Label2"], ok = properties.Controls["btnOK"];
                // The Solver category's name box, read from the dialog's private category list,
                // tells where its name is painted.
                Rectangle solver = NameBox(settings, "Solver");
                Assert.Equal("Grasshopper 设置", settings.Text);
                Assert.Contains(Descendants(settings), control => control is GroupBox && control.Text == "消息");
                Assert.Equal("显示消息小工具", show.Text);
                Assert.Equal("文档属性：Wall.gh", properties.Text);
                Assert.Equal("说明", description.Text);
                Assert.Equal("确定", ok.Text);
                // The categories panel is painted and cut to that box. It must match the Chinese
                // name drawn with DrawString in the dialog's font and colour.
                using (Bitmap painted = PaintCategories(settings, solver), expected = ExpectedCategory(settings, solver, "求解器"))
                    Assert.True(DialogUiTranslatorTests.SamePixels(painted, expected));

                Item(root, "中英双语（推荐）").PerformClick();
                Assert.Equal("Grasshopper 设置 · Grasshopper Settings", settings.Text);
                Assert.Equal("显示消息小工具 · Show Messages widget", show.Text);
                Assert.Equal("说明 · Description", description.Text);
                using (Bitmap painted = PaintCategories(settings, solver), expected = ExpectedCategory(settings, solver, "求解器 · Solver"))
                    Assert.True(DialogUiTranslatorTests.SamePixels(painted, expected));

                Item(root, "英文原版").PerformClick();
                Assert.Equal("Grasshopper Settings", settings.Text);
                Assert.Contains(Descendants(settings), control => control is GroupBox && control.Text == "Messages");
                Assert.Equal("Show Messages widget", show.Text);
                Assert.Equal("Properties for Wall.gh", properties.Text);
                Assert.Equal("Description", description.Text);
                Assert.Equal("OK", ok.Text);
                // A second window, opened in English, paints the host's own category names.
                file.DropDownItems["mnuPreferences"].PerformClick();
                // The new window is the settings dialog that is not the translated one; Single
                // fails if there is none or more than one.
                GH_SettingsGUI english = Application.OpenForms.OfType<GH_SettingsGUI>().Single(form => form != settings);
                // Whole panels are compared: the window that was translated and then set back to
                // English paints exactly like a fresh English one.
                using (Bitmap painted = PaintCategories(settings, Rectangle.Empty), expected = PaintCategories(english, Rectangle.Empty))
                    Assert.True(DialogUiTranslatorTests.SamePixels(painted, expected));
            }
        });
    }

    /// <summary>
    /// Checks the context menus of a component, a slider and a port in every mode. Each row of
    /// expected holds the mode item, then the texts found at fixed menu positions.
    /// </summary>
    [Fact]
    public void AuthorizedObjectMenusFollowTheMode()
    {
        OnUi(() =>
        {
            // Turns the context-menu option on before the session starts.
            Instances.Settings.SetValue("Elrivia.GhTutor.LocalizeContextMenus", true);
            using (var session = new Session(true))
            {
                var slider = new GH_NumberSlider();
                var line = new Component_Line();
                slider.Attributes.Pivot = new PointF(60, 200);
                line.Attributes.Pivot = new PointF(300, 200);
                session.Document.AddObject(slider, false);
                session.Document.AddObject(line, false);
                // The warning gives the component's menu its runtime-warnings entry.
                session.Addition.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Careful");
                // Columns: 0 the mode item, 1 preview, 2 runtime warnings, 3 slider type, 4 its
                // first choice, 5 edit, 6 the value editor's set button, 7 the name editor's
                // default nickname, 8 the last item of a port's menu.
                var expected = new[]
                {
                    new[] { "中文优先", "预览", "运行警告", "滑块类型", "浮点数", "编辑…", "设置数值", "加法", "设置一个点" },
                    new[] { "中英双语（推荐）", "预览 · Preview", "运行警告 · Runtime warnings", "滑块类型 · Slider type", "浮点数 · Floating point", "编辑… · Edit…", "设置数值 · Set value", "加法 · A+B", "设置一个点 · Set one Point" },
                    new[] { "英文原版", "Preview", "Runtime warnings", "Slider type", "Floating point", "Edit…", "Set value", "A+B", "Set one Point" }
                };
                foreach (string[] texts in expected)
                {
                    Item(Root(session.Editor), texts[0]).PerformClick();
                    ContextMenuStrip menu = RightClick(session.Editor.Canvas, session.Addition);
                    // The name editor shows the default nickname in the mode; the object keeps its own.
                    Assert.Equal(texts[7], menu.Items[0].Text);
                    Assert.Equal("A+B", session.Addition.NickName);
                    Assert.Equal(texts[1], menu.Items[2].Text);
                    Assert.Contains(menu.Items.OfType<ToolStripMenuItem>(), item => item.Text == texts[2]);
                    menu.Close();
                    menu = RightClick(session.Editor.Canvas, slider);
                    var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
                    // In the slider's menu, the type item is third from the end, the edit item
                    // second from the end and the values menu last; the editor is hosted inside
                    // the values submenu.
                    ToolStripMenuItem type = items[items.Count - 3], values = items[items.Count - 1];
                    Assert.Equal(new[] { texts[3], texts[4], texts[5] }, new[] { type.Text, type.DropDownItems[0].Text, items[items.Count - 2].Text });
                    Control editor = ((ToolStripControlHost)values.DropDownItems[0]).Control;
                    Assert.Equal(texts[6], editor.Controls["_set"].Text);
                    menu.Close();
                    // A port's menu is the parameter's, found through its name editor.
                    menu = RightClick(session.Editor.Canvas, line.Params.Input[0]);
                    Assert.Equal(texts[8], menu.Items[menu.Items.Count - 1].Text);
                    menu.Close();
                }
            }
        });
    }

    /// <summary>
    /// Right-clicks empty canvas in Chinese mode, checks the first four items and the preferences
    /// item, then the radial menu's tooltip.
    /// </summary>
    [Fact]
    public void AuthorizedEmptyCanvasMenuAndRadialTooltipAreChinese()
    {
        OnUi(() =>
        {
            Instances.Settings.SetValue("Elrivia.GhTutor.LocalizeContextMenus", true);
            using (var session = new Session(true))
            {
                Item(Root(session.Editor), "中文优先").PerformClick();
                GH_Canvas canvas = session.Editor.Canvas;
                // A point away from the Addition, whose pivot is at (60, 60).
                ContextMenuStrip menu = RightClick(canvas, new PointF(500, 320));
                Assert.Equal(new[] { "开启预览", "关闭预览", "启用", "禁用" }, menu.Items.Cast<ToolStripItem>().Take(4).Select(item => item.Text));
                // Index 14 is where the preferences item sits in this menu.
                Assert.Equal("首选项…", menu.Items[14].Text);
                // Hovering the radial menu's first item, "Enable Preview", shows its tooltip.
                Rectangle first = (Rectangle)canvas.ActiveInteraction.GetType().GetMethod("ItemBox", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(canvas.ActiveInteraction, new object[] { 0 });
                // A mouse move to 4 pixels inside the first item's box, which the radial menu
                // takes as hovering over that item.
                WndProc(canvas, 0x0200, 0, new PointF(first.X + 4, first.Y + 4));
                // The canvas tooltip and its WinForms ToolTip are private fields. The title is
                // polled, since later messages set it.
                var tooltip = (GH_TooltipComponent)typeof(GH_Canvas).GetField("_Tooltip", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(canvas);
                var tip = (ToolTip)typeof(GH_TooltipComponent).GetField("_tip", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(tooltip);
                Assert.True(Pump(() => tip.ToolTipTitle == "开启预览"));
                menu.Close();
                // Closing the menu also ends the radial interaction.
                Assert.Null(canvas.ActiveInteraction);
            }
        });
    }

    /// <summary>
    /// Panels paint a Chinese placeholder hint when empty and a translated line description when
    /// fed data, both read during a real canvas paint.
    /// </summary>
    [Fact]
    public void AuthorizedPanelsPaintTheirNoteAndDataInTheMode()
    {
        OnUi(() =>
        {
            using (var session = new Session(true))
            {
                var note = new GH_Panel();
                var line = new Component_Line();
                var fed = new GH_Panel();
                note.Attributes.Pivot = new PointF(300, 60);
                line.Attributes.Pivot = new PointF(60, 200);
                fed.Attributes.Pivot = new PointF(300, 200);
                // The fed panel takes the line component's output.
                fed.AddSource(line.Params.Output[0]);
                foreach (IGH_DocumentObject obj in new IGH_DocumentObject[] { note, line, fed }) session.Document.AddObject(obj, false);
                ((Grasshopper.Kernel.Parameters.Param_Point)line.Params.Input[0]).PersistentData.Add(new Grasshopper.Kernel.Types.GH_Point(new Rhino.Geometry.Point3d(0, 0, 0)));
                ((Grasshopper.Kernel.Parameters.Param_Point)line.Params.Input[1]).PersistentData.Add(new Grasshopper.Kernel.Types.GH_Point(new Rhino.Geometry.Point3d(3, 4, 0)));
                // The solution builds the line from (0,0,0) to (3,4,0), of length 5 by the 3-4-5
                // triangle, and the fed panel shows that as its only line.
                session.Document.NewSolution(true);
                ToolStripMenuItem root = Root(session.Editor);
                Item(root, "中文优先").PerformClick();
                // An empty panel paints a Chinese edit hint in Chinese mode and the host's English
                // hint in English mode.
                Assert.Equal(new[] { "双击编辑面板内容…" }, PaintedPanel(session, note));
                Assert.Equal(new[] { "直线 (长度:5)" }, PaintedPanel(session, fed));
                Item(root, "英文原版").PerformClick();
                Assert.Equal(new[] { "Double click to edit panel content…" }, PaintedPanel(session, note));
            }
        });
    }

    /// <summary>
    /// A double click on empty canvas opens the search box; typing a Chinese alias and pressing
    /// Enter places an Addition.
    /// </summary>
    [Fact]
    public void AuthorizedSearchBoxFindsAChineseAlias()
    {
        OnUi(() =>
        {
            using (var session = new Session(true))
            {
                GH_Canvas canvas = session.Editor.Canvas;
                // A double click on empty canvas, as the window system delivers it: down, up, double click, up.
                foreach (int message in new[] { 0x0201, 0x0202, 0x0203, 0x0202 }) WndProc(canvas, message, message == 0x0202 ? 0 : 1, new PointF(400, 300));
                TextBox search = canvas.Controls.OfType<TextBox>().Single();
                search.Text = "相加";
                // 0x0100 with 0x0D is a key-down for Enter, which commits the search and removes
                // the box.
                WndProc(search, 0x0100, 0x0D, PointF.Empty);
                Assert.Empty(canvas.Controls.OfType<TextBox>());
                // Two additions: the one the session placed and the one the search added.
                Assert.Equal(2, session.Document.Objects.OfType<Component_Addition>().Count());
            }
        });
    }

    /// <summary>
    /// The restart item closes the editor and opens a new one on the same document, with the
    /// plug-in menu attached again.
    /// </summary>
    [Fact]
    public void AuthorizedRestartReopensEditorOnSameDocument()
    {
        OnUi(() =>
        {
            using (var session = new Session(true))
            {
                GH_DocumentEditor before = session.Editor;
                Item(Root(before), "重启 GH 界面（保留文档）").PerformClick();
                // The new editor appears only after queued work has run, so the loop is pumped
                // until the editor instance changes.
                Assert.True(Pump(() => Instances.DocumentEditor != null && Instances.DocumentEditor != before));
                Assert.True(before.IsDisposed);
                Assert.Same(session.Document, Instances.DocumentEditor.Canvas.Document);
                Assert.Contains("已重启", GrasshopperUiRestarter.LastStatus);
                Assert.NotNull(Root(Instances.DocumentEditor));
            }
        });
    }

    /// <summary>
    /// An empty file with a legacy localization plug-in's name, placed in the Grasshopper libraries
    /// folder under application data, makes the menu conflict-only and keeps the canvas
    /// unauthorized despite the authorized attach.
    /// </summary>
    [Fact]
    public void LegacyLocalizationPluginGivesConflictMenu()
    {
        OnUi(() =>
        {
            string libraries = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries");
            Directory.CreateDirectory(libraries);
            File.WriteAllText(Path.Combine(libraries, "Glasses.gha"), string.Empty);
            using (var session = new Session(true))
            {
                Assert.Equal("ConflictOnly", Root(session.Editor).Tag);
                Assert.False(LocalizationRuntime.IsCanvasAuthorized);
            }
        });
    }

    /// <summary>
    /// A manifest listing 0.2.24 counts as newer than the current version, and one listing the
    /// current version does not.
    /// </summary>
    [Fact]
    public void UpdateCheckReadsManifestAndTellsNewerFromCurrent()
    {
        using (new TestHome())
        {
            Assert.True(UpdateService.IsNewer(Fetch("0.2.24"), Branding.Version));
            Assert.False(UpdateService.IsNewer(Fetch(Branding.Version), Branding.Version));
        }
    }

    /// <summary>
    /// Builds a manifest JSON with the given version and fetches it through an HttpClient whose
    /// handler answers locally, so no network is used.
    /// </summary>
    private static UpdateManifest Fetch(string version)
    {
        string json = "{\"schemaVersion\":1,\"product\":\"ELRIVIA-GH-TUTOR-RH8\",\"version\":\"" + version +
                      "\",\"downloadPage\":\"https://tutor-downloads.example/plugins/gh-tutor/\",\"notes\":\"n\"}";
        using (var client = new HttpClient(new ManifestHandler(json)))
            return UpdateService.FetchAsync(client, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// A fake transport that checks the request went to the manifest address and answers 200 with
    /// the JSON.
    /// </summary>
    private sealed class ManifestHandler : HttpMessageHandler
    {
        private readonly string _json;
        public ManifestHandler(string json) { _json = json; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Assert.Equal(UpdateService.ManifestUrl, request.RequestUri.ToString());
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_json, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// A component with a fixed GUID and names the catalog does not hold, used for the help
    /// fallback.
    /// </summary>
    public class UnknownComponent : GH_Component
    {
        public UnknownComponent() : base("Unknown", "U", "Not in the catalog", "Maths", "Operators") { }
        public override Guid ComponentGuid { get { return new Guid("03cdf421-4976-45f7-ad89-ded6fc5bdf0c"); } }
        protected override void RegisterInputParams(List<IGH_Param> inputs) { }
        protected override void RegisterOutputParams(List<IGH_Param> outputs) { }
        protected override Grasshopper.Kernel.Types.IGH_Goo[] SolveInstance(Grasshopper.Kernel.Types.IGH_Goo[] inputs) { return null; }
    }

    /// <summary>
    /// PriorityLoad, then the editor opened on a document holding Addition; authorized starts
    /// behind the licence check. Disposing closes every window, which detaches the canvas.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        public readonly GH_Document Document = new GH_Document();
        public readonly Component_Addition Addition = new Component_Addition();
        public readonly GH_DocumentEditor Editor;

        /// <summary>
        /// Creates a component server if there is none, then runs PriorityLoad before the editor
        /// loads, as the host does. It then loads the editor on the document, attaches the
        /// authorized canvas when asked, and shows the editor last.
        /// </summary>
        public Session(bool authorized)
        {
            if (!Instances.IsComponentServer) Instances.ComponentServer = new GH_ComponentServer();
            new ElriviaGhTutorPriority().PriorityLoad();
            Addition.Attributes.Pivot = new PointF(60, 60);
            Document.AddObject(Addition, false);
            Editor = Instances.LoadDocumentEditor(Document);
            if (authorized) LocalizationRuntime.AttachAuthorizedCanvas(Editor.Canvas);
            Editor.Show();
        }

        public void Dispose()
        {
            // Closes the newest form first, then pumps so the close and dispose messages are
            // handled before the next test begins.
            foreach (Form form in Application.OpenForms.Cast<Form>().Reverse().ToList()) form.Close();
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Shows a tooltip over the Addition's centre, with an English title and text, through the
    /// canvas's private tooltip component. It returns the same args, whose Title then holds
    /// whatever the plug-in wrote into it.
    /// </summary>
    private static GH_TooltipDisplayEventArgs Tooltip(Session session)
    {
        RectangleF bounds = session.Addition.Attributes.Bounds;
        var args = new GH_TooltipDisplayEventArgs
        {
            Title = "Addition (A+B)", Text = "Mathematical addition",
            Point = Point.Round(new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2))
        };
        var tooltip = (GH_TooltipComponent)typeof(GH_Canvas).GetField("_Tooltip", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(session.Editor.Canvas);
        tooltip.ShowTooltip(args);
        return args;
    }

    /// <summary>
    /// Walks the settings dialog's private category list and returns the name box of the category
    /// with the given name; throws ArgumentException if none matches.
    /// </summary>
    private static Rectangle NameBox(Form settings, string name)
    {
        var categories = (System.Collections.IEnumerable)settings.GetType().GetField("m_categories", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(settings);
        foreach (object category in categories)
            if ((string)category.GetType().GetProperty("Name").GetValue(category) == name)
                return (Rectangle)category.GetType().GetProperty("NameBox").GetValue(category);
        throw new ArgumentException(name);
    }

    /// <summary>The categories panel as it paints itself, cut to the box (all of it for an empty box).</summary>
    private static Bitmap PaintCategories(Form settings, Rectangle box)
    {
        Control panel = settings.Controls["PanelCategories"];
        if (box.IsEmpty) box = panel.ClientRectangle;
        using (var whole = new Bitmap(panel.Width, panel.Height))
        {
            using (Graphics graphics = Graphics.FromImage(whole))
            {
                graphics.Clear(settings.BackColor);
                // Calls Control.OnPaint by reflection. Because it is virtual, the panel's own
                // paint override runs, painting onto a bitmap cleared to the dialog's back colour.
                typeof(Control).GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(panel, new object[] { new PaintEventArgs(graphics, panel.ClientRectangle) });
            }
            // Cuts out the box, so the caller gets a new bitmap while the whole one is disposed.
            return whole.Clone(box, whole.PixelFormat);
        }
    }

    private static Bitmap ExpectedCategory(Form settings, Rectangle box, string text)
    {
        // Sized to the box's right and bottom edges so the box lies inside it; the text is
        // vertically centred, cut with an ellipsis and not wrapped.
        using (var whole = new Bitmap(box.Right, box.Bottom))
        {
            using (Graphics graphics = Graphics.FromImage(whole))
            using (var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                graphics.Clear(settings.BackColor);
                graphics.DrawString(text, settings.Font, SystemBrushes.ControlText, box, format);
            }
            return whole.Clone(box, whole.PixelFormat);
        }
    }

    /// <summary>A right click on the object's middle, as the window system delivers it; the menu it opened, once posted work has run.</summary>
    internal static ContextMenuStrip RightClick(GH_Canvas canvas, IGH_DocumentObject target)
    {
        // Layout runs first so Bounds is current for objects that were just added.
        target.Attributes.PerformLayout();
        RectangleF bounds = target.Attributes.Bounds;
        return RightClick(canvas, new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2));
    }

    internal static ContextMenuStrip RightClick(GH_Canvas canvas, PointF point)
    {
        // Mono's X11 driver keeps the pressed buttons, which Control.MouseButtons reads, beside the messages.
        FieldInfo pressed = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("MouseState", BindingFlags.Static | BindingFlags.NonPublic);
        // The right button is reported as pressed during the down message and cleared before the
        // up, as with a real click.
        pressed.SetValue(null, MouseButtons.Right);
        WndProc(canvas, 0x0204, 2, point);
        pressed.SetValue(null, MouseButtons.None);
        WndProc(canvas, 0x0205, 0, point);
        // DoEvents runs the work the canvas queued, such as opening the menu, before the menu is
        // read.
        Application.DoEvents();
        return canvas.ContextMenuStrip;
    }

    /// <summary>
    /// Invokes the protected WndProc directly, so the message is handled at once. lParam packs y in
    /// the high word and x in the low word: (400, 300) gives 300 &lt;&lt; 16 | 400 = 19661200.
    /// </summary>
    private static void WndProc(Control control, int message, int wParam, PointF point)
    {
        typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(control, new object[] { Message.Create(control.Handle, message, (IntPtr)wParam, (IntPtr)(((int)point.Y << 16) | (int)point.X)) });
    }

    /// <summary>The lines of the panel's stack as its paint leaves them, in the midst of a canvas paint.</summary>
    private static string[] PaintedPanel(Session session, GH_Panel panel)
    {
        // The handler copies the panel attributes' private line stack as text during the paint,
        // and is unhooked after the one refresh.
        string[] lines = null;
        GH_CanvasPaintEventHandler read = canvas => lines = ((System.Collections.IEnumerable)typeof(GH_PanelAttributes)
            .GetField("m_stack", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel.Attributes)).Cast<object>().Select(item => item.ToString()).ToArray();
        session.Editor.Canvas.CanvasPostPaintObjects += read;
        session.Editor.Canvas.Refresh();
        session.Editor.Canvas.CanvasPostPaintObjects -= read;
        return lines;
    }

    private static ToolStripMenuItem Root(GH_DocumentEditor editor)
    {
        return (ToolStripMenuItem)editor.MainMenuStrip.Items[MenuName];
    }

    /// <summary>
    /// Single fails if no item, or more than one, has the text.
    /// </summary>
    private static ToolStripMenuItem Item(ToolStripMenuItem parent, string text)
    {
        return parent.DropDownItems.OfType<ToolStripMenuItem>().Single(item => item.Text == text);
    }

    private static T OpenForm<T>() where T : Form
    {
        // The first open form of that type, or null if there is none.
        return Application.OpenForms.OfType<T>().FirstOrDefault();
    }

    private static bool Pump(Func<bool> done)
    {
        // Checks for up to ten seconds, pumping and sleeping 10 ms between checks; the final call
        // gives the result at the deadline.
        for (DateTime end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
        return done();
    }

    /// <summary>Runs the action and closes each modal window it opens, returning what each said.</summary>
    private static List<string> Dismissing(Action action)
    {
        var seen = new List<string>();
        // The timer ticks every 100 ms on the UI thread while action blocks in a modal loop, and
        // each tick records and closes every modal form.
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                {
                    // Mono's message box keeps its text in a private field.
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    // Each entry holds the type name, the title, then the message box text or, for
                    // other forms, all descendant texts joined by spaces.
                    seen.Add(form.GetType().Name + ": " + form.Text + ": " + (text == null
                        ? string.Join(" ", Descendants(form).Select(control => control.Text))
                        : text.GetValue(form)));
                    form.Close();
                }
            };
            timer.Start();
            // Leaving the using block after action returns disposes the timer, which stops further
            // ticks.
            action();
        }
        return seen;
    }

    private static IEnumerable<Control> Descendants(Control parent)
    {
        // Depth first, with each control before its own children.
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandchild in Descendants(child)) yield return grandchild;
        }
    }

    internal static void OnUi(Action body)
    {
        ExceptionDispatchInfo error = null;
        // Invoke blocks until the body has finished on the UI thread. An exception is captured
        // there and rethrown here with its original stack, so the test fails with it.
        Ui.Invoke((Action)(() =>
        {
            using (new TestHome())
            {
                try { body(); }
                catch (Exception exception) { error = ExceptionDispatchInfo.Capture(exception); }
            }
        }));
        if (error != null) error.Throw();
    }

    private static Control StartUiThread()
    {
        Control marshal = null;
        using (var ready = new ManualResetEventSlim())
        {
            var thread = new Thread(() =>
            {
                RhinoApp.RaiseIdle();
                marshal = new Control();
                // CreateControl gives the control a handle on this thread, which Invoke needs in
                // order to marshal calls here.
                marshal.CreateControl();
                ready.Set();
                // Application.Run with no form keeps a message loop going on this thread, and
                // IsBackground lets the process exit without ending it.
                Application.Run();
            }) { IsBackground = true };
            // STA, as WinForms and the clipboard require.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits until the marshal control exists before returning it.
            ready.Wait();
        }
        return marshal;
    }
}
