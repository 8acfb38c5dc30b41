/*
 * Loads a tab-separated table of English runtime messages and their Chinese texts from an embedded
 * resource once, in the static constructor, and translates a message by exact lookup or by
 * pattern. Rows without placeholders go into a dictionary. Rows with numbered placeholders become
 * anchored regexes, and the values they capture are copied into the same-numbered placeholders of
 * the target text. Translate tries the dictionary first, then the templates in order of longest
 * constant prefix, and returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Elrivia.GhTutor
{
    // Last-stage fallback: exactly localizes Grasshopper's generic runtime message sentences
    // while preserving parameter names interpolated into the captured runtime message text.
    internal static class RuntimeMessageTexts
    {
        /// <summary>
        /// Prefix is the source text before its first placeholder; it serves as a cheap ordinal
        /// filter and as the sort key.
        /// </summary>
        private sealed class Template
        {
            internal string Prefix;
            internal string Target;
            internal Regex Pattern;
        }
        private static readonly Dictionary<string, string> Exact = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<Template> Templates = new List<Template>();
        /// <summary>
        /// Matches {0} and also forms with extra text before the closing brace, such as {0:N2};
        /// group 1 holds the placeholder number.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(@"\{(\d+)(?:[^{}]*)\}", RegexOptions.CultureInvariant);
        static RuntimeMessageTexts()
        {
            using (Stream stream = typeof(RuntimeMessageTexts).Assembly.GetManifestResourceStream(
                "Elrivia.GhTutor.runtime-messages.zh-CN.tsv"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines and lines starting with # are skipped.
                    if (line.Length == 0 || line[0] == '#') continue;
                    string[] cols = line.Split('\t');
                    // A row with any other column count aborts loading, so the type initializer
                    // fails and every later use of the class throws.
                    if (cols.Length != 2) throw new InvalidDataException("Invalid runtime message translation row.");
                    // Literal \n and \r sequences in the table become real line breaks, so
                    // multi-line messages can match.
                    string source = cols[0].Replace("\\n", "\n").Replace("\\r", "\r");
                    string target = cols[1].Replace("\\n", "\n").Replace("\\r", "\r");
                    if (!Placeholder.IsMatch(source)) { Exact.Add(source, target); continue; }
                    int cursor = 0;
                    StringBuilder pattern = new StringBuilder(@"\A");
                    HashSet<string> seenFields = new HashSet<string>();
                    foreach (Match match in Placeholder.Matches(source))
                    {
                        // Example: the source "Input {0} and {0}" yields \AInput\ (?<v0>.*?)\ and\
                        // \k<v0>\z. A repeated placeholder becomes a backreference, so both places
                        // must hold the same text.
                        pattern.Append(Regex.Escape(source.Substring(cursor, match.Index - cursor)));
                        string field = "v" + match.Groups[1].Value;
                        pattern.Append(seenFields.Add(field) ? "(?<" + field + ">.*?)" : "\\k<" + field + ">");
                        cursor = match.Index + match.Length;
                    }
                    pattern.Append(Regex.Escape(source.Substring(cursor))).Append(@"\z");
                    // The 25 ms timeout bounds the lazy captures on long inputs; Translate skips
                    // any template that times out.
                    Templates.Add(new Template { Prefix = source.Substring(0, Placeholder.Match(source).Index),
                        Pattern = new Regex(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant,
                            TimeSpan.FromMilliseconds(25)), Target = target });
                }
            }
            // Try templates with the longest constant prefix first.
            Templates.Sort((a, b) => b.Prefix.Length.CompareTo(a.Prefix.Length));
        }

        internal static string Translate(string source)
        {
            // Null input and input longer than 32,768 characters are not attempted.
            if (source == null || source.Length > 32 * 1024) return null;
            string exact;
            if (Exact.TryGetValue(source, out exact)) return exact;
            foreach (Template template in Templates)
            {
                if (!source.StartsWith(template.Prefix, StringComparison.Ordinal)) continue;
                Match match;
                try { match = template.Pattern.Match(source); } catch (RegexMatchTimeoutException) { continue; }
                if (!match.Success) continue;
                // Each placeholder in the target is replaced by the value captured for the same
                // number in the source.
                return Placeholder.Replace(template.Target, field => match.Groups["v" + field.Groups[1].Value].Value);
            }
            return null;
        }
    }
}
