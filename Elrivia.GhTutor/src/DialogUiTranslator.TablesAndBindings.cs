/*
 * Holds the lookup tables and per-window state that DialogUiTranslator uses to replace
 * Grasshopper's English dialog, menu and tutorial text with Chinese or bilingual text, plus
 * helpers for specific cases. Each piece of text is tracked by a TextBinding that remembers the
 * original and the applied string, so a later mode change can translate again or restore without
 * losing text the host changed in the meantime. DialogBinding gathers one window's bindings and
 * applies them on each Translate call, sending titles and captions through dialog-specific rules
 * before falling back to TranslateText. Recent-tutorial titles are rewritten only after the target
 * file is found in the Tutorials folder next to the Grasshopper assembly and verified, and that
 * result is cached per panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Elrivia.GhTutor
{
    internal static partial class DialogUiTranslator
    {
        /// <summary>
        /// Three English paragraphs joined with a blank line between each; Environment.NewLine
        /// makes the separators follow the platform line ending.
        /// </summary>
        private static readonly string CopyLocalExplanation=String.Join(Environment.NewLine+Environment.NewLine,new[]{"That's right. Something, somewhere went terribly wrong, and from where I'm sitting it appears to be your fault. While searching for GHA files that might contain Grasshopper components I ran into a file called \"Grasshopper.dll\".","This is bad news since there is only supposed to be one file called \"Grasshopper.dll\". Anything more than one and versioning logic might go haywire.","Usually a duplicate \"Grasshopper.dll\" is the result of a faulty CopyLocal flag on Visual Studio projects. When you reference the \"Grasshopper.dll\" for your GHA plug-in project, Visual Studio sets the CopyLocal property to True. You need to toggle this property in the Project Properties or References."});
        /// <summary>
        /// The Grasshopper assembly itself: the internal types below are looked up in it,
        /// HasTutorialHandler only accepts handlers declared in it, and its file location anchors
        /// the Tutorials directory.
        /// </summary>
        private static readonly Assembly OfficialAssembly=typeof(GH_DocumentEditor).Assembly;
        /// <summary>
        /// A dictionary keyed by form, so each form instance has at most one DialogBinding.
        /// </summary>
        private static readonly Dictionary<Form, DialogBinding> Bindings=new Dictionary<Form, DialogBinding>();
        private static readonly Dictionary<Control, DialogBinding> MenuControlBindings=new Dictionary<Control, DialogBinding>();
        /// <summary>
        /// Starts in English, the mode in which every TextBinding shows its original text.
        /// </summary>
        private static LocalizationMode _mode=LocalizationMode.English;
        /// <summary>
        /// Full type names of the Grasshopper dialogs handled here, compared ordinally so that
        /// culture and case rules never affect a match.
        /// </summary>
        private static readonly HashSet<string> DialogTypes=new HashSet<string>(StringComparer.Ordinal){"Grasshopper.GUI.GH_ImageSamplerSettingsDialog","Grasshopper.GUI.GH_NumberSliderPopup","Grasshopper.GUI.GH_ScribblePropertiesDialog","Grasshopper.GUI.GH_NumberSliderSnappingEditor","Grasshopper.GUI.GH_MDSliderDialog","Grasshopper.GUI.GH_SliderAnimationSetup","Grasshopper.GUI.GH_PanelEditor","Grasshopper.GUI.GH_DocumentPropertiesEditor","Grasshopper.GUI.GH_PersistentDataEditor","Grasshopper.GUI.GH_ParamViewerForm","Grasshopper.GUI.GH_FindObjectDialog","Grasshopper.GUI.GH_RibbonLayoutEditorDialog","Grasshopper.GUI.GH_UpgradeComponentForm","Grasshopper.GUI.GH_UpgradeUndoWarningDialog","Grasshopper.GUI.GH_MultiDocSave","Grasshopper.GUI.GH_UnrecognizedObjectsForm","Grasshopper.GUI.GH_UserObjectDeleteConfirmationDialog","Grasshopper.GUI.GH_ObjectExceptionDialog","Grasshopper.GUI.GH_DeveloperSettings","Grasshopper.GUI.GH_LoadProtectDialog","Grasshopper.GUI.GH_ComponentGuidConflictDialog","Grasshopper.GUI.GH_ExternalFileConflictDialog","Grasshopper.GUI.GH_SourceCodeEditor","Grasshopper.GUI.GH_DebugLogForm","Grasshopper.GUI.GH_AssemblyInfoDialog","Grasshopper.GUI.GH_KernelAssemblyCopyLocalWarning","Grasshopper.GUI.GH_AutoSaveLastChanceForm","Grasshopper.GUI.GH_ControlKnobOptionsForm","Grasshopper.GUI.GH_ExpressionEditor","Grasshopper.GUI.GH_GradientEditor","Grasshopper.GUI.GH_GraphEditor","Grasshopper.GUI.GH_ValueListEditor","Grasshopper.GUI.GH_MeshingParameterDialog","Grasshopper.GUI.GH_LexerComboEditor","Grasshopper.GUI.GH_LexerMaskEditor","Grasshopper.GUI.GH_PointCurveParamEditor","Grasshopper.GUI.GH_VariableParameterManager","Grasshopper.GUI.GH_ClusterGateWayProperties","Grasshopper.GUI.GH_ClusterPropertiesEditor","Grasshopper.GUI.GH_ClusterPasswordWindow","Grasshopper.GUI.GH_UserObjectProperties","Grasshopper.GUI.GH_DocumentPreviewSettings","Grasshopper.GUI.GH_HiResExportForm","Grasshopper.GUI.GH_QuickImageEditor","Grasshopper.GUI.GH_CreateStateDialog","Grasshopper.GUI.GH_RhAttributesEditor","Grasshopper.GUI.GH_RevisionEditor","Grasshopper.GUI.GH_FontMappingDialog","Grasshopper.GUI.GH_SettingsGUI","Grasshopper.GUI.Canvas.GH_NamedViewEditor","Grasshopper.GUI.Colours.GH_MultiColourPicker","Grasshopper.GUI.Script.GH_AssemblyBrowser","Grasshopper.GUI.GH_LoadingExceptionBrowser","Grasshopper.GUI.GH_ParserFunctionViewer","Grasshopper.GUI.GH_UndoRecordBrowser"};
        /// <summary>
        /// Built once during static initialisation and shared by every lookup afterwards.
        /// </summary>
        private static readonly Dictionary<string,string> Texts=BuildTexts();
        /// <summary>
        /// Full type names of nested editor controls, also compared ordinally.
        /// </summary>
        private static readonly HashSet<string> NestedTypes=new HashSet<string>(StringComparer.Ordinal){"Grasshopper.GUI.GH_MeshingParametersFrontEnd","Grasshopper.GUI.GH_PanelEditorControl","Grasshopper.GUI.GH_FontPicker","Grasshopper.GUI.GH_IconPicker","Grasshopper.GUI.GH_DateTimePicker","Grasshopper.GUI.GH_Interval2DPicker","Grasshopper.GUI.GH_ControlKnobValueEditor","Grasshopper.GUI.GH_NumericScrollerValueEditor","Grasshopper.GUI.GH_MultilineGooEditor"};
        private static readonly Dictionary<Form,ScribbleDefaultText> ScribbleDefaults=new Dictionary<Form,ScribbleDefaultText>();
        private static readonly Dictionary<object, EtoWindowBinding> EtoBindings=new Dictionary<object, EtoWindowBinding>();
        private static readonly Dictionary<Assembly,string> ExternalDialogHashes=new Dictionary<Assembly,string>();
        private static readonly Dictionary<string,string> LunchBoxChoices=BuildLunchBoxChoices();
        /// <summary>
        /// MarkupDashEnglish, MarkupDashChinese and MarkupDashMethods each hold five entries in the
        /// same order, so one index picks the matching entry in all three.
        /// </summary>
        private static readonly string[] MarkupDashEnglish=new[]{"Solid","Dotted","Dashed","Dash Dotted","Double Dashed"};
        private static readonly string[] MarkupDashChinese=new[]{"实线","点线","虚线","点划线","双段虚线"};
        private static readonly string[] MarkupDashMethods=new[]{"SolidClicked","DottedClicked","DashedClicked","DashDotClicked","DoubleDashClicked"};
        private static readonly Dictionary<ToolStripDropDown,TextBinding[]> MarkupMenus=new Dictionary<ToolStripDropDown,TextBinding[]>();
        private static readonly Dictionary<ToolStripDropDown,TextBinding[]> PodPositionMenus=new Dictionary<ToolStripDropDown,TextBinding[]>();
        /// <summary>
        /// PodPositionEnglish, PodPositionChinese and PodPositionHandlers each hold five entries,
        /// so one index selects a position's entry in each array.
        /// </summary>
        private static readonly string[] PodPositionEnglish=new[]{"OnToolBar","Left","Top","Right","Bottom"};
        private static readonly string[] PodPositionChinese=new[]{"放在顶部工具栏","左侧","顶部","右侧","底部"};
        private static readonly string[] PodPositionHandlers=new[]{"InterruptAuthentication","IncludeAuthentication","NewAuthentication","SortAuthentication","StopAuthentication"};
        private static readonly Dictionary<Form,PopupSearchMessageBinding> PopupSearchMessages=new Dictionary<Form,PopupSearchMessageBinding>();
        private static readonly Guid RemotePanelId=new Guid("b45a29b1-4343-4035-989e-044e8580d9cf");
        private static readonly Dictionary<Control,RemotePanelBinding> RemotePanels=new Dictionary<Control,RemotePanelBinding>();
        /// <summary>
        /// RemoteButtonFields, RemoteButtonEnglish and RemoteButtonChinese each hold seven entries
        /// listed in the same order.
        /// </summary>
        private static readonly string[] RemoteButtonFields=new[]{"_PreviewOffButton","_PreviewWireframeButton","_PreviewShadedButton","_EditModeButton","_AddGroupButton","_AddLabelButton","_AddSeparatorButton"};
        private static readonly string[] RemoteButtonEnglish=new[]{"Preview Off","Preview Wireframe","Preview Shaded","Edit Panel","Add Group","Add Label","Add Separator"};
        private static readonly string[] RemoteButtonChinese=new[]{"关闭预览","线框预览","着色预览","编辑面板","添加组","添加标签","添加分隔线"};
        private static readonly Dictionary<Form,ServerBrowserBinding> ServerBrowsers=new Dictionary<Form,ServerBrowserBinding>();
        /// <summary>
        /// A two-level map: an outer object key leads to a dictionary of inner objects, each with
        /// its own TextBinding.
        /// </summary>
        private static readonly Dictionary<object,Dictionary<object,TextBinding>> SnappingViews=new Dictionary<object,Dictionary<object,TextBinding>>();
        private static readonly Dictionary<string,string> SnappingViewTexts=BuildSnappingViewTexts();
        /// <summary>
        /// Returns a Chinese or bilingual title for a recent-file panel that points at one of the
        /// bundled tutorials, and otherwise returns the original unchanged. The result is never
        /// worse than the input: each failed check or exception yields original. Example in
        /// bilingual mode: "01 Simple Input and Maths" becomes "01 基础输入与数学运算 · 01 Simple Input and
        /// Maths", then passes through the panel's own TrimString.
        /// </summary>
        internal static string TranslateRecentTutorialTitle(object panel,string original,int rawMode)
        {
            // Only the two Chinese modes rewrite titles; English and any other raw value pass the
            // text through.
            if(rawMode!=(int)LocalizationMode.ChineseBilingual&&rawMode!=(int)LocalizationMode.ChineseOnly)
                return original;
            // Exact type match, so subclasses of the panel type are ignored, and if
            // RecentTutorialPanelType failed to resolve (null), nothing matches.
            if(panel==null||panel.GetType()!=RecentTutorialPanelType)
                return original;
            try
            {
                // TargetFile and TrimString are read by reflection; DeclaredOnly limits the search
                // to members declared on the panel type itself.
                var targetProperty=RecentTutorialPanelType.GetProperty("TargetFile",
                    BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly);
                var trimMethod=RecentTutorialPanelType.GetMethod("TrimString",
                    BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.DeclaredOnly,
                    null,new[]{typeof(string)},null);
                object value=targetProperty==null?null:targetProperty.GetValue(panel,null);
                string target=value as string;
                // A relative path is rejected because it cannot be compared reliably with the
                // absolute tutorials path.
                if(trimMethod==null||String.IsNullOrEmpty(target)||!Path.IsPathRooted(target))
                    return original;
                string fullPath=Path.GetFullPath(target);
                // Tutorials are expected in a "Tutorials" folder beside the Grasshopper assembly,
                // named after each spec's English title plus ".gh".
                string tutorialsDirectory=Path.Combine(Path.GetDirectoryName(OfficialAssembly.Location),"Tutorials");
                TutorialFileSpec matchedSpec=null;
                foreach(TutorialFileSpec spec in TutorialFiles)
                {
                    // Case-insensitive comparison, in line with Windows file-name rules.
                    if(String.Equals(fullPath,Path.Combine(tutorialsDirectory,spec.English+".gh"),StringComparison.OrdinalIgnoreCase))
                    {
                        matchedSpec=spec;
                        break;
                    }
                }
                // The shown text must equal the trimmed English title, so a title the host already
                // shortened differently or replaced is left alone.
                if(matchedSpec==null||!Object.Equals(trimMethod.Invoke(null,new object[]{matchedSpec.English}),original))
                    return original;
                // Evidence is stored per panel in a weak table, so it is dropped together with the
                // panel.
                RecentTutorialEvidence evidence=RecentTutorialFiles.GetValue(panel,
                    key=>new RecentTutorialEvidence());
                // The lock keeps concurrent calls on the same panel from reading half-updated
                // evidence.
                lock(evidence)
                {
                    FileInfo before=new FileInfo(fullPath);
                    if(!before.Exists)
                        return original;
                    // Verification is repeated only when the cached evidence no longer matches the
                    // file's current path and metadata.
                    if(!evidence.Matches(fullPath,before))
                    {
                        // Clearing Spec first means a failed or interrupted verification leaves no
                        // stale match behind, so the next call tries again.
                        evidence.Spec=null;
                        TutorialFileSpec verified=FindTutorialFile(fullPath);
                        FileInfo after=new FileInfo(fullPath);
                        // The file is checked again after FindTutorialFile; if its length, write
                        // time or creation time changed in between, the verified content may not
                        // be what is on disk now, so the title is left unchanged.
                        if(verified==null||!after.Exists||before.Length!=after.Length||
                           before.LastWriteTimeUtc!=after.LastWriteTimeUtc||
                           before.CreationTimeUtc!=after.CreationTimeUtc)
                            return original;
                        // The metadata recorded here is the snapshot taken after verification,
                        // which later calls compare against.
                        evidence.Path=fullPath;
                        evidence.Length=after.Length;
                        evidence.Modified=after.LastWriteTimeUtc;
                        evidence.Created=after.CreationTimeUtc;
                        evidence.Spec=verified;
                    }
                    // Reference comparison: the file's content must verify as the same tutorial
                    // its file name claims.
                    if(!Object.ReferenceEquals(evidence.Spec,matchedSpec))
                        return original;
                }
                // The first tutorial uses a shorter fixed Chinese title instead of its spec's
                // Chinese text.
                string chinese=Object.ReferenceEquals(matchedSpec,TutorialFiles[0])
                    ?"00 从犀牛到 GH":matchedSpec.Chinese;
                string replacement=rawMode==(int)LocalizationMode.ChineseBilingual
                    ?chinese+" · "+matchedSpec.English:chinese;
                // TrimString receives the new title so it is shortened the same way as the host's
                // own titles; a null result falls back to original.
                return trimMethod.Invoke(null,new object[]{replacement}) as string??original;
            }
            catch { return original; }
        }
        /// <summary>
        /// Type.GetType-style lookup by name returns null when the type is absent, so this field
        /// can be null.
        /// </summary>
        private static readonly Type TutorialPanelType=OfficialAssembly.GetType("Grasshopper.GUI.GH_DocumentEditor+TutorialPanel");
        private static readonly Dictionary<Form,TutorialBrowserBinding> TutorialBrowsers=new Dictionary<Form,TutorialBrowserBinding>();
        private static readonly Dictionary<GH_DocumentEditor,TutorialMenuBinding> TutorialMenus=new Dictionary<GH_DocumentEditor,TutorialMenuBinding>();
        private static readonly Type RecentTutorialPanelType=OfficialAssembly.GetType("Grasshopper.GUI.Canvas.GH_FilePanel");
        /// <summary>
        /// ConditionalWeakTable holds each panel key weakly, so cached evidence does not keep a
        /// closed panel alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, RecentTutorialEvidence> RecentTutorialFiles=
            new ConditionalWeakTable<object, RecentTutorialEvidence>();
        /// <summary>
        /// Order matters: the entry at index 0 receives the special short Chinese title in
        /// TranslateRecentTutorialTitle.
        /// </summary>
        private static readonly TutorialFileSpec[] TutorialFiles=new[]
        {
            new TutorialFileSpec("00 From Rhino To Grasshopper","00 从 Rhino 到 Grasshopper","0389F0F677064C9B491C9008C971BBDE8E1DC4534F002B3E418914DFBC8FD197"),
            new TutorialFileSpec("01 Simple Input and Maths","01 基础输入与数学运算","2140000A943B20E85FD166586AA846294E224239CE0130463A665FD706585A15"),
            new TutorialFileSpec("02 Interpolating Values","02 数值与数据插值","2CAD1F506A5795FBB562D63CF987554FD31EC5A10E12DBC55DA378642D0C2D83"),
            new TutorialFileSpec("03 Wires and Conversions","03 连线与数据转换","4A1EF222B640675893D13DAF4D6EB45304A497EB10D29268BFD1B8FC36BE089C"),
            new TutorialFileSpec("04 Polynomial Graphing with Derivatives","04 多项式绘图与导数","E6E93600D96B2920A24B8907501802A6CAF6DF96FA23D36E0B3EE04D08B73326"),
            new TutorialFileSpec("05 Measure and Display Values","05 测量与数值显示","F8FA55A922EB5A2D568A14288859823592AFADF13ED5B4F50CF8BA6B5333562B"),
            new TutorialFileSpec("06 Adaptive Pattern within Shape","06 轮廓内的自适应图案","63D30945CC803341566AE872AA9D6B83A5115B860D2BF4F2F0604F25736F582E"),
            new TutorialFileSpec("07 Column Arcade","07 柱廊与拱券","01ECB1AF9ADC4FFC95495C74FE2694E7ED538844406A821662BC91D4D53FA023")
        };

        /// <summary>
        /// Tracks one piece of UI text through get/set delegates, keeping the host's original so it
        /// can be translated again or restored.
        /// </summary>
        private sealed class TextBinding
        {
            /// <summary>
            /// Translate defaults to TranslateText; _lastMode starts at -1, a value no caller in
            /// this file passes, so the first Apply never takes the early exit.
            /// </summary>
            public object Owner;public string Key;public string Original;public string Applied;public Func<string> Get;public Action<string> Set;public Func<string,string> Translate=TranslateText;private LocalizationMode _lastMode=(LocalizationMode)(-1);
            /// <summary>
            /// Computes the text to show for a mode and writes it only when it differs from what is
            /// on screen.
            /// </summary>
            public void Apply(LocalizationMode mode)
            {
                string current=Get();
                // Nothing to do when the control still shows our last result and the mode is
                // unchanged.
                if(current==Applied&&mode==_lastMode)return;
                // If the shown text differs from what we last applied, the host has changed it, so
                // it becomes the new original; on the first call Applied is null, so the current
                // text is captured.
                if(current!=Applied)Original=current;
                string translated=Translate(Original);
                // English mode, or a null from the translator, shows the original; any other mode
                // combines original and translation through Compose.
                string replacement=mode==LocalizationMode.English||translated==null?Original:Compose(Original,translated,mode);
                // Skipping an identical Set avoids extra change events on the control.
                if(current!=replacement)Set(replacement);
                Applied=replacement;
                _lastMode=mode;
            }
            /// <summary>
            /// Puts the original back only if the control still shows our text, so text the host
            /// has since changed is kept; errors from a disposed control are swallowed.
            /// </summary>
            public void Restore(){try{if(Get()==Applied)Set(Original);}catch{}}
        }
        private sealed partial class DialogBinding
        {
            private readonly Control _form;
            private readonly List<TextBinding> _texts=new List<TextBinding>();
            private readonly Dictionary<ComboBox,ComboBinding> _combos=new Dictionary<ComboBox,ComboBinding>();
            private readonly HashSet<Control> _paletteOverlays=new HashSet<Control>();
            private LocalizationMode _mode;
            private ExternalFileConflictBinding _externalFileConflict;
            private readonly Dictionary<GH_TooltipComponent,Control> _nativeTips=new Dictionary<GH_TooltipComponent,Control>();
            private readonly Dictionary<FieldInfo,Bitmap[]> _roundingIcons=new Dictionary<FieldInfo,Bitmap[]>();
            public DialogBinding(Control form){_form=form;}
            /// <summary>
            /// Records the mode, then collects and applies every binding for this window; dialogs
            /// with special handling leave early.
            /// </summary>
            public void Translate(LocalizationMode mode)
            {
                _mode=mode;
                // The external file conflict dialog is handled entirely by its own binding and
                // skips the generic path below.
                if(IsExternalFileConflictDialog(_form.GetType()))
                {
                    // English disposes that binding instead of translating it.
                    if(mode==LocalizationMode.English)
                    {
                        if(_externalFileConflict!=null)_externalFileConflict.Dispose();
                        _externalFileConflict=null;
                    }
                    else
                    {
                        // A missing or disposed binding is recreated; Create can return null,
                        // which is checked before use.
                        if(_externalFileConflict==null||_externalFileConflict.IsDisposed)
                            _externalFileConflict=ExternalFileConflictBinding.Create((Form)_form);
                        if(_externalFileConflict!=null)_externalFileConflict.Translate(mode);
                    }
                    return;
                }
                // Every form except the settings window gets its title bound, using TranslateTitle
                // for dialog-specific patterns.
                if(_form is Form&&_form.GetType().FullName!="Grasshopper.GUI.GH_SettingsGUI")BindText(_form,"Title",()=>_form.Text,value=>_form.Text=value,TranslateTitle);
                TranslateOwner(_form);
                // Code/log, data browser and assembly information dialogs are not walked for
                // nested controls.
                if(!IsCodeOrLogDialog(_form.GetType()) && !IsDataBrowserDialog(_form.GetType()) && !IsAssemblyInformationDialog(_form.GetType()))VisitNestedControls(_form);
                if(IsGalapagosDialog(_form.GetType()))VisitGalapagosControls(_form);
                if(_form.GetType().FullName=="Grasshopper.GUI.GH_SettingsGUI")VisitSettings(_form);
                // Texts, combos and rounding icons are applied after the visits above have run.
                foreach(TextBinding t in _texts)t.Apply(mode);
                foreach(ComboBinding c in _combos.Values)c.Update(mode);
                TranslateRoundingIcons(mode);
            }
            /// <summary>
            /// Translates a window title, trying patterns for specific dialogs before the general
            /// dictionary.
            /// </summary>
            private string TranslateTitle(string title)
            {
                if(title==null)return null;
                if(IsAssemblyInformationDialog(_form.GetType()))return TranslateAssemblyInformationTitle(_form,title);
                if(IsDataBrowserDialog(_form.GetType()))return TranslateDataBrowserTitle(_form,title);
                if(IsCodeOrLogDialog(_form.GetType()))return TranslateCodeOrLogTitle(_form,title);
                // The prefix "Component ID conflict  " (with two spaces) is 23 characters; the
                // rest must parse as a Guid and is kept as it is.
                Guid id;if(_form.GetType().FullName=="Grasshopper.GUI.GH_ComponentGuidConflictDialog" && title.StartsWith("Component ID conflict  ",StringComparison.Ordinal)&&Guid.TryParse(title.Substring(23),out id))return "电池标识冲突  "+title.Substring(23);
                // "Properties for " is 15 characters; the document name after it is kept.
                if(_form.GetType().FullName=="Grasshopper.GUI.GH_DocumentPropertiesEditor"&&title.StartsWith("Properties for ",StringComparison.Ordinal))return "文档属性："+title.Substring(15);
                // " persistent data" is 16 characters, so "Radius persistent data" becomes "Radius
                // 固定数据".
                if(_form.GetType().FullName=="Grasshopper.GUI.GH_PersistentDataEditor"&&title.EndsWith(" persistent data",StringComparison.Ordinal))return title.Substring(0,title.Length-16)+" 固定数据";return TranslateText(title);
            }
        }
        /// <summary>
        /// Returns true when the component's event list holds a handler with exactly this target
        /// and method for the named event, and that method is declared in the Grasshopper assembly.
        /// </summary>
        private static bool HasTutorialHandler(Component component,Type eventOwner,string eventName,object target,MethodInfo method)
        {
            if(method==null||method.DeclaringType.Assembly!=OfficialAssembly)return false;
            // Component.Events is a non-public EventHandlerList that stores handlers under static
            // key objects.
            PropertyInfo property=typeof(Component).GetProperty("Events",BindingFlags.Instance|BindingFlags.NonPublic);
            EventHandlerList handlers=property==null?null:property.GetValue(component,null) as EventHandlerList;
            if(handlers==null)return false;
            foreach(FieldInfo field in eventOwner.GetFields(BindingFlags.Static|BindingFlags.NonPublic|BindingFlags.DeclaredOnly))
            {
                // Field names are normalised by dropping underscores and lowercasing, so eventName
                // must be lowercase; for example, a field "EVENT_CLICK" becomes "eventclick" and
                // matches eventName "click".
                string name=field.Name.Replace("_","").ToLowerInvariant();
                // Three naming patterns are accepted: "event"+name, name+"event" and
                // "s"+name+"event".
                if(name!="event"+eventName&&name!=eventName+"event"&&name!="s"+eventName+"event")continue;
                Delegate handler=handlers[field.GetValue(null)];
                if(handler==null)continue;
                // Both the target and the method must match, so a handler from the same method on
                // another instance does not count.
                foreach(Delegate item in handler.GetInvocationList())
                    if(item.Target==target&&item.Method==method)return true;
            }
            return false;
        }
        /// <summary>
        /// Builds a binding that translates only the exact English string; any other text maps to
        /// null, so Apply keeps the original.
        /// </summary>
        private static TextBinding TutorialText(object owner,Func<string> get,Action<string> set,string english,string chinese)
        {
            return new TextBinding
            {
                Owner=owner,
                Original=get(),
                Get=get,
                Set=set,
                Translate=text=>String.Equals(text,english,StringComparison.Ordinal)?chinese:null
            };
        }
        /// <summary>
        /// Decodes a stream as a PNG preview, returning null for a null stream, another format, an
        /// empty image or a decoding error.
        /// </summary>
        private static Bitmap ReadTutorialPreview(Stream stream)
        {
            if(stream==null)return null;
            try
            {
                // validateImageData is true, so malformed data throws here and ends in the catch;
                // the stream is not disposed by this method.
                using(Image image=Image.FromStream(stream,false,true))
                {
                    if(image.RawFormat.Guid!=ImageFormat.Png.Guid||image.Width<1||image.Height<1)return null;
                    // Copying into a new Bitmap gives a result that does not depend on the decoded
                    // image, which is disposed when the using block ends.
                    return new Bitmap(image);
                }
            }
            catch { return null; }
        }
        /// <summary>
        /// Pixel-exact comparison; false when either image is null (including both), when sizes
        /// differ or when reading pixels fails.
        /// </summary>
        private static bool SameTutorialPreview(Bitmap first,Bitmap second)
        {
            if(first==null||second==null)return false;
            try
            {
                if(first.Size!=second.Size)return false;
                // GetPixel in a double loop costs one call per pixel, so time grows with width
                // times height.
                for(int y=0;y<first.Height;y++)
                    for(int x=0;x<first.Width;x++)
                        if(first.GetPixel(x,y).ToArgb()!=second.GetPixel(x,y).ToArgb())return false;
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Translates dialog captions that contain variable parts by matching their fixed English
        /// wording, and otherwise falls back to TranslateText.
        /// </summary>
        private static string TranslateWorkflowCaption(Control owner,Control control,string text)
        {
            if(text==null)return null;
            if(owner.GetType().FullName=="Grasshopper.GUI.GH_LoadProtectDialog")
                return TranslateLoadProtectionCaption(owner,control,text);
            if(owner.GetType().FullName=="Grasshopper.GUI.GH_UserObjectDeleteConfirmationDialog"&&control.Name=="lblMessage")
            {
                // "\" User Object? " is 15 characters; LastIndexOf takes the last occurrence, so a
                // name containing that sequence stays whole.
                int separator=text.LastIndexOf("\" User Object? ",StringComparison.Ordinal);
                string footer="In order to undo this, you'll need to manually retrieve the object from the Recycle Bin.";
                // The opening phrase is 37 characters, so separator>=37 guarantees a name length
                // of zero or more; the text after the separator must be exactly the footer once
                // trimmed.
                if(text.StartsWith("Are you sure you want to delete the \"",StringComparison.Ordinal)&&
                   separator>=37&&text.Substring(separator+15).Trim()==footer)
                    return "确定要删除自定义电池“"+text.Substring(37,separator-37)+"”？\r\n如需撤销删除，请手动从回收站恢复该电池。";
            }
            if (owner.GetType().FullName == "Grasshopper.GUI.GH_UnrecognizedObjectsForm"&&control.Name=="InfoLabel")
            {
                // "objects?" accepts both the singular and plural form; the captured number is
                // reused in the Chinese text.
                Match count = Regex.Match(text, @"^This file contains ([0-9]+) unknown objects?\.");
                if (count.Success)
                {
                    // remainder collects the translated sentences, while untranslated removes
                    // them, to show whether anything unknown is left.
                    string remainder = text.Substring(count.Length);
                    string untranslated = remainder;
                    string[] english = { "Usually this means the file relies on one or more plug-ins which are not installed on this computer. ",
                        "We've tried to harvest as much information as possible about missing plug-ins, ",
                        "and you will have to install these before the file can open correctly.",
                        "If that fails, upgrading Grasshopper to a more recent version may also fix the problem." };
                    string[] chinese = { "通常表示此文件依赖的插件尚未在本机安装。 ", "下方列出了已收集到的缺失插件信息，",
                        "安装相应插件后才能正确打开文件。", "如果仍无法解决，可以尝试升级 Grasshopper。" };
                    // Each known English sentence is replaced by the Chinese sentence at the same
                    // index.
                    for (int i = 0; i < english.Length; i++)
                    {
                        untranslated = untranslated.Replace(english[i], "");
                        remainder = remainder.Replace(english[i], chinese[i]);
                    }
                    // The composed Chinese text is used only when the rest of the message
                    // consisted of known sentences; otherwise the whole text goes to
                    // TranslateText.
                    if (String.IsNullOrWhiteSpace(untranslated))
                        return "此文件包含 " + count.Groups[1].Value + " 个无法识别的对象。" + remainder;
                }
            }
            return TranslateText(text);
        }
        /// <summary>
        /// Adds workflow-dialog phrases to an English-to-Chinese dictionary from a table with one
        /// "English&lt;TAB&gt;Chinese" row per line.
        /// </summary>
        private static void AddWorkflowTexts(Dictionary<string,string> texts)
        {
            const string rows=@"Last Chance Recovery	恢复自动保存文件
Ignore Recovery File	忽略恢复文件
Save Recovery File	另存恢复文件
Open Recovery File	打开恢复文件
Enable Solver	启用求解器
Find…	查找对象…
Tabs	选项卡
Panels	工具面板
Items	项目
Temporarily store Ribbon elements here	在这里暂存工具列元素。
File	文件
New Layout	新建布局
Default Layout	默认布局
Open Layout...	打开布局…
Recent Layouts	最近使用的布局
Save Layout	保存布局
Save Layout As...	布局另存为…
Edit	编辑
Undo	撤销
Redo	重做
Ribbon Layout Editor	工具列布局编辑器
Upgrade	升级
Upgrade Components	升级电池
Continue without saving	不保存并继续
Upgrade the legacy components without saving the document	不保存文档，直接升级旧版电池。
Save and continue	保存并继续
Save the document first, then upgrade the legacy components	先保存文档，再升级旧版电池。
Component auto-upgrading cannot be undone. You should make sure that your file is properly saved before you continue.	电池自动升级无法撤销。请先保存文件，再继续升级。
Abort	中止
Abort the upgrade process entirely	中止本次升级。
Upgrade Warning	电池升级提示
Close	关闭
You have unsaved documents. This is your last chance to save changes.	还有未保存的文档，请在关闭前保存更改。
Grasshopper multi-save	Grasshopper 文档保存
Don't show again	不再显示
Component Exception	电池异常
Download and Install	下载并安装
Attempt to install missing plug-ins with the Package Manager	尝试通过插件包管理器安装缺失的插件。
Object	对象
Plug-in	插件
Version	版本
Author	作者
Unrecognized Objects	无法识别的对象
If that fails, upgrading Grasshopper to a more recent version may also fix the problem.	如果仍无法解决，可以尝试升级 Grasshopper。
No	否
Yes	是
Yeah yeah, delete...undo...bin. I get it.	我已了解删除后需要从回收站恢复
Check this box to disable this warning	勾选后不再显示此提示。
Delete User Object Confirmation	确认删除自定义电池
In order to undo this, you'll need to manually retrieve the object from the Recycle Bin.	如需撤销删除，请手动从回收站恢复该电池。";
            // Carriage returns are removed first, so the table parses the same whether the source
            // uses \n or \r\n line endings.
            foreach(string row in rows.Replace("\r","").Split(new[]{'\n'}))
            {
                int tab=row.IndexOf('\t');
                // Rows without a tab, or starting with one, are skipped; keys already present are
                // kept, so the first value wins and no duplicate key throws.
                if(tab>0&&!texts.ContainsKey(row.Substring(0,tab)))texts.Add(row.Substring(0,tab),row.Substring(tab+1));
            }
            // Messages with embedded line breaks cannot fit the one-row table, so they are set
            // through the indexer, which overwrites any existing value.
            texts["The file you're opening is associated with an autosaved recovery file. This is your last chance to rescue that data.\r\n\r\nWhat do you want to do?"]="即将打开的文件有对应的自动保存恢复文件。这是找回其中数据的最后机会。\r\n\r\n请选择处理方式。";
            texts["Open the file you saved yourself and discard the recovery file. \r\nThe recovery  file is now lost to Grasshopper, however it will be \r\nplaced in the Windows Recycle Bin so you can retrieve it later."]="打开您手动保存的文件，并丢弃恢复文件。\r\n恢复文件将移至 Windows 回收站，之后可从回收站找回。";
            texts["Save the recovery file under a different name, then open the file you saved last. \r\nThis way all data is retained and you can peruse both files at leisure."]="将恢复文件另存为其他名称，再打开您上次手动保存的文件。\r\n这样会保留两份文件，便于之后查看和比较。";
            texts["Open the recovery file instead of the one you saved yourself. \r\nWhen you save this file the original file will be overwritten."]="打开恢复文件，替代您手动保存的版本。\r\n保存此文件时将覆盖原文件。";
        }
    }
}
