/*
 * Substitutes Chinese labels for specific objects in the bundled tutorial documents when the
 * localization mode is ChineseOnly or ChineseBilingual. At type initialization, ReadCatalog loads
 * an embedded JSON catalog of annotations, grouped into TutorialFile entries keyed by file name.
 * If any record fails validation, the catalog is empty and every lookup falls back to the original
 * text. Translate, PrepareScribble and ResolvePort each check the mode first. They then go through
 * Find and FindFile, which require the document to sit in the Tutorials folder beside the assembly
 * defining GH_Document and to match the catalog's DocumentID and SHA-256. The hash result is
 * cached per document in DocumentEvidence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Elrivia.GhTutor
{
    internal static class TutorialAnnotationTranslator
    {
        /// <summary>
        /// The assembly defining GH_Document. Find uses it to reject objects from other assemblies,
        /// and its directory locates the Components and Tutorials folders.
        /// </summary>
        private static readonly Assembly OfficialAssembly = typeof(GH_Document).Assembly;
        /// <summary>
        /// Built once, at type initialization. File names are compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, TutorialFile> Files = ReadCatalog();
        /// <summary>
        /// Entries live only as long as their document, and the table does not keep a closed
        /// document alive.
        /// </summary>
        private static readonly ConditionalWeakTable<GH_Document, DocumentEvidence> Evidence = new ConditionalWeakTable<GH_Document, DocumentEvidence>();
        /// <summary>
        /// These reflection lookups can be null. PrepareScribble and FindFile check each one for
        /// null and for the expected type before use.
        /// </summary>
        private static readonly FieldInfo TextPath = typeof(GH_ScribbleAttributes).GetField("m_text_path", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        private static readonly MethodInfo NativeTextPath = typeof(GH_ScribbleAttributes).GetMethod("CreateTextPath", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
        private static readonly FieldInfo ArchiveLocation = typeof(GH_Document).GetField("m_archive_location", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        /// <summary>
        /// Fixed ids. DistanceComponent is compared with ComponentGuid, and the others with
        /// InstanceGuid.
        /// </summary>
        private static readonly Guid DistanceComponent = new Guid("93b8e93d-f932-402c-b435-84be04d87666");
        private static readonly Guid TutorialWidthOwner = new Guid("5baefdb9-3ad7-4b64-b615-bbabd9c27755");
        private static readonly Guid TutorialHeightOwner = new Guid("09967a11-63f4-4cd2-9775-53f8f891e334");
        private static readonly Guid OutlineRelay = new Guid("ab319411-0f60-4d01-8141-90b96d262a90");
        private static readonly Guid InheritedOutlineRelay = new Guid("f1a046df-ef1e-4593-80ed-7b61af6d9274");

        internal static PortTranslation ResolvePort(GH_Component owner, IGH_Param parameter, bool input, int index, int rawMode)
        {
            // Only output 0 is handled, and only in the Chinese and bilingual modes.
            if ((rawMode != (int)LocalizationMode.ChineseOnly && rawMode != (int)LocalizationMode.ChineseBilingual) || input || index != 0 || owner == null || parameter == null) return null;
            // Any exception, such as a reflection or IO failure, yields null so the port keeps its
            // untranslated labels.
            try
            {
                string english;
                string chinese;
                // The chosen English word must also equal the output's current NickName, which is
                // checked below.
                if (owner.InstanceGuid == TutorialWidthOwner) { english = "Width"; chinese = "宽度"; }
                else if (owner.InstanceGuid == TutorialHeightOwner) { english = "Height"; chinese = "高度"; }
                else return null;
                Type concreteType = owner.GetType();
                string vectorComponentsPath = Path.Combine(Path.GetDirectoryName(OfficialAssembly.Location), "Components", "VectorComponents.gha");
                // All conditions must hold. The type must be loaded from Components beside the
                // official assembly (full paths compared case-insensitively) and pass
                // TranslationCatalog.IsTrustedOfficialCoreType. The component must carry the
                // expected ids and names, two inputs and one output. The parameter must be that
                // single output, an exact Param_Number item output with the stock name and
                // description.
                if (concreteType.FullName != "VectorComponents.PointComponents.Component_Distance"
                    || !string.Equals(Path.GetFullPath(concreteType.Assembly.Location), Path.GetFullPath(vectorComponentsPath), StringComparison.OrdinalIgnoreCase)
                    || !TranslationCatalog.IsTrustedOfficialCoreType(concreteType)
                    || owner.ComponentGuid != DistanceComponent || owner.Name != "Distance" || owner.NickName != "Dist"
                    || owner.Params.Input.Count != 2 || owner.Params.Output.Count != 1 || owner.Params.Output[0] != parameter
                    || parameter.GetType() != typeof(Param_Number) || parameter.Kind != GH_ParamKind.output || parameter.Access != GH_ParamAccess.item
                    || parameter.Name != "Distance" || parameter.NickName != english || parameter.Description != "Distance between A and B")
                    return null;
                TutorialFile file = FindFile(owner);
                // FindFile has already proven the document is a hashed tutorial, and this pins it
                // to the one tutorial containing these two instances.
                if (file == null || file.Name != "06 Adaptive Pattern within Shape.gh") return null;
                // Width, for example, yields Chinese "宽度" and a Description of "宽度：点 A 与点 B
                // 之间的距离。".
                return new PortTranslation { Index = 0, English = english, EnglishNickname = english, Chinese = chinese, EnglishDescription = "Distance between A and B", Description = chinese + "：点 A 与点 B 之间的距离。" };
            }
            catch { return null; }
        }

        internal static string Translate(object target, string original, int rawMode)
        {
            // ChineseOnly shows Chinese only and ChineseBilingual shows Chinese followed by the
            // original. Any other value passes the text through unchanged.
            if (rawMode != (int)LocalizationMode.ChineseOnly && rawMode != (int)LocalizationMode.ChineseBilingual) return original;
            try
            {
                Annotation annotation = Find(target, original);
                if (annotation == null) return original;
                // For a scribble reading "Doubleclick Me!", ChineseBilingual returns "双击编辑 ·
                // Doubleclick Me!" and ChineseOnly returns "双击编辑".
                return rawMode == (int)LocalizationMode.ChineseOnly ? annotation.Chinese : annotation.Chinese + " · " + original;
            }
            catch { return original; }
        }

        internal static IDisposable PrepareScribble(object attributes, int rawMode)
        {
            // Only the exact GH_ScribbleAttributes type is accepted, not subclasses. The private
            // field and method must exist with the expected types.
            if ((rawMode != (int)LocalizationMode.ChineseOnly && rawMode != (int)LocalizationMode.ChineseBilingual) || attributes == null || attributes.GetType() != typeof(GH_ScribbleAttributes) || TextPath == null || TextPath.FieldType != typeof(GraphicsPath) || NativeTextPath == null || NativeTextPath.ReturnType != typeof(void)) return null;
            GraphicsPath replacement = null;
            try
            {
                GH_ScribbleAttributes scribbleAttributes = (GH_ScribbleAttributes)attributes;
                GH_Scribble owner = scribbleAttributes.Owner;
                // The attributes must be the ones currently attached to the scribble, so a
                // detached attributes object is left alone.
                if (owner == null || owner.Attributes != attributes) return null;
                Annotation annotation = Find(owner, owner.Text);
                if (annotation == null) return null;
                // Builds the native path first if it is not cached yet, so the scope saves and
                // later restores a real path rather than null.
                if (TextPath.GetValue(attributes) == null) NativeTextPath.Invoke(attributes, null);
                // Bilingual mode puts the English source below a blank line, not on the same line
                // as Translate does.
                string text = rawMode == (int)LocalizationMode.ChineseOnly ? annotation.Chinese : annotation.Chinese + "\n\n" + annotation.Source;
                replacement = CreateTextPath(owner, text);
                if (replacement == null) return null;
                GraphicsPath original = (GraphicsPath)TextPath.GetValue(attributes);
                // The original is captured before the field is overwritten, so disposing the scope
                // can put it back.
                PathScope scope = new PathScope(attributes, original, replacement);
                TextPath.SetValue(attributes, replacement);
                return scope;
            }
            catch { if (replacement != null) replacement.Dispose(); return null; }
        }

        private static Annotation Find(object target, string original)
        {
            IGH_DocumentObject documentObject = target as IGH_DocumentObject;
            // The object must come from the official assembly and have non-empty text.
            if (documentObject == null || string.IsNullOrEmpty(original) || target.GetType().Assembly != OfficialAssembly) return null;
            Type type = target.GetType();
            // This relay has an empty NickName and takes its visible text from its source, so it
            // is matched through that source instead.
            if (type == typeof(GH_Relay) && documentObject.InstanceGuid == InheritedOutlineRelay) return FindInheritedOutline((GH_Relay)documentObject, original);
            string property;
            if (type == typeof(GH_Scribble))
            {
                property = "Container/Text";
                // The text must equal the scribble's current text exactly (ordinal).
                if (!string.Equals(((GH_Scribble)target).Text, original, StringComparison.Ordinal)) return null;
                // This text is translated in any document, with no catalog or file check.
                if (original == "Doubleclick Me!") return new Annotation { Source = original, Chinese = "双击编辑", Type = type };
            }
            else if (type == typeof(GH_Group) || type == typeof(GH_NumberSlider) || type == typeof(GH_Panel) || type == typeof(GH_Relay))
            {
                property = "Container/NickName";
                if (!string.Equals(documentObject.NickName, original, StringComparison.Ordinal)) return null;
            }
            else return null;
            TutorialFile file = FindFile(documentObject);
            if (file == null) return null;
            Annotation annotation;
            // The record must match on instance id, exact type, ComponentGuid, property path and
            // the exact source text. Any edit to the object's text in the tutorial turns
            // translation off for it.
            if (!file.Annotations.TryGetValue(documentObject.InstanceGuid, out annotation) || annotation.Type != type || annotation.ComponentId != documentObject.ComponentGuid || annotation.Property != property || !string.Equals(annotation.Source, original, StringComparison.Ordinal)) return null;
            return annotation;
        }

        private static Annotation FindInheritedOutline(GH_Relay relay, string original)
        {
            // Requires an empty NickName, a display name of "Outline" and exactly one source.
            if (relay.NickName != string.Empty || original != "Outline" || relay.DisplayName != original || relay.SourceCount != 1) return null;
            IGH_Param source = relay.Sources[0];
            if (source == null || source.GetType() != typeof(GH_Relay) || source.InstanceGuid != OutlineRelay || source.NickName != original || ((GH_Relay)source).DisplayName != original) return null;
            GH_Document document = relay.OnPingDocument();
            // The source must live in the same document and be the object that document returns
            // for OutlineRelay.
            if (document == null || source.OnPingDocument() != document || document.FindObject(OutlineRelay, false) != source) return null;
            TutorialFile file = FindFile(relay);
            if (file == null || file.Name != "06 Adaptive Pattern within Shape.gh") return null;
            Annotation annotation;
            // Reuses the annotation stored under OutlineRelay, checking that both relays share its
            // ComponentGuid.
            if (!file.Annotations.TryGetValue(OutlineRelay, out annotation) || annotation.Type != typeof(GH_Relay) || annotation.ComponentId != relay.ComponentGuid || annotation.ComponentId != source.ComponentGuid || annotation.Property != "Container/NickName" || annotation.Source != original) return null;
            return annotation;
        }

        private static TutorialFile FindFile(IGH_DocumentObject documentObject)
        {
            // The document must be exactly GH_Document, and the object must be registered in it
            // under its own InstanceGuid.
            GH_Document document = documentObject.OnPingDocument();
            if (document == null || document.GetType() != typeof(GH_Document) || document.FindObject(documentObject.InstanceGuid, false) != documentObject) return null;
            string path = document.FilePath;
            // When FilePath is empty, the private archive location is read instead, if that field
            // exists and is a string.
            if (string.IsNullOrEmpty(path) && ArchiveLocation != null && ArchiveLocation.FieldType == typeof(string)) path = ArchiveLocation.GetValue(document) as string;
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return null;
            path = Path.GetFullPath(path);
            TutorialFile file;
            // The file name selects the catalog entry, and the document's DocumentID must equal
            // the one recorded for that file.
            if (!Files.TryGetValue(Path.GetFileName(path), out file) || document.DocumentID != file.DocumentId) return null;
            string tutorialPath = Path.Combine(Path.GetDirectoryName(OfficialAssembly.Location), "Tutorials", file.Name);
            // Only the copy in Tutorials beside the official assembly qualifies, compared
            // case-insensitively after normalization.
            if (!string.Equals(path, tutorialPath, StringComparison.OrdinalIgnoreCase)) return null;
            // Evidence is created once per document, and Matches rehashes only when the file's
            // metadata changes.
            if (!Evidence.GetValue(document, unused => new DocumentEvidence()).Matches(path, file)) return null;
            return file;
        }

        private static GraphicsPath CreateTextPath(GH_Scribble owner, string text)
        {
            // Glyphs are laid out at the origin with the scribble's font. The path is then moved
            // so its bounds' top-left lands on A, and rotated about A by the angle of A→B.
            GraphicsPath path = new GraphicsPath();
            try
            {
                Font font = owner.Font;
                using (StringFormat format = new StringFormat()) path.AddString(text, font.FontFamily, (int)font.Style, font.Size, Point.Empty, format);
                // Text that produces no glyph points yields null, and PrepareScribble then keeps
                // the native path.
                if (path.PointCount == 0) { path.Dispose(); return null; }
                RectangleF bounds = path.GetBounds();
                PointF a = owner.A;
                PointF b = owner.B;
                using (Matrix matrix = new Matrix())
                {
                    matrix.Translate(a.X - bounds.X, a.Y - bounds.Y);
                    path.Transform(matrix);
                    matrix.Reset();
                    // For example, A=(0,0) and B=(0,10) give Atan2(10,0)=π/2, which is 90 degrees.
                    matrix.RotateAt((float)(180.0 * Math.Atan2(b.Y - a.Y, b.X - a.X) / Math.PI), a);
                    path.Transform(matrix);
                }
                return path;
            }
            catch { path.Dispose(); throw; }
        }

        /// <summary>
        /// Any failed check throws InvalidDataException. The catch then clears the dictionary, so a
        /// bad catalog disables every file instead of loading part of it.
        /// </summary>
        private static Dictionary<string, TutorialFile> ReadCatalog()
        {
            Dictionary<string, TutorialFile> result = new Dictionary<string, TutorialFile>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Stream stream = typeof(TutorialAnnotationTranslator).Assembly.GetManifestResourceStream("Elrivia.GhTutor.tutorial-annotations.zh-CN.json"))
                {
                    if (stream == null) return result;
                    AnnotationPack pack = (AnnotationPack)new DataContractJsonSerializer(typeof(AnnotationPack)).ReadObject(stream);
                    // Requires schema version 1 and exactly 84 records. Otherwise the catalog
                    // stays empty.
                    if (pack == null || pack.Version != 1 || pack.Annotations == null || pack.Annotations.Count != 84) return result;
                    foreach (Annotation annotation in pack.Annotations)
                    {
                        annotation.Type = AnnotationType(annotation.ObjectName);
                        Guid document;
                        Guid instance;
                        Guid component;
                        // Each record needs a bare ".gh" file name, a 64-character hash, three
                        // parseable GUIDs, and non-empty source and Chinese text. Its property
                        // must be "Container/Text" for a Scribble and "Container/NickName" for the
                        // other types.
                        if (annotation.Type == null || string.IsNullOrEmpty(annotation.File) || Path.GetFileName(annotation.File) != annotation.File || Path.GetExtension(annotation.File) != ".gh" || string.IsNullOrEmpty(annotation.Hash) || annotation.Hash.Length != 64 || !Guid.TryParse(annotation.Document, out document) || !Guid.TryParse(annotation.Instance, out instance) || !Guid.TryParse(annotation.Component, out component) || string.IsNullOrEmpty(annotation.Source) || string.IsNullOrEmpty(annotation.Chinese) || annotation.Property != (annotation.Type == typeof(GH_Scribble) ? "Container/Text" : "Container/NickName")) throw new InvalidDataException();
                        annotation.ComponentId = component;
                        TutorialFile file;
                        if (!result.TryGetValue(annotation.File, out file))
                        {
                            file = new TutorialFile { Name = annotation.File, Hash = annotation.Hash, DocumentId = document };
                            result.Add(file.Name, file);
                        }
                        // Records for one file must agree on hash and DocumentID, and an instance
                        // may appear only once per file.
                        if (file.Hash != annotation.Hash || file.DocumentId != document || file.Annotations.ContainsKey(instance)) throw new InvalidDataException();
                        file.Annotations.Add(instance, annotation);
                    }
                    // The 84 records must cover exactly 8 distinct files.
                    if (result.Count != 8) throw new InvalidDataException();
                }
            }
            catch { result.Clear(); }
            return result;
        }

        /// <summary>
        /// An unknown name returns null, which ReadCatalog rejects.
        /// </summary>
        private static Type AnnotationType(string name)
        {
            switch (name)
            {
                case "Group": return typeof(GH_Group);
                case "Number Slider": return typeof(GH_NumberSlider);
                case "Panel": return typeof(GH_Panel);
                case "Relay": return typeof(GH_Relay);
                case "Scribble": return typeof(GH_Scribble);
                default: return null;
            }
        }

        /// <summary>
        /// Holds what PrepareScribble swapped, so disposing restores the native text path.
        /// </summary>
        private sealed class PathScope : IDisposable
        {
            private object _attributes;
            private readonly GraphicsPath _original;
            private readonly GraphicsPath _translated;

            public PathScope(object attributes, GraphicsPath original, GraphicsPath translated)
            {
                _attributes = attributes;
                _original = original;
                _translated = translated;
            }

            /// <summary>
            /// Clearing _attributes makes a second Dispose a no-op. The original is restored only
            /// if the field still holds the translated path. The translated path is disposed in
            /// every case.
            /// </summary>
            public void Dispose()
            {
                object attributes = _attributes;
                if (attributes == null) return;
                _attributes = null;
                try { if (TextPath.GetValue(attributes) == _translated) TextPath.SetValue(attributes, _original); }
                finally { _translated.Dispose(); }
            }
        }

        /// <summary>
        /// Caches one hash verdict per document, keyed by path, catalog entry, file length, and
        /// write and creation times.
        /// </summary>
        private sealed class DocumentEvidence
        {
            private string _path;
            private TutorialFile _file;
            private long _length;
            private DateTime _written;
            private DateTime _created;
            private bool _valid;

            public bool Matches(string path, TutorialFile file)
            {
                // Serializes calls for the same document so the cached fields are updated
                // together.
                lock (this)
                {
                    FileInfo info = new FileInfo(path);
                    if (!info.Exists) { _valid = false; return false; }
                    // Unchanged metadata reuses the earlier verdict without rereading the file.
                    if (path == _path && file == _file && info.Length == _length && info.LastWriteTimeUtc == _written && info.CreationTimeUtc == _created) return _valid;
                    // Cleared before hashing, so an exception during the read leaves the verdict
                    // false.
                    _valid = false;
                    _path = path;
                    _file = file;
                    _length = info.Length;
                    _written = info.LastWriteTimeUtc;
                    _created = info.CreationTimeUtc;
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (SHA256 hash = SHA256.Create()) _valid = string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", String.Empty), file.Hash, StringComparison.Ordinal);
                    info.Refresh();
                    // Metadata is read again after hashing, so a file that changed during the read
                    // fails the check.
                    _valid = _valid && info.Exists && info.Length == _length && info.LastWriteTimeUtc == _written && info.CreationTimeUtc == _created;
                    return _valid;
                }
            }
        }

        /// <summary>
        /// One entry per tutorial .gh file, with its expected hash and DocumentID. Annotations are
        /// keyed by object InstanceGuid.
        /// </summary>
        private sealed class TutorialFile
        {
            public string Name;
            public string Hash;
            public Guid DocumentId;
            public readonly Dictionary<Guid, Annotation> Annotations = new Dictionary<Guid, Annotation>();
        }

        [DataContract]
        private sealed class AnnotationPack
        {
            /// <summary>
            /// The JSON key is "schemaVersion".
            /// </summary>
            [DataMember(Name = "schemaVersion")] public int Version { get; set; }
            [DataMember(Name = "annotations")] public List<Annotation> Annotations { get; set; }
        }

        [DataContract]
        private sealed class Annotation
        {
            /// <summary>
            /// Type and ComponentId are not read from JSON. ReadCatalog fills them from ObjectName
            /// and Component after deserializing.
            /// </summary>
            public Type Type;
            public Guid ComponentId;
            [DataMember(Name = "file")] public string File { get; set; }
            [DataMember(Name = "sha")] public string Hash { get; set; }
            [DataMember(Name = "documentId")] public string Document { get; set; }
            [DataMember(Name = "instanceGuid")] public string Instance { get; set; }
            [DataMember(Name = "componentGuid")] public string Component { get; set; }
            [DataMember(Name = "objectName")] public string ObjectName { get; set; }
            [DataMember(Name = "property")] public string Property { get; set; }
            [DataMember(Name = "source")] public string Source { get; set; }
            [DataMember(Name = "zh")] public string Chinese { get; set; }
        }
    }
}
