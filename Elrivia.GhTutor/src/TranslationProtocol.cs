/*
 * Defines the data contracts that map a JSON translation pack onto objects. The root pack holds
 * component translations, global port translations, approved extension assemblies and approved
 * user objects. Each approved user object nests an assembly profile, a port fingerprint and its
 * own component translation. Each component translation holds lists of port translations for its
 * inputs and outputs. Each JSON key comes from the DataMember Name, not from the C# property name,
 * so renaming a property leaves the format unchanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Root of the pack. Lists that are absent from the JSON stay null after reading, so consumers
    /// must handle null as well as empty.
    /// </summary>
    [DataContract]
    internal sealed class TranslationPack
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "components")]
        public List<ComponentTranslation> Components { get; set; }

        [DataMember(Name = "globalPorts")]
        public List<PortTranslation> GlobalPorts { get; set; }

        /// <summary>
        /// EmitDefaultValue = false leaves the key out when the list is null on write. A missing
        /// key reads back as null.
        /// </summary>
        [DataMember(Name = "approvedExtensions", EmitDefaultValue = false)]
        public List<ApprovedExtensionAssemblyProfile> ApprovedExtensions { get; set; }

        /// <summary>
        /// The default of 0 is not written, so a missing key and an explicit 0 read back the same.
        /// </summary>
        [DataMember(Name = "approvedUserObjectsSchemaVersion", EmitDefaultValue = false)]
        public int ApprovedUserObjectsSchemaVersion { get; set; }

        [DataMember(Name = "approvedUserObjects", EmitDefaultValue = false)]
        public List<ApprovedUserObjectProfile> ApprovedUserObjects { get; set; }
    }

    [DataContract]
    internal sealed class ApprovedExtensionAssemblyProfile
    {
        [DataMember(Name = "assemblyName")]
        public string AssemblyName { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// The JSON key is "mvid". The value is kept as text, and this contract does no parsing or
        /// format check.
        /// </summary>
        [DataMember(Name = "mvid")]
        public string ModuleVersionId { get; set; }

        [DataMember(Name = "displayName", EmitDefaultValue = false)]
        public string DisplayName { get; set; }

        [DataMember(Name = "fileName", EmitDefaultValue = false)]
        public string FileName { get; set; }
    }

    [DataContract]
    internal sealed class ApprovedUserObjectProfile
    {
        /// <summary>
        /// A version on each object, separate from the pack-level ApprovedUserObjectsSchemaVersion.
        /// </summary>
        [DataMember(Name = "schemaVersion")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "fileName")]
        public string FileName { get; set; }

        /// <summary>
        /// A long, so file sizes beyond the int range fit.
        /// </summary>
        [DataMember(Name = "fileLength")]
        public long FileLength { get; set; }

        /// <summary>
        /// Kept as plain text. Length and hex case are not checked here.
        /// </summary>
        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "baseComponentGuid")]
        public string BaseComponentGuid { get; set; }

        [DataMember(Name = "runtimeType")]
        public string RuntimeType { get; set; }

        [DataMember(Name = "runtimeAssembly")]
        public ApprovedExtensionAssemblyProfile RuntimeAssembly { get; set; }

        [DataMember(Name = "originalName")]
        public string OriginalName { get; set; }

        [DataMember(Name = "originalDescription")]
        public string OriginalDescription { get; set; }

        [DataMember(Name = "category")]
        public string Category { get; set; }

        [DataMember(Name = "subcategory")]
        public string Subcategory { get; set; }

        [DataMember(Name = "portFingerprint")]
        public UserObjectPortFingerprint PortFingerprint { get; set; }

        [DataMember(Name = "translation")]
        public ComponentTranslation Translation { get; set; }
    }

    /// <summary>
    /// A summary of a user object's ports: which fields were hashed, the resulting hash, input and
    /// output counts, and whether the fingerprint is complete.
    /// </summary>
    [DataContract]
    internal sealed class UserObjectPortFingerprint
    {
        [DataMember(Name = "algorithm")]
        public string Algorithm { get; set; }

        [DataMember(Name = "fields")]
        public string Fields { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "inputCount")]
        public int InputCount { get; set; }

        [DataMember(Name = "outputCount")]
        public int OutputCount { get; set; }

        [DataMember(Name = "complete")]
        public bool Complete { get; set; }
    }

    [DataContract]
    internal sealed class ComponentTranslation
    {
        [DataMember(Name = "componentGuid")]
        public string ComponentGuid { get; set; }

        /// <summary>
        /// The JSON key is "assembly", not "assemblyName" as in ApprovedExtensionAssemblyProfile.
        /// </summary>
        [DataMember(Name = "assembly")]
        public string AssemblyName { get; set; }

        /// <summary>
        /// The JSON key is "type".
        /// </summary>
        [DataMember(Name = "type")]
        public string TypeName { get; set; }

        [DataMember(Name = "englishName")]
        public string EnglishName { get; set; }

        [DataMember(Name = "englishAliases")]
        public List<string> EnglishAliases { get; set; }

        [DataMember(Name = "chineseAliases")]
        public List<string> ChineseAliases { get; set; }

        [DataMember(Name = "chineseName")]
        public string ChineseName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "inputs")]
        public List<PortTranslation> Inputs { get; set; }

        [DataMember(Name = "outputs")]
        public List<PortTranslation> Outputs { get; set; }
    }

    [DataContract]
    internal sealed class PortTranslation
    {
        /// <summary>
        /// Nullable, so a missing or null "index" stays distinct from port 0.
        /// </summary>
        [DataMember(Name = "index")]
        public int? Index { get; set; }

        [DataMember(Name = "english")]
        public string English { get; set; }

        [DataMember(Name = "englishNickname")]
        public string EnglishNickname { get; set; }

        /// <summary>
        /// Left out on write when null.
        /// </summary>
        [DataMember(Name = "englishDescription", EmitDefaultValue = false)]
        public string EnglishDescription { get; set; }

        [DataMember(Name = "chinese")]
        public string Chinese { get; set; }

        /// <summary>
        /// In TutorialAnnotationTranslator.ResolvePort this holds the Chinese sentence, while
        /// EnglishDescription holds the English text.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
    }
}
