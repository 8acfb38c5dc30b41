/*
 * Loads Chinese port translations for expandable components once, from an embedded JSON list, and
 * groups them by component type name. UsesNativeExpandableLayout reports whether a listed
 * component draws through ZuiAttributes. TryResolve looks up one input or output parameter's
 * translation. Both read the static Entries table, which is empty if loading failed, so lookups
 * then find nothing instead of throwing.
 */
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Reflection;

namespace Elrivia.GhTutor
{
    internal static class ExpandableComponentPorts
    {
        /// <summary>
        /// Mirrors one JSON record; ReadEntries fills Translation after deserialization.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        private sealed class Entry
        {
            [System.Runtime.Serialization.DataMember(Name = "component")] public string Component { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "guid")] public string Guid { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "side")] public string Side { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "name")] public string Name { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "nickname")] public string Nickname { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "description")] public string Description { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "type")] public string Type { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "access")] public string Access { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "chinese")] public string Chinese { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "help")] public string Help { get; set; }
            public PortTranslation Translation;
        }

        /// <summary>
        /// Keyed ordinally by the component's full type name, each list holds every port entry for
        /// that type.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> Entries = ReadEntries();

        internal static bool UsesNativeExpandableLayout(GH_Component component)
        {
            if (component == null || component.Attributes == null || !Entries.ContainsKey(component.GetType().FullName)) return false;
            Type attributes = component.Attributes.GetType();
            if (!TranslationCatalog.IsTrustedOfficialCoreType(component.GetType())) return false;
            // Walks the attributes type and its bases only while they stay in the component's own
            // assembly, so a subclass of ZuiAttributes counts.
            for (Type current = attributes; current != null && current.Assembly == component.GetType().Assembly; current = current.BaseType)
            {
                if (current.FullName == "IOComponents.ZuiComponent+ZuiAttributes") return true;
            }
            return false;
        }

        /// <summary>
        /// False means this table does not cover the component and the caller resolves the port
        /// elsewhere; true means the table answered, with translation left null when nothing
        /// matched.
        /// </summary>
        internal static bool TryResolve(ComponentTranslation component, IGH_Param parameter, bool input, out PortTranslation translation)
        {
            translation = null;
            List<Entry> entries;
            if (component.AssemblyName != "IOComponents.gha" || !Entries.TryGetValue(component.TypeName, out entries)) return false;
            // An unrecognized parameter type still returns true with a null translation, so no
            // other mapping is applied.
            if (!TranslationCatalog.IsTrustedOfficialCoreType(parameter.GetType())) return true;
            foreach (Entry entry in entries)
            {
                // Every stored field must agree, the GUID ignoring case; the nickname may equal
                // either the stored nickname or the stored name, and Side must be "Inputs" when
                // input is true, otherwise "Outputs".
                if (string.Equals(entry.Guid, component.ComponentGuid, StringComparison.OrdinalIgnoreCase)
                    && entry.Side == (input ? "Inputs" : "Outputs") && entry.Name == parameter.Name
                    && (entry.Nickname == parameter.NickName || entry.Name == parameter.NickName)
                    && entry.Description == parameter.Description && entry.Type == parameter.GetType().FullName
                    && entry.Access == parameter.Access.ToString())
                {
                    translation = entry.Translation;
                    return true;
                }
            }
            // A new or changed GUID must not reuse an older port mapping.
            return true;
        }

        private static Dictionary<string, List<Entry>> ReadEntries()
        {
            var result = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
            try
            {
                // A missing resource yields a null stream, so ReadObject throws and the catch
                // below applies.
                using (Stream stream = typeof(ExpandableComponentPorts).Assembly.GetManifestResourceStream("Elrivia.GhTutor.expandable-ports.zh-CN.json"))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<Entry>));
                    var entries = (List<Entry>)serializer.ReadObject(stream);
                    foreach (Entry item in entries)
                    {
                        // One incomplete record throws, and the catch then empties the whole
                        // table, so loading is all or nothing.
                        if (string.IsNullOrEmpty(item.Component) || string.IsNullOrEmpty(item.Chinese) || string.IsNullOrEmpty(item.Help)) throw new System.Runtime.Serialization.SerializationException("Incomplete expandable port translation.");
                        // The English fields keep the JSON name, nickname and description, while
                        // the help text becomes the Chinese description.
                        item.Translation = new PortTranslation { English = item.Name, EnglishNickname = item.Nickname, EnglishDescription = item.Description, Chinese = item.Chinese, Description = item.Help };
                        if (!result.TryGetValue(item.Component, out List<Entry> bucket)) result.Add(item.Component, bucket = new List<Entry>());
                        bucket.Add(item);
                    }
                }
            }
            catch { result.Clear(); }
            return result;
        }
    }
}
