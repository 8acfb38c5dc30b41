/*
 * Turns a JSON translation pack into a catalog that maps Grasshopper components, user objects and
 * their ports to Chinese text. The pack comes from a file beside the plugin or from an embedded
 * resource. A translation is returned only when the live object's identity agrees with the pack.
 * Component entries are indexed by GUID and must also match on type name, assembly file name,
 * English name, and either a core assembly in Grasshopper's own folder or an approved extension
 * assembly profile. User-object profiles are accepted all-or-nothing at construction, activated
 * per .ghuser path after a length and SHA-256 check, and matched on document objects through
 * runtime metadata and a SHA-256 fingerprint of the port list. Activation state lives in several
 * dictionaries under one lock, and files are rechecked by size and write time at most once per
 * second per profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;

namespace Elrivia.GhTutor
{
    /// <summary>
    /// Component entries, global ports and extension profiles are filled only by the constructor.
    /// The user-object activation maps change later, during Resolve calls, under
    /// _approvedUserObjectLock.
    /// </summary>
    internal sealed class TranslationCatalog
    {
        /// <summary>
        /// Manifest resource that Load reads when no usable local file exists; if the resource is
        /// missing, Load throws.
        /// </summary>
        private const string EmbeddedResourceName = "Elrivia.GhTutor.translations.zh-CN.json";
        /// <summary>
        /// Fixed identity of the one extension assembly that IsApprovedExtensionType accepts.
        /// VerifyAssemblyAgainstProfile compares the loaded assembly's name, version string,
        /// manifest module version id and file name against these values.
        /// </summary>
        private const string OpenNestAssemblyFileName = "OpenNest.gha";
        private const string OpenNestAssemblyVersion = "1.0.0.0";
        private const string OpenNestModuleVersionId = "af03e0d3-8442-49e2-811a-0180e32b6acc";
        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this makes a one-second recheck interval;
        /// Math.Max keeps it at least one tick.
        /// </summary>
        private static readonly long UserObjectFileCheckIntervalTicks = Math.Max(1L, Stopwatch.Frequency);
        /// <summary>
        /// File names, not simple assembly names, of the assemblies counted as official; the
        /// comparison ignores case. IsTrustedOfficialCoreType also requires the file to sit under
        /// the folder of GH_Component's assembly, and entries whose AssemblyName is not in this set
        /// count toward ApprovedExtensionEntryCount.
        /// </summary>
        private static readonly HashSet<string> GrasshopperCoreAssemblies =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Grasshopper.dll", "CurveComponents.gha", "FieldComponents.gha",
                "GalapagosComponents.gha", "GhPython.gha", "IOComponents.gha",
                "Kangaroo2Component.gha", "MathComponents.gha", "RhinoCodePluginGH.gha",
                "ScriptComponents.gha", "SurfaceComponents.gha",
                "TriangulationComponents.gha", "VectorComponents.gha", "XformComponents.gha"
            };
        /// <summary>
        /// The constructor registers this first, before any pack profile, and
        /// IsApprovedExtensionType checks only against it.
        /// </summary>
        private static readonly ApprovedExtensionAssemblyProfile OpenNestProfile =
            new ApprovedExtensionAssemblyProfile
            {
                DisplayName = "OpenNest",
                AssemblyName = "OpenNest",
                FileName = OpenNestAssemblyFileName,
                Version = OpenNestAssemblyVersion,
                ModuleVersionId = OpenNestModuleVersionId
            };
        /// <summary>
        /// Both the pack-level ApprovedUserObjectsSchemaVersion and every profile's SchemaVersion
        /// must equal this value; otherwise no user-object profile is accepted.
        /// </summary>
        private const int ApprovedUserObjectSchemaVersion = 1;
        /// <summary>
        /// A profile's fingerprint Fields text must equal this exactly. It lists, in order, the
        /// columns AppendUserObjectPortRows joins for each port, so changing either side stops
        /// every stored fingerprint from matching.
        /// </summary>
        private const string UserObjectPortFingerprintFields =
            "direction,index,name,nickname,access,optional,typeName,runtimeType.fullName";
        /// <summary>
        /// Static cache shared by every catalog, holding IsApprovedExtensionType results per loaded
        /// Assembly. It is checked only against OpenNestProfile, and entries are never removed.
        /// </summary>
        private static readonly object ApprovedExtensionLock = new object();
        private static readonly Dictionary<Assembly, bool> ApprovedExtensionCache =
            new Dictionary<Assembly, bool>();
        /// <summary>
        /// Per-instance cache for IsConfiguredApprovedExtensionType. It cannot be static because
        /// its results depend on this catalog's _approvedExtensionProfiles.
        /// </summary>
        private readonly object _configuredExtensionCacheLock = new object();
        private readonly Dictionary<Assembly, bool> _configuredExtensionCache = new Dictionary<Assembly, bool>();
        /// <summary>
        /// Approved profiles grouped by trimmed assembly name, ignoring case; one assembly name may
        /// hold several profiles with different versions, module ids or files.
        /// </summary>
        private readonly Dictionary<string, List<ApprovedExtensionAssemblyProfile>> _approvedExtensionProfiles =
            new Dictionary<string, List<ApprovedExtensionAssemblyProfile>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Deduplication keys built from name, version, module id and file name; their count,
        /// including OpenNest, is ApprovedExtensionProfileCount.
        /// </summary>
        private readonly HashSet<string> _approvedExtensionProfileKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GUID index of verified entries: only entries with a parseable non-empty GUID and a
        /// supported identity shape. A later entry with the same GUID overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<Guid, ComponentTranslation> _byGuid =
            new Dictionary<Guid, ComponentTranslation>();
        /// <summary>
        /// Fallback port names, keyed by Normalize(English) and holding the Chinese text; a later
        /// duplicate key overwrites the earlier value.
        /// </summary>
        private readonly Dictionary<string, string> _globalPorts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every pack component with a non-blank ChineseName, in pack order, whether or not it
        /// reached _byGuid.
        /// </summary>
        private readonly List<ComponentTranslation> _entries = new List<ComponentTranslation>();
        /// <summary>
        /// Component translations that ResolvePortTranslation serves ports for: all entries in
        /// _entries plus the Translation of each currently active user-object profile.
        /// </summary>
        private readonly HashSet<ComponentTranslation> _trustedEntries =
            new HashSet<ComponentTranslation>();
        /// <summary>
        /// Active profiles grouped by BaseComponentGuid; ResolveApprovedUserObject looks candidates
        /// up here by the document object's ComponentGuid.
        /// </summary>
        private readonly Dictionary<Guid, List<ApprovedUserObjectProfile>> _approvedUserObjectsByBaseGuid =
            new Dictionary<Guid, List<ApprovedUserObjectProfile>>();
        /// <summary>
        /// Full .ghuser path mapped to the single profile it was activated for.
        /// </summary>
        private readonly Dictionary<string, ApprovedUserObjectProfile> _approvedUserObjectsByProxyPath =
            new Dictionary<string, ApprovedUserObjectProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Accepted profiles in pack order; the list is left empty when any profile fails
        /// validation or is a duplicate.
        /// </summary>
        private readonly List<ApprovedUserObjectProfile> _approvedUserObjectProfiles =
            new List<ApprovedUserObjectProfile>();
        /// <summary>
        /// Profiles that have at least one activated path; its count is published as
        /// ActiveApprovedUserObjectCount.
        /// </summary>
        private readonly HashSet<ApprovedUserObjectProfile> _activeApprovedUserObjects =
            new HashSet<ApprovedUserObjectProfile>();
        /// <summary>
        /// Length, hash and write time of each .ghuser path, kept so files whose length and write
        /// time are unchanged are not rehashed.
        /// </summary>
        private readonly Dictionary<string, UserObjectFileIdentity> _userObjectFileIdentityCache =
            new Dictionary<string, UserObjectFileIdentity>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse of _approvedUserObjectsByProxyPath; a profile is deactivated only when its last
        /// path is removed from this set.
        /// </summary>
        private readonly Dictionary<ApprovedUserObjectProfile, HashSet<string>>
            _approvedUserObjectPathsByProfile =
            new Dictionary<ApprovedUserObjectProfile, HashSet<string>>();
        /// <summary>
        /// Stopwatch timestamp before which ApprovedUserObjectProfileHasCurrentFile answers from
        /// cached state without touching the file system.
        /// </summary>
        private readonly Dictionary<ApprovedUserObjectProfile, long>
            _approvedUserObjectNextFileCheckTicks =
            new Dictionary<ApprovedUserObjectProfile, long>();
        /// <summary>
        /// Guards every user-object map above and the _trustedEntries changes made by activation
        /// and deactivation.
        /// </summary>
        private readonly object _approvedUserObjectLock = new object();
        /// <summary>
        /// Proxy count at the last component-server scan; -1 forces the first scan. Later scans run
        /// only when the current count differs from this value.
        /// </summary>
        private int _lastUserObjectProxyScanCount = -1;
        /// <summary>
        /// Set when the constructor received a proxy list; RefreshApprovedUserObjectProxies then
        /// never scans the component server.
        /// </summary>
        private bool _usesInjectedUserObjectProxies;

        /// <summary>
        /// Used by Load: it passes no proxies, so user objects are found by scanning the component
        /// server.
        /// </summary>
        private TranslationCatalog(TranslationPack pack, string sourceDescription)
            : this(pack, sourceDescription, null)
        {
        }

        internal TranslationCatalog(
            TranslationPack pack,
            string sourceDescription,
            IEnumerable<IGH_ObjectProxy> userObjectProxies)
        {
            // A null pack produces an empty catalog whose version reads "unknown".
            pack = pack ?? new TranslationPack();
            PackVersion = pack.Version ?? "unknown";
            SourceDescription = sourceDescription ?? "内置词库";
            // Extension profiles are registered before the component loop because
            // HasSupportedIdentityShape consults them. Adding OpenNest first means a pack profile
            // with the same four key fields is dropped as a duplicate.
            AddApprovedExtensionProfile(OpenNestProfile);
            if (pack.ApprovedExtensions != null)
            {
                foreach (ApprovedExtensionAssemblyProfile profile in pack.ApprovedExtensions)
                {
                    AddApprovedExtensionProfile(profile);
                }
            }

            if (pack.GlobalPorts != null)
            {
                foreach (PortTranslation port in pack.GlobalPorts)
                {
                    AddPort(_globalPorts, port);
                }
            }

            if (pack.Components != null)
            {
                foreach (ComponentTranslation entry in pack.Components)
                {
                    // Entries without Chinese text are skipped entirely and count toward neither
                    // EntryCount nor FailOpenEntryCount.
                    if (entry == null || string.IsNullOrWhiteSpace(entry.ChineseName))
                    {
                        continue;
                    }
                    _entries.Add(entry);
                    // Every kept entry goes into _trustedEntries, even one that later fails the
                    // GUID or identity checks, so port lookup still works for it when a caller
                    // passes it in, for example from Entries.
                    _trustedEntries.Add(entry);
                    Guid guid = Guid.Empty;
                    // Short-circuit order matters: guid stays Empty unless TryParse succeeds, and
                    // an all-zero GUID is rejected like a missing one.
                    bool hasGuid = !string.IsNullOrWhiteSpace(entry.ComponentGuid)
                                   && Guid.TryParse(entry.ComponentGuid, out guid)
                                   && guid != Guid.Empty;
                    if (hasGuid && HasSupportedIdentityShape(entry))
                    {
                        _byGuid[guid] = entry;
                    }
                }
            }
            // Counted after the loop, over the final index, so entries overwritten by a duplicate
            // GUID are not counted. Every index entry whose AssemblyName is not a core file is, by
            // HasSupportedIdentityShape, backed by an extension profile.
            foreach (ComponentTranslation verified in _byGuid.Values)
            {
                if (!GrasshopperCoreAssemblies.Contains(verified.AssemblyName))
                {
                    ApprovedExtensionEntryCount++;
                }
            }
            // Runs last and touches only user-object state, so rejecting the user-object profiles
            // leaves the component entries intact.
            ActivateApprovedUserObjects(pack, userObjectProxies);
        }

        public string PackVersion { get; }
        public string SourceDescription { get; }
        public int EntryCount { get { return _entries.Count; } }
        /// <summary>
        /// Pack component entries plus accepted user-object profiles, whether or not any
        /// user-object file has been activated.
        /// </summary>
        public int ControlledObjectProfileCount
        {
            get { return EntryCount + ApprovedUserObjectProfileCount; }
        }
        public int VerifiedEntryCount { get { return _byGuid.Count; } }
        /// <summary>
        /// Verified entries whose assembly file is one of GrasshopperCoreAssemblies.
        /// </summary>
        public int OfficialVerifiedEntryCount { get { return VerifiedEntryCount - ApprovedExtensionEntryCount; } }
        public int ApprovedExtensionEntryCount { get; private set; }
        public int ApprovedExtensionProfileCount { get { return _approvedExtensionProfileKeys.Count; } }
        public int ApprovedUserObjectProfileCount { get; private set; }
        public int ActiveApprovedUserObjectCount { get; private set; }
        /// <summary>
        /// Summed from the fingerprint counts of accepted profiles when they are loaded, not from
        /// live objects.
        /// </summary>
        public int ApprovedUserObjectInputPortCount { get; private set; }
        public int ApprovedUserObjectOutputPortCount { get; private set; }
        public int ApprovedUserObjectTranslatedPortCount
        {
            get { return ApprovedUserObjectInputPortCount + ApprovedUserObjectOutputPortCount; }
        }
        /// <summary>
        /// Pack entries that are not in the GUID index, so Resolve never returns them: those
        /// without a valid GUID or supported identity shape, plus earlier entries overwritten by a
        /// later duplicate GUID.
        /// </summary>
        public int FailOpenEntryCount { get { return EntryCount - VerifiedEntryCount; } }
        public IEnumerable<ComponentTranslation> Entries
        {
            // Yields one item at a time, so callers cannot cast the result back to the list and
            // change it.
            get { foreach (ComponentTranslation entry in _entries) yield return entry; }
        }

        /// <summary>
        /// Prefers translations.zh-CN.json beside the plugin assembly, but only if it deserializes
        /// and holds at least one component. Any exception while reading it is swallowed. Otherwise
        /// the embedded resource is used: a missing resource throws InvalidOperationException, and
        /// a malformed one lets the serializer exception reach the caller.
        /// </summary>
        public static TranslationCatalog Load()
        {
            TranslationPack pack = null;
            string source = null;
            // If GetDirectoryName returns null, Path.Combine yields the bare file name, which
            // File.Exists resolves against the current working directory.
            string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string localFile = Path.Combine(directory, "translations.zh-CN.json");
            if (File.Exists(localFile))
            {
                try
                {
                    using (FileStream stream = File.OpenRead(localFile))
                    {
                        TranslationPack localPack = ReadPack(stream);
                        if (IsUsablePack(localPack))
                        {
                            pack = localPack;
                            source = "安装目录本地词库";
                        }
                    }
                }
                catch
                {
                    // The embedded pack remains the deterministic fallback.
                }
            }

            if (pack == null)
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    EmbeddedResourceName))
                {
                    if (stream == null)
                    {
                        throw new InvalidOperationException("找不到内置中文词库。");
                    }
                    pack = ReadPack(stream);
                    source = "插件内置词库";
                }
            }

            // The embedded pack is not checked with IsUsablePack; if ReadPack returns null, the
            // catalog is simply empty.
            return new TranslationCatalog(pack ?? new TranslationPack(), source ?? "插件内置词库");
        }

        /// <summary>
        /// A user object reports its base component's GUID, so the approved user-object path is
        /// tried first; otherwise the object would pick up the base component's entry. A component
        /// entry is returned only when GUID, type and assembly identity, and English name or alias
        /// all match. Any exception leaves the object untranslated.
        /// </summary>
        public ComponentTranslation Resolve(IGH_DocumentObject documentObject)
        {
            if (documentObject == null) return null;
            try
            {
                ComponentTranslation approvedUserObject = ResolveApprovedUserObject(documentObject);
                if (approvedUserObject != null)
                {
                    return approvedUserObject;
                }
                ComponentTranslation entry;
                if (_byGuid.TryGetValue(documentObject.ComponentGuid, out entry)
                    && IdentityMatchesConfiguredEntry(entry, documentObject.GetType())
                    && ObjectEnglishNameMatches(entry, documentObject.Name))
                {
                    return entry;
                }
            }
            catch
            {
                // Component identity or loaded-assembly lookup is untrusted; leave it untranslated.
            }
            return null;
        }

        /// <summary>
        /// Proxies of kind UserObject resolve only through approved profiles, never through the
        /// GUID index, even when their GUID has an entry. Resolving a proxy can also activate its
        /// file as a side effect.
        /// </summary>
        public ComponentTranslation Resolve(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return null;
            try
            {
                if (proxy.Kind == GH_ObjectType.UserObject)
                {
                    return ResolveApprovedUserObjectProxy(proxy);
                }
                ComponentTranslation entry;
                if (_byGuid.TryGetValue(proxy.Guid, out entry)
                    && IdentityMatchesConfiguredEntry(entry, proxy.Type)
                    && ProxyEnglishNameMatches(entry, proxy))
                {
                    return entry;
                }
            }
            catch
            {
                // Same fail-open behavior for sidebar proxies.
            }
            return null;
        }

        /// <summary>
        /// Convenience wrapper that returns just the Chinese text, or null when no translation
        /// applies.
        /// </summary>
        public string ResolvePort(ComponentTranslation component, IGH_Param parameter,
                                  bool input, int index)
        {
            PortTranslation translation = ResolvePortTranslation(component, parameter, input, index);
            return translation != null ? translation.Chinese : null;
        }

        /// <summary>
        /// Lookup order: expandable-port rules; the port at the same index, but only if its English
        /// name or nickname matches the parameter; a unique normalized name or nickname match; then
        /// the global table by Name, then NickName. For example, input index 2 named "Radius" takes
        /// the index-2 entry if that entry says "Radius", and otherwise falls through to the name
        /// search.
        /// </summary>
        public PortTranslation ResolvePortTranslation(ComponentTranslation component, IGH_Param parameter,
                                                      bool input, int index)
        {
            // Components not in _trustedEntries get no port text, which includes translations of
            // user-object profiles that are no longer active.
            if (component == null || parameter == null || !_trustedEntries.Contains(component)) return null;
            PortTranslation expandable;
            if (ExpandableComponentPorts.TryResolve(component, parameter, input, out expandable))
            {
                return expandable;
            }
            List<PortTranslation> ports = input ? component.Inputs : component.Outputs;
            PortTranslation indexed = FindIndexedPort(ports, index);
            if (indexed != null && PortIdentityMatches(indexed, parameter)) return indexed;
            PortTranslation exact = FindExactPortTranslation(ports, parameter.Name, parameter.NickName);
            if (exact != null) return exact;
            string fallback = FindGlobalPort(parameter.Name) ?? FindGlobalPort(parameter.NickName);
            // The global fallback builds a new PortTranslation on each call, carrying only the
            // Chinese text.
            return string.IsNullOrWhiteSpace(fallback) ? null : new PortTranslation { Chinese = fallback };
        }

        /// <summary>
        /// The as-cast gives null when the root is not a TranslationPack; serializer exceptions
        /// reach the caller.
        /// </summary>
        private static TranslationPack ReadPack(Stream stream)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(TranslationPack));
            return serializer.ReadObject(stream) as TranslationPack;
        }

        /// <summary>
        /// A pack needs at least one component entry to replace the embedded one; global ports or
        /// extensions alone are not enough.
        /// </summary>
        private static bool IsUsablePack(TranslationPack pack)
        {
            return pack != null && pack.Components != null && pack.Components.Count > 0;
        }

        /// <summary>
        /// Profiles are accepted first. An injected proxy list is activated once, right now;
        /// otherwise the component server is scanned now and again on later
        /// ResolveApprovedUserObject calls.
        /// </summary>
        private void ActivateApprovedUserObjects(
            TranslationPack pack, IEnumerable<IGH_ObjectProxy> suppliedProxies)
        {
            if (!TryAcceptApprovedUserObjectProfiles(pack))
            {
                return;
            }
            // If acceptance failed, this line is never reached, but Refresh still returns early
            // because the profile list is empty.
            _usesInjectedUserObjectProxies = suppliedProxies != null;
            if (suppliedProxies != null)
            {
                TryActivateApprovedUserObjectProxies(suppliedProxies);
            }
            else
            {
                RefreshApprovedUserObjectProxies();
            }
        }

        /// <summary>
        /// All or nothing: a wrong schema version, an invalid profile or a duplicate clears the
        /// list and returns false, and the count properties keep their zero defaults.
        /// </summary>
        private bool TryAcceptApprovedUserObjectProfiles(TranslationPack pack)
        {
            if (pack == null || pack.ApprovedUserObjects == null)
            {
                return false;
            }
            if (pack.ApprovedUserObjectsSchemaVersion != ApprovedUserObjectSchemaVersion)
            {
                return false;
            }
            HashSet<string> files =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> runtimeKeys =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int inputCount = 0;
            int outputCount = 0;
            foreach (ApprovedUserObjectProfile profile in pack.ApprovedUserObjects)
            {
                if (!IsValidApprovedUserObjectProfile(profile))
                {
                    _approvedUserObjectProfiles.Clear();
                    return false;
                }
                // The file key pairs the name with its hash, compared ignoring case. A repeated
                // file key or runtime key rejects the whole set, since two profiles for one file
                // or one runtime identity could not be told apart when matching.
                string fileKey = profile.FileName + "\n" + profile.Sha256;
                string runtimeKey = GetApprovedUserObjectRuntimeKey(profile);
                // Short-circuit order: a duplicate file key is found before its runtime key is
                // added.
                if (!files.Add(fileKey) || !runtimeKeys.Add(runtimeKey))
                {
                    _approvedUserObjectProfiles.Clear();
                    return false;
                }
                _approvedUserObjectProfiles.Add(profile);
                inputCount += profile.PortFingerprint.InputCount;
                outputCount += profile.PortFingerprint.OutputCount;
            }
            ApprovedUserObjectProfileCount = _approvedUserObjectProfiles.Count;
            ApprovedUserObjectInputPortCount = inputCount;
            ApprovedUserObjectOutputPortCount = outputCount;
            return true;
        }

        private static bool IsValidApprovedUserObjectProfile(ApprovedUserObjectProfile profile)
        {
            // Structural rules: the file name is a plain name ending in .ghuser, the length is
            // positive, the hash is 64 uppercase hex digits, DisplayName equals OriginalName
            // exactly, and description, category, subcategory and runtime type are non-blank.
            if (profile == null
                || profile.SchemaVersion != ApprovedUserObjectSchemaVersion
                || !IsPlainFileOrAssemblyName(profile.FileName)
                || !profile.FileName.EndsWith(".ghuser", StringComparison.OrdinalIgnoreCase)
                || profile.FileLength <= 0
                || !IsUpperHexSha256(profile.Sha256)
                || string.IsNullOrWhiteSpace(profile.DisplayName)
                || string.IsNullOrWhiteSpace(profile.OriginalName)
                || !string.Equals(profile.DisplayName, profile.OriginalName, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(profile.OriginalDescription)
                || string.IsNullOrWhiteSpace(profile.Category)
                || string.IsNullOrWhiteSpace(profile.Subcategory)
                || string.IsNullOrWhiteSpace(profile.RuntimeType))
            {
                return false;
            }

            Guid baseGuid;
            // BaseComponentGuid must already be in hyphenated "D" form; only letter case may
            // differ, so a braced form fails. RuntimeAssembly must be an exact profile with no
            // DisplayName.
            if (!Guid.TryParse(profile.BaseComponentGuid, out baseGuid)
                || baseGuid == Guid.Empty
                || !string.Equals(profile.BaseComponentGuid, baseGuid.ToString("D"),
                                   StringComparison.OrdinalIgnoreCase)
                || !IsValidExactAssemblyProfile(profile.RuntimeAssembly, false))
            {
                return false;
            }

            // The fingerprint must declare SHA-256, list exactly the expected fields, be Complete,
            // carry an uppercase hex hash, and have non-negative port counts.
            UserObjectPortFingerprint fingerprint = profile.PortFingerprint;
            if (fingerprint == null
                || !string.Equals(fingerprint.Algorithm, "SHA-256", StringComparison.Ordinal)
                || !string.Equals(fingerprint.Fields, UserObjectPortFingerprintFields,
                                  StringComparison.Ordinal)
                || !fingerprint.Complete
                || !IsUpperHexSha256(fingerprint.Sha256)
                || fingerprint.InputCount < 0
                || fingerprint.OutputCount < 0)
            {
                return false;
            }

            // The translation carries no identity of its own; the profile supplies it. Its
            // EnglishName must equal OriginalName, both alias lists must exist (they may be
            // empty), and each port list must have exactly the fingerprint's count.
            ComponentTranslation translation = profile.Translation;
            return translation != null
                && string.IsNullOrWhiteSpace(translation.ComponentGuid)
                && string.IsNullOrWhiteSpace(translation.AssemblyName)
                && string.IsNullOrWhiteSpace(translation.TypeName)
                && string.Equals(translation.EnglishName, profile.OriginalName, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(translation.ChineseName)
                && !string.IsNullOrWhiteSpace(translation.Description)
                && translation.EnglishAliases != null
                && translation.ChineseAliases != null
                && IsValidUserObjectPortTranslations(translation.Inputs,
                                                     fingerprint.InputCount)
                && IsValidUserObjectPortTranslations(translation.Outputs,
                                                      fingerprint.OutputCount);
        }

        private static bool IsValidExactAssemblyProfile(
            ApprovedExtensionAssemblyProfile profile, bool allowDisplayName)
        {
            Version version;
            Guid moduleVersionId;
            if (profile == null
                || !IsPlainFileOrAssemblyName(profile.AssemblyName)
                || !IsPlainFileOrAssemblyName(profile.FileName)
                || (!allowDisplayName && !string.IsNullOrWhiteSpace(profile.DisplayName))
                || !Version.TryParse(profile.Version, out version) || version == null
                || !string.Equals(version.ToString(), profile.Version, StringComparison.Ordinal)
                || !Guid.TryParse(profile.ModuleVersionId, out moduleVersionId)
                || moduleVersionId == Guid.Empty
                || !string.Equals(profile.ModuleVersionId, moduleVersionId.ToString("D"),
                                  StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Port i must carry Index i, so with expectedCount 2 the list must be [Index 0, Index 1],
        /// in that order. English names and nicknames may be null but must not contain the
        /// separator characters; Chinese text and Description are required.
        /// </summary>
        private static bool IsValidUserObjectPortTranslations(
            List<PortTranslation> ports, int expectedCount)
        {
            if (ports == null || ports.Count != expectedCount)
            {
                return false;
            }
            for (int i = 0; i < ports.Count; i++)
            {
                PortTranslation port = ports[i];
                if (port == null
                    || port.Index != i
                    || !IsSeparatorFreeText(port.English)
                    || !IsSeparatorFreeText(port.EnglishNickname)
                    || string.IsNullOrWhiteSpace(port.Chinese)
                    || string.IsNullOrWhiteSpace(port.Description))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// U+001E and U+001F are the row and field separators used in the runtime key and the port
        /// fingerprint payload; null counts as separator-free.
        /// </summary>
        private static bool IsSeparatorFreeText(string value)
        {
            return value == null
                   || (value.IndexOf('\u001E') < 0 && value.IndexOf('\u001F') < 0);
        }

        /// <summary>
        /// Used only for duplicate detection when profiles are accepted. RuntimeAssembly and
        /// PortFingerprint are non-null here because validation ran first, and counts use the
        /// invariant culture so the key does not depend on locale.
        /// </summary>
        private static string GetApprovedUserObjectRuntimeKey(
            ApprovedUserObjectProfile profile)
        {
            ApprovedExtensionAssemblyProfile runtime = profile.RuntimeAssembly;
            UserObjectPortFingerprint fingerprint = profile.PortFingerprint;
            return string.Join("\u001F", new[]
            {
                profile.BaseComponentGuid, profile.RuntimeType, runtime.AssemblyName,
                runtime.Version, runtime.ModuleVersionId, runtime.FileName,
                profile.OriginalName, profile.OriginalDescription, profile.Category,
                profile.Subcategory, fingerprint.Sha256,
                fingerprint.InputCount.ToString(CultureInfo.InvariantCulture),
                fingerprint.OutputCount.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Returns early for injected proxies, when there are no profiles, or before the component
        /// server exists. It rescans only when the proxy count has changed.
        /// </summary>
        private void RefreshApprovedUserObjectProxies()
        {
            if (_usesInjectedUserObjectProxies || _approvedUserObjectProfiles.Count == 0)
            {
                return;
            }
            try
            {
                if (!Instances.IsComponentServer)
                {
                    return;
                }
                int proxyCount = Instances.ComponentServer.ObjectProxies.Count;
                lock (_approvedUserObjectLock)
                {
                    if (_lastUserObjectProxyScanCount == proxyCount)
                    {
                        return;
                    }
                }
                List<IGH_ObjectProxy> proxies = new List<IGH_ObjectProxy>();
                foreach (IGH_ObjectProxy proxy in Instances.ComponentServer.ObjectProxies)
                {
                    proxies.Add(proxy);
                }
                // The count is stored only after the copy succeeds, so if enumeration throws, the
                // next call retries the scan.
                lock (_approvedUserObjectLock)
                {
                    _lastUserObjectProxyScanCount = proxyCount;
                }
                TryActivateApprovedUserObjectProxies(proxies);
            }
            catch
            {
                // Preserve fail-open loading if Grasshopper is still initializing.
            }
        }

        /// <summary>
        /// Each proxy runs in its own try block, so one proxy that throws does not stop the others.
        /// </summary>
        private void TryActivateApprovedUserObjectProxies(
            IEnumerable<IGH_ObjectProxy> proxies)
        {
            if (proxies == null)
            {
                return;
            }
            foreach (IGH_ObjectProxy proxy in proxies)
            {
                try
                {
                    TryActivateApprovedUserObjectProxy(proxy);
                }
                catch
                {
                    // One malformed third-party proxy must not block the pack.
                }
            }
        }

        /// <summary>
        /// Already-active path: a description mismatch returns null without deactivating; an
        /// unchanged file returns the same profile; otherwise the path is deactivated and matched
        /// again. New path: the cached identity is reused if length and write time still agree,
        /// else the file is rehashed. Activation needs exactly one profile with the same file name,
        /// length, hash and description.
        /// </summary>
        private ApprovedUserObjectProfile TryActivateApprovedUserObjectProxy(
            IGH_ObjectProxy proxy)
        {
            string path;
            if (!TryGetUserObjectProxyPath(proxy, out path))
            {
                return null;
            }
            lock (_approvedUserObjectLock)
            {
                ApprovedUserObjectProfile activated;
                if (_approvedUserObjectsByProxyPath.TryGetValue(path, out activated))
                {
                    if (!ProxyDescriptionMatches(activated, proxy))
                    {
                        return null;
                    }
                    UserObjectFileIdentity activeIdentity;
                    if (_userObjectFileIdentityCache.TryGetValue(path, out activeIdentity)
                        && UserObjectFileIdentityIsUnchanged(path, activeIdentity))
                    {
                        return activated;
                    }
                    DeactivateApprovedUserObjectPath(path, activated);
                }

                string fileName = Path.GetFileName(path);
                UserObjectFileIdentity identity;
                // Identities are cached even when no profile matches, so a file that is not
                // approved is not rehashed on every call while its length and write time stay the
                // same.
                if (_userObjectFileIdentityCache.TryGetValue(path, out identity)
                    && !UserObjectFileIdentityIsUnchanged(path, identity))
                {
                    _userObjectFileIdentityCache.Remove(path);
                    identity = null;
                }
                if (identity == null)
                {
                    identity = ReadUserObjectFileIdentity(path);
                    if (identity == null)
                    {
                        return null;
                    }
                    _userObjectFileIdentityCache.Add(path, identity);
                }
                ApprovedUserObjectProfile matched = null;
                int matches = 0;
                foreach (ApprovedUserObjectProfile profile in _approvedUserObjectProfiles)
                {
                    if (!string.Equals(profile.FileName, fileName, StringComparison.OrdinalIgnoreCase)
                        || profile.FileLength != identity.FileLength
                        || !string.Equals(profile.Sha256, identity.Sha256, StringComparison.Ordinal)
                        || !ProxyDescriptionMatches(profile, proxy))
                    {
                        continue;
                    }
                    matched = profile;
                    matches++;
                }
                // Zero or several matches both yield null and leave the path unactivated.
                if (matches != 1)
                {
                    return null;
                }

                // The path cannot already be present: it was either never activated or was just
                // deactivated above.
                _approvedUserObjectsByProxyPath.Add(path, matched);
                HashSet<string> paths;
                if (!_approvedUserObjectPathsByProfile.TryGetValue(matched, out paths))
                {
                    paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _approvedUserObjectPathsByProfile.Add(matched, paths);
                }
                paths.Add(path);
                // Each activation pushes the profile's recheck deadline one interval into the
                // future.
                _approvedUserObjectNextFileCheckTicks[matched] =
                    Stopwatch.GetTimestamp() + UserObjectFileCheckIntervalTicks;
                // Only the first path for a profile adds it to the base-GUID index and
                // _trustedEntries; later paths for the same profile just join its path set.
                if (_activeApprovedUserObjects.Add(matched))
                {
                    // Parse cannot fail here because validation already parsed the same text with
                    // TryParse.
                    Guid baseGuid = Guid.Parse(matched.BaseComponentGuid);
                    List<ApprovedUserObjectProfile> byGuid;
                    if (!_approvedUserObjectsByBaseGuid.TryGetValue(baseGuid, out byGuid))
                    {
                        byGuid = new List<ApprovedUserObjectProfile>();
                        _approvedUserObjectsByBaseGuid.Add(baseGuid, byGuid);
                    }
                    byGuid.Add(matched);
                    _trustedEntries.Add(matched.Translation);
                    ActiveApprovedUserObjectCount = _activeApprovedUserObjects.Count;
                }
                return matched;
            }
        }

        /// <summary>
        /// Both callers hold _approvedUserObjectLock. The path and its cached identity are always
        /// removed; the profile itself leaves the base-GUID index, _trustedEntries and the deadline
        /// map only once its last path is gone.
        /// </summary>
        private void DeactivateApprovedUserObjectPath(
            string fullPath, ApprovedUserObjectProfile profile)
        {
            _approvedUserObjectsByProxyPath.Remove(fullPath);
            _userObjectFileIdentityCache.Remove(fullPath);
            HashSet<string> paths;
            if (_approvedUserObjectPathsByProfile.TryGetValue(profile, out paths))
            {
                paths.Remove(fullPath);
                if (paths.Count > 0)
                {
                    return;
                }
                _approvedUserObjectPathsByProfile.Remove(profile);
            }
            // A profile that was not active needs no further cleanup.
            if (!_activeApprovedUserObjects.Remove(profile))
            {
                return;
            }
            Guid baseGuid = Guid.Parse(profile.BaseComponentGuid);
            List<ApprovedUserObjectProfile> byGuid;
            if (_approvedUserObjectsByBaseGuid.TryGetValue(baseGuid, out byGuid))
            {
                byGuid.Remove(profile);
                if (byGuid.Count == 0)
                {
                    _approvedUserObjectsByBaseGuid.Remove(baseGuid);
                }
            }
            _trustedEntries.Remove(profile.Translation);
            _approvedUserObjectNextFileCheckTicks.Remove(profile);
            ActiveApprovedUserObjectCount = _activeApprovedUserObjects.Count;
        }

        /// <summary>
        /// No paths means false. Before the deadline it returns true without file I/O. Otherwise it
        /// pushes the deadline forward, compares each path's length and write time with its cached
        /// identity without rehashing, and deactivates stale paths. For example, with two paths
        /// where one file was deleted, that path is dropped and the result is true.
        /// </summary>
        private bool ApprovedUserObjectProfileHasCurrentFile(ApprovedUserObjectProfile profile)
        {
            lock (_approvedUserObjectLock)
            {
                HashSet<string> paths;
                if (!_approvedUserObjectPathsByProfile.TryGetValue(profile, out paths)
                    || paths.Count == 0)
                {
                    return false;
                }

                long now = Stopwatch.GetTimestamp();
                long nextCheck;
                if (_approvedUserObjectNextFileCheckTicks.TryGetValue(profile, out nextCheck)
                    && now < nextCheck)
                {
                    return true;
                }
                // The deadline is set before the scan; if every path turns out stale, deactivating
                // the last one removes this entry again.
                _approvedUserObjectNextFileCheckTicks[profile] =
                    now + UserObjectFileCheckIntervalTicks;

                List<string> stale = new List<string>();
                bool hasCurrent = false;
                foreach (string path in paths)
                {
                    UserObjectFileIdentity identity;
                    if (_userObjectFileIdentityCache.TryGetValue(path, out identity)
                        && UserObjectFileIdentityIsUnchanged(path, identity))
                    {
                        hasCurrent = true;
                    }
                    else
                    {
                        stale.Add(path);
                    }
                }
                // Stale paths are removed in a second loop because deactivation edits the same set
                // the first loop enumerates.
                foreach (string path in stale)
                {
                    DeactivateApprovedUserObjectPath(path, profile);
                }
                return hasCurrent;
            }
        }

        /// <summary>
        /// Accepts only UserObject proxies with a non-blank location whose full path ends in
        /// .ghuser and whose file name is plain. Exceptions from GetFullPath yield false with a
        /// null path.
        /// </summary>
        private static bool TryGetUserObjectProxyPath(
            IGH_ObjectProxy proxy, out string fullPath)
        {
            fullPath = null;
            if (proxy == null || proxy.Kind != GH_ObjectType.UserObject
                || string.IsNullOrWhiteSpace(proxy.Location))
            {
                return false;
            }
            try
            {
                fullPath = Path.GetFullPath(proxy.Location);
                return string.Equals(Path.GetExtension(fullPath), ".ghuser",
                                     StringComparison.OrdinalIgnoreCase)
                       && IsPlainFileOrAssemblyName(Path.GetFileName(fullPath));
            }
            catch
            {
                fullPath = null;
                return false;
            }
        }

        /// <summary>
        /// Records length and write time before opening, hashes the whole stream, then reads them
        /// again. Any change in length or write time during the read yields null, so a file being
        /// written is not cached. The file is opened with read, write and delete sharing, which is
        /// why these comparisons are needed. An empty file also yields null.
        /// </summary>
        private static UserObjectFileIdentity ReadUserObjectFileIdentity(string path)
        {
            try
            {
                FileInfo before = new FileInfo(path);
                long beforeLength = before.Length;
                long beforeTicks = before.LastWriteTimeUtc.Ticks;
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (SHA256 hasher = SHA256.Create())
                {
                    if (stream.Length <= 0)
                    {
                        return null;
                    }
                    long hashedLength = stream.Length;
                    string actualHash = ToUpperHex(hasher.ComputeHash(stream));
                    FileInfo after = new FileInfo(path);
                    return stream.Length != hashedLength || hashedLength != beforeLength
                           || after.Length != beforeLength
                           || after.LastWriteTimeUtc.Ticks != beforeTicks
                        ? null
                        : new UserObjectFileIdentity(
                            hashedLength, actualHash, beforeTicks);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Compares only existence, length and last write time against the cached identity; the
        /// content is not rehashed.
        /// </summary>
        private static bool UserObjectFileIdentityIsUnchanged(
            string path, UserObjectFileIdentity expected)
        {
            try
            {
                FileInfo current = new FileInfo(path);
                return current.Exists && current.Length == expected.FileLength
                       && current.LastWriteTimeUtc.Ticks == expected.LastWriteTimeUtcTicks;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Name, description, category and subcategory must equal the profile's values exactly
        /// (ordinal). A null description or any exception yields false.
        /// </summary>
        private static bool ProxyDescriptionMatches(
            ApprovedUserObjectProfile profile, IGH_ObjectProxy proxy)
        {
            if (profile == null || proxy == null)
            {
                return false;
            }
            try
            {
                IGH_InstanceDescription description = proxy.Desc;
                return description != null
                       && string.Equals(description.Name, profile.OriginalName, StringComparison.Ordinal)
                       && string.Equals(description.Description, profile.OriginalDescription,
                                        StringComparison.Ordinal)
                       && string.Equals(description.Category, profile.Category,
                                        StringComparison.Ordinal)
                       && string.Equals(description.SubCategory, profile.Subcategory,
                                        StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolving a user-object proxy also activates its file as a side effect.
        /// </summary>
        private ComponentTranslation ResolveApprovedUserObjectProxy(IGH_ObjectProxy proxy)
        {
            ApprovedUserObjectProfile profile = TryActivateApprovedUserObjectProxy(proxy);
            return profile != null ? profile.Translation : null;
        }

        /// <summary>
        /// May rescan the server first. Candidates are those active under the object's base GUID,
        /// and each must pass runtime metadata and current-file checks. The port fingerprint is
        /// computed lazily, and a failure returns null. Exactly one profile must match the hash and
        /// port counts.
        /// </summary>
        private ComponentTranslation ResolveApprovedUserObject(IGH_DocumentObject documentObject)
        {
            RefreshApprovedUserObjectProxies();
            List<ApprovedUserObjectProfile> candidates;
            lock (_approvedUserObjectLock)
            {
                if (!_approvedUserObjectsByBaseGuid.TryGetValue(documentObject.ComponentGuid, out candidates))
                {
                    return null;
                }
                // The list is copied under the lock so it can be walked afterwards, while other
                // calls may activate or deactivate profiles.
                candidates = new List<ApprovedUserObjectProfile>(candidates);
            }
            string actualHash = null;
            int actualInputs = -1;
            int actualOutputs = -1;
            bool fingerprintComputed = false;
            ApprovedUserObjectProfile match = null;
            int matches = 0;
            foreach (ApprovedUserObjectProfile profile in candidates)
            {
                if (!UserObjectRuntimeMetadataMatches(profile, documentObject)
                    || !ApprovedUserObjectProfileHasCurrentFile(profile))
                {
                    continue;
                }
                // Computed at most once, because the fingerprint depends only on the document
                // object.
                if (!fingerprintComputed)
                {
                    fingerprintComputed = true;
                    if (!TryComputeUserObjectPortFingerprint(
                        documentObject, out actualHash, out actualInputs, out actualOutputs))
                    {
                        return null;
                    }
                }
                UserObjectPortFingerprint fingerprint = profile.PortFingerprint;
                if (actualInputs == fingerprint.InputCount
                    && actualOutputs == fingerprint.OutputCount
                    && string.Equals(actualHash, fingerprint.Sha256, StringComparison.Ordinal))
                {
                    match = profile;
                    matches++;
                }
            }
            return matches == 1 ? match.Translation : null;
        }

        /// <summary>
        /// Requires an exact runtime type name, a runtime assembly that matches the profile, and a
        /// type from a core assembly or an approved extension. The object's GUID, name,
        /// description, category and subcategory must then equal the profile's values exactly.
        /// </summary>
        private bool UserObjectRuntimeMetadataMatches(
            ApprovedUserObjectProfile profile, IGH_DocumentObject documentObject)
        {
            if (profile == null || documentObject == null
                || !string.Equals(profile.RuntimeType, documentObject.GetType().FullName, StringComparison.Ordinal)
                || !VerifyUserObjectRuntimeAssembly(documentObject.GetType(), profile.RuntimeAssembly)
                || (!IsTrustedOfficialCoreType(documentObject.GetType())
                    && !IsConfiguredApprovedExtensionType(documentObject.GetType())))
            {
                return false;
            }
            Guid baseGuid;
            return Guid.TryParse(profile.BaseComponentGuid, out baseGuid)
                   && documentObject.ComponentGuid == baseGuid
                   && string.Equals(documentObject.Name, profile.OriginalName, StringComparison.Ordinal)
                   && string.Equals(documentObject.Description, profile.OriginalDescription, StringComparison.Ordinal)
                   && string.Equals(documentObject.Category, profile.Category, StringComparison.Ordinal)
                   && string.Equals(documentObject.SubCategory, profile.Subcategory, StringComparison.Ordinal);
        }

        /// <summary>
        /// Tries an exact match of name, version, module id and file first. For core types only, it
        /// falls back to a looser rule: both the profile version and the runtime version have major
        /// 8, and the assembly name (ordinal) and file name match. With that rule, module id and
        /// minor versions may differ.
        /// </summary>
        private static bool VerifyUserObjectRuntimeAssembly(
            Type type, ApprovedExtensionAssemblyProfile profile)
        {
            if (type == null || profile == null)
            {
                return false;
            }
            if (VerifyAssemblyAgainstProfile(type.Assembly, profile))
            {
                return true;
            }
            if (!IsTrustedOfficialCoreType(type))
            {
                return false;
            }
            try
            {
                AssemblyName runtime = type.Assembly.GetName();
                Version expected;
                return Version.TryParse(profile.Version, out expected)
                       && expected.Major == 8
                       && runtime.Version != null && runtime.Version.Major == 8
                       && string.Equals(runtime.Name, profile.AssemblyName, StringComparison.Ordinal)
                       && string.Equals(Path.GetFileName(type.Assembly.Location), profile.FileName,
                                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only GH_Component objects with Params can be fingerprinted. Rows for inputs and then
        /// outputs are joined with U+001E, encoded as UTF-8, hashed with SHA-256 and written as
        /// uppercase hex. On any exception the outputs go back to null and -1.
        /// </summary>
        private static bool TryComputeUserObjectPortFingerprint(
            IGH_DocumentObject documentObject, out string sha256, out int inputCount, out int outputCount)
        {
            sha256 = null;
            inputCount = -1;
            outputCount = -1;
            try
            {
                GH_Component component = documentObject as GH_Component;
                if (component == null || component.Params == null)
                {
                    return false;
                }
                inputCount = component.Params.Input.Count;
                outputCount = component.Params.Output.Count;
                List<string> rows = new List<string>(inputCount + outputCount);
                AppendUserObjectPortRows(rows, component.Params.Input, "input");
                AppendUserObjectPortRows(rows, component.Params.Output, "output");
                string payload = string.Join("\u001E", rows.ToArray());
                using (SHA256 hasher = SHA256.Create())
                {
                    sha256 = ToUpperHex(hasher.ComputeHash(Encoding.UTF8.GetBytes(payload)));
                }
                return true;
            }
            catch
            {
                sha256 = null;
                inputCount = -1;
                outputCount = -1;
                return false;
            }
        }

        /// <summary>
        /// Each row joins, with U+001F: direction, invariant index, Name, NickName, the Access enum
        /// name, Optional as True or False, TypeName, and the parameter's runtime type name, in the
        /// order of UserObjectPortFingerprintFields. Nulls become empty text. A null port throws,
        /// which makes the caller return false.
        /// </summary>
        private static void AppendUserObjectPortRows(
            List<string> rows, IList<IGH_Param> ports, string direction)
        {
            for (int index = 0; index < ports.Count; index++)
            {
                IGH_Param port = ports[index];
                if (port == null)
                {
                    throw new InvalidOperationException("用户对象包含空端口。");
                }
                rows.Add(string.Join("\u001F", new[]
                {
                    direction, index.ToString(CultureInfo.InvariantCulture),
                    port.Name ?? string.Empty, port.NickName ?? string.Empty,
                    port.Access.ToString(), port.Optional.ToString(),
                    port.TypeName ?? string.Empty,
                    port.GetType().FullName ?? string.Empty
                }));
            }
        }

        private static bool ObjectEnglishNameMatches(ComponentTranslation entry, string actualName)
        {
            return EntryEnglishNameMatches(entry, actualName);
        }

        /// <summary>
        /// Reading Desc from a proxy is wrapped in a try block; any exception counts as no match.
        /// </summary>
        private static bool ProxyEnglishNameMatches(ComponentTranslation entry, IGH_ObjectProxy proxy)
        {
            try
            {
                return proxy.Desc != null && EntryEnglishNameMatches(entry, proxy.Desc.Name);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches EnglishName or any alias, ignoring case; a blank actual name never matches.
        /// </summary>
        private static bool EntryEnglishNameMatches(ComponentTranslation entry, string actualName)
        {
            if (entry == null || string.IsNullOrWhiteSpace(actualName))
            {
                return false;
            }
            if (string.Equals(entry.EnglishName, actualName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (entry.EnglishAliases != null)
            {
                foreach (string alias in entry.EnglishAliases)
                {
                    if (string.Equals(alias, actualName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Exactly 64 characters of 0-9 and A-F; lowercase is rejected, so profile hashes compare
        /// ordinally with ToUpperHex output.
        /// </summary>
        private static bool IsUpperHexSha256(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length != 64)
            {
                return false;
            }
            foreach (char c in value)
            {
                bool valid = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!valid)
                {
                    return false;
                }
            }
            return true;
        }

        private static string ToUpperHex(byte[] value)
        {
            // BitConverter prints uppercase pairs separated by hyphens, so removing the hyphens
            // leaves 64 uppercase hex characters for a SHA-256 digest.
            return BitConverter.ToString(value).Replace("-", string.Empty);
        }

        /// <summary>
        /// Requires a type name and a plain assembly file name that is either a core file or backed
        /// by a registered extension profile. This is an instance method because it reads this
        /// catalog's profiles.
        /// </summary>
        private bool HasSupportedIdentityShape(ComponentTranslation entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.AssemblyName)
                || string.IsNullOrWhiteSpace(entry.TypeName)
                || !IsPlainFileOrAssemblyName(entry.AssemblyName))
            {
                return false;
            }

            return GrasshopperCoreAssemblies.Contains(entry.AssemblyName)
                   || IsEntryBackedByApprovedExtensionProfile(entry.AssemblyName);
        }

        /// <summary>
        /// Invalid candidates are dropped silently. The stored copy is trimmed, takes the assembly
        /// name as DisplayName when none is given, stores a null file name when it is empty, and
        /// rewrites the module id in lowercase "D" form. The version text stays as trimmed, and
        /// VerifyAssemblyAgainstProfile compares it ordinally with the loaded assembly's version
        /// string.
        /// </summary>
        private void AddApprovedExtensionProfile(ApprovedExtensionAssemblyProfile candidate)
        {
            if (candidate == null) return;
            string assemblyName = (candidate.AssemblyName ?? string.Empty).Trim();
            string version = (candidate.Version ?? string.Empty).Trim();
            string moduleVersionId = (candidate.ModuleVersionId ?? string.Empty).Trim();
            string fileName = (candidate.FileName ?? string.Empty).Trim();

            Version parsedVersion;
            Guid parsedModuleVersionId;
            if (assemblyName.Length == 0 || version.Length == 0 || moduleVersionId.Length == 0
                || !Version.TryParse(version, out parsedVersion)
                || parsedVersion == null
                || !Guid.TryParse(moduleVersionId, out parsedModuleVersionId)
                || parsedModuleVersionId == Guid.Empty
                || !IsPlainFileOrAssemblyName(assemblyName)
                || (fileName.Length > 0 && !IsPlainFileOrAssemblyName(fileName)))
            {
                return;
            }

            ApprovedExtensionAssemblyProfile stored =
                new ApprovedExtensionAssemblyProfile
                {
                    DisplayName = string.IsNullOrWhiteSpace(candidate.DisplayName)
                        ? assemblyName : candidate.DisplayName.Trim(),
                    AssemblyName = assemblyName,
                    FileName = fileName.Length == 0 ? null : fileName,
                    Version = version,
                    ModuleVersionId = parsedModuleVersionId.ToString("D")
                };
            // The newline-joined key makes a second identical profile a no-op; a profile with only
            // a different DisplayName is also treated as a duplicate.
            string profileKey = stored.AssemblyName + "\n" + stored.Version + "\n"
                                + stored.ModuleVersionId + "\n" + (stored.FileName ?? string.Empty);
            if (!_approvedExtensionProfileKeys.Add(profileKey))
            {
                return;
            }
            List<ApprovedExtensionAssemblyProfile> profiles;
            if (!_approvedExtensionProfiles.TryGetValue(stored.AssemblyName, out profiles))
            {
                profiles = new List<ApprovedExtensionAssemblyProfile>();
                _approvedExtensionProfiles.Add(stored.AssemblyName, profiles);
            }
            profiles.Add(stored);
        }

        /// <summary>
        /// Rejects blank text, "." and "..", invalid file-name characters, and anything containing
        /// a directory part. For example, "OpenNest.gha" passes, while "sub\x.gha" fails both the
        /// GetFileName check and the separator check.
        /// </summary>
        private static bool IsPlainFileOrAssemblyName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            try
            {
                return !string.Equals(value, ".", StringComparison.Ordinal)
                       && !string.Equals(value, "..", StringComparison.Ordinal)
                       && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                       && string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
                       && value.IndexOf(Path.DirectorySeparatorChar) < 0
                       && value.IndexOf(Path.AltDirectorySeparatorChar) < 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A profile with a FileName matches only that file name, ignoring case, and never falls
        /// through to the name test. A profile without one matches the bare or extension-stripped
        /// name: with AssemblyName "OpenNest", the entry "OpenNest.gha" matches. Exceptions yield
        /// false.
        /// </summary>
        private bool IsEntryBackedByApprovedExtensionProfile(string componentAssembly)
        {
            if (!IsPlainFileOrAssemblyName(componentAssembly))
            {
                return false;
            }
            try
            {
                foreach (List<ApprovedExtensionAssemblyProfile> byName in _approvedExtensionProfiles.Values)
                {
                    foreach (ApprovedExtensionAssemblyProfile profile in byName)
                    {
                        if (!string.IsNullOrWhiteSpace(profile.FileName))
                        {
                            if (!string.Equals(componentAssembly, profile.FileName,
                                               StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            return true;
                        }
                        if (string.Equals(componentAssembly, profile.AssemblyName,
                                          StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Path.GetFileNameWithoutExtension(componentAssembly),
                                             profile.AssemblyName, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The type's assembly must lie in the folder of GH_Component's assembly or below it, and
        /// its file name must be in GrasshopperCoreAssemblies. Appending a trailing separator keeps
        /// a sibling folder whose name merely starts with the same text from passing the prefix
        /// test.
        /// </summary>
        internal static bool IsTrustedOfficialCoreType(Type type)
        {
            if (type == null) return false;
            try
            {
                string directory = Path.GetDirectoryName(typeof(GH_Component).Assembly.Location);
                string typeLocation = Path.GetFullPath(type.Assembly.Location);
                if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(typeLocation))
                {
                    return false;
                }
                directory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar)
                            + Path.DirectorySeparatorChar;
                return typeLocation.StartsWith(directory, StringComparison.OrdinalIgnoreCase)
                       && GrasshopperCoreAssemblies.Contains(Path.GetFileName(typeLocation));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks only against OpenNestProfile and caches the answer per assembly in the shared
        /// static cache for the life of the process.
        /// </summary>
        internal static bool IsApprovedExtensionType(Type type)
        {
            if (type == null || type.Assembly == null) return false;
            Assembly assembly = type.Assembly;
            lock (ApprovedExtensionLock)
            {
                bool cached;
                if (ApprovedExtensionCache.TryGetValue(assembly, out cached))
                {
                    return cached;
                }
                bool approved = VerifyOpenNestAssembly(assembly);
                ApprovedExtensionCache[assembly] = approved;
                return approved;
            }
        }

        private static bool VerifyOpenNestAssembly(Assembly assembly)
        {
            return VerifyAssemblyAgainstProfile(assembly, OpenNestProfile);
        }

        /// <summary>
        /// Looks up profiles by the assembly's simple name, ignoring case; the first profile that
        /// verifies approves the assembly. Exceptions cache false for that assembly.
        /// </summary>
        private bool IsConfiguredApprovedExtensionType(Type type)
        {
            if (type == null || type.Assembly == null) return false;
            Assembly assembly = type.Assembly;
            lock (_configuredExtensionCacheLock)
            {
                bool cached;
                if (_configuredExtensionCache.TryGetValue(assembly, out cached))
                {
                    return cached;
                }
                bool approved = false;
                try
                {
                    string assemblyName = assembly.GetName().Name;
                    List<ApprovedExtensionAssemblyProfile> profiles;
                    if (!string.IsNullOrWhiteSpace(assemblyName)
                        && _approvedExtensionProfiles.TryGetValue(assemblyName, out profiles))
                    {
                        foreach (ApprovedExtensionAssemblyProfile profile in profiles)
                        {
                            if (VerifyAssemblyAgainstProfile(assembly, profile))
                            {
                                approved = true;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
                _configuredExtensionCache[assembly] = approved;
                return approved;
            }
        }

        /// <summary>
        /// The name is compared ignoring case, the version string ordinally, and the module id in
        /// "D" form ignoring case. The file name is checked only when the profile has one; an
        /// assembly with an empty Location, such as one loaded from bytes, then fails.
        /// </summary>
        private static bool VerifyAssemblyAgainstProfile(Assembly assembly, ApprovedExtensionAssemblyProfile profile)
        {
            if (assembly == null || profile == null) return false;
            try
            {
                AssemblyName name = assembly.GetName();
                if (!string.Equals(name.Name, profile.AssemblyName, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(name.Version == null ? string.Empty : name.Version.ToString(),
                                      profile.Version, StringComparison.Ordinal)
                    || !string.Equals(assembly.ManifestModule.ModuleVersionId.ToString("D"),
                                      profile.ModuleVersionId, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (!string.IsNullOrWhiteSpace(profile.FileName))
                {
                    string location = assembly.Location;
                    if (string.IsNullOrWhiteSpace(location)
                        || !string.Equals(Path.GetFileName(location), profile.FileName,
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool IsTrustedOfficialParameter(IGH_DocumentObject documentObject)
        {
            // True only for parameter objects whose type comes from a core assembly in
            // Grasshopper's folder.
            return documentObject is IGH_Param && IsTrustedOfficialCoreType(documentObject.GetType());
        }

        private static bool IdentityMatches(ComponentTranslation entry, Type type)
        {
            // Static variant: besides core types, it accepts only the OpenNest assembly.
            // IdentityMatchesConfiguredEntry below also accepts profiles from the pack.
            return IdentityFieldsMatch(entry, type)
                   && (IsTrustedOfficialCoreType(type) || IsApprovedExtensionType(type));
        }

        private bool IdentityMatchesConfiguredEntry(ComponentTranslation entry, Type type)
        {
            return IdentityFieldsMatch(entry, type)
                   && (IsTrustedOfficialCoreType(type) || IsConfiguredApprovedExtensionType(type));
        }

        /// <summary>
        /// TypeName must equal the type's full name exactly. AssemblyName must equal the file name
        /// of the type's assembly location, ignoring case, so entries hold values like
        /// "MathComponents.gha" rather than simple assembly names.
        /// </summary>
        private static bool IdentityFieldsMatch(ComponentTranslation entry, Type type)
        {
            if (entry == null || type == null || type.Assembly == null) return false;
            if (string.IsNullOrWhiteSpace(entry.TypeName) || string.IsNullOrWhiteSpace(entry.AssemblyName))
            {
                return false;
            }
            if (!string.Equals(entry.TypeName, type.FullName, StringComparison.Ordinal))
            {
                return false;
            }
            try
            {
                string assemblyName = Path.GetFileName(type.Assembly.Location);
                return !string.IsNullOrWhiteSpace(assemblyName)
                       && string.Equals(entry.AssemblyName, assemblyName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so "Base Plane" and "base-plane"
        /// both become "baseplane"; blank input gives an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c)) builder.Append(char.ToLowerInvariant(c));
            }
            return builder.ToString();
        }

        private static void AddPort(Dictionary<string, string> dictionary, PortTranslation port)
        {
            // Ports missing English or Chinese text are skipped.
            if (port == null || string.IsNullOrWhiteSpace(port.English)
                || string.IsNullOrWhiteSpace(port.Chinese)) return;
            dictionary[Normalize(port.English)] = port.Chinese;
        }

        /// <summary>
        /// Comparisons are normalized. A port matching both name and nickname beats ports matching
        /// only one. Two full matches return null without falling back to partial matches, and a
        /// partial match counts only when it is unique. With parameter "Point"/"P" and ports
        /// "Point"/"P" and "Plane"/"P", the first port wins.
        /// </summary>
        private static PortTranslation FindExactPortTranslation(
            List<PortTranslation> ports, string englishName, string englishNickname)
        {
            if (ports == null) return null;
            string name = Normalize(englishName);
            string nickname = Normalize(englishNickname);
            PortTranslation both = null;
            PortTranslation partial = null;
            int bothMatches = 0;
            int partialMatches = 0;
            foreach (PortTranslation port in ports)
            {
                if (port == null) continue;
                bool nameMatches = name.Length > 0 && Normalize(port.English) == name;
                bool nicknameMatches = nickname.Length > 0
                                       && Normalize(port.EnglishNickname) == nickname;
                if (!nameMatches && !nicknameMatches) continue;
                if (nameMatches && nicknameMatches)
                {
                    both = port;
                    bothMatches++;
                }
                else
                {
                    partial = port;
                    partialMatches++;
                }
            }
            if (bothMatches == 1) return both;
            if (bothMatches > 1) return null;
            return partialMatches == 1 ? partial : null;
        }

        /// <summary>
        /// Returns the first port whose Index field equals the requested index; its position in the
        /// list does not matter.
        /// </summary>
        private static PortTranslation FindIndexedPort(List<PortTranslation> ports, int index)
        {
            if (ports == null) return null;
            foreach (PortTranslation port in ports)
            {
                if (port != null && port.Index == index) return port;
            }
            return null;
        }

        /// <summary>
        /// Raw case-insensitive comparison without normalizing, and name and nickname are
        /// cross-checked, so port English "R" matches a parameter whose NickName is "R".
        /// </summary>
        private static bool PortIdentityMatches(PortTranslation port, IGH_Param parameter)
        {
            bool nameMatches = !string.IsNullOrWhiteSpace(port.English)
                               && (string.Equals(port.English, parameter.Name, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(port.English, parameter.NickName, StringComparison.OrdinalIgnoreCase));
            bool nicknameMatches = !string.IsNullOrWhiteSpace(port.EnglishNickname)
                                   && (string.Equals(port.EnglishNickname, parameter.NickName,
                                                     StringComparison.OrdinalIgnoreCase)
                                       || string.Equals(port.EnglishNickname, parameter.Name,
                                                        StringComparison.OrdinalIgnoreCase));
            return nameMatches || nicknameMatches;
        }

        /// <summary>
        /// Blank names never match; other names are normalized before the table lookup.
        /// </summary>
        private string FindGlobalPort(string english)
        {
            if (string.IsNullOrWhiteSpace(english)) return null;
            string value;
            return _globalPorts.TryGetValue(Normalize(english), out value) ? value : null;
        }

        /// <summary>
        /// Immutable snapshot of a hashed .ghuser file; LastWriteTimeUtcTicks is the write time
        /// read before hashing, which later checks compare against.
        /// </summary>
        private sealed class UserObjectFileIdentity
        {
            public UserObjectFileIdentity(long fileLength, string sha256,
                                          long lastWriteTimeUtcTicks)
            {
                FileLength = fileLength;
                Sha256 = sha256;
                LastWriteTimeUtcTicks = lastWriteTimeUtcTicks;
            }
            public long FileLength { get; }
            public string Sha256 { get; }
            public long LastWriteTimeUtcTicks { get; }
        }
    }
}
