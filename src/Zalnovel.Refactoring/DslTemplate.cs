/*
 * Turns a template file into anchored regexes for Match and an optional Next, plus a result line
 * to fill. IsApplicable stores the caller's table of global types before testing Match, and every
 * Find call reads that stored table. The latest IsApplicable call therefore decides which typed
 * placeholders Transform accepts. Transform fills a clone of the result with the matched groups
 * and rewrites the line in place.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zalnovel.Core;
using Zalnovel.Parsing;

namespace Zalnovel.Refactoring
{
    /// <summary>
    /// One .dsl template: a line whose Value matches the Match pattern (and, when given, the line
    /// after it matching Next) is rewritten into the one child of Result, placeholders filled.
    /// {name} matches one word, {name:Type} a global &lt;N&gt; declared with that Type.
    /// </summary>
    public class DslTemplate
    {
        private Regex FMatch;
        private Regex FNext;
        private MetaTextLine FResult;
        /// <summary>
        /// Compile fills this for Match and Next alike, keyed by placeholder name, so one name
        /// carries one type in both.
        /// </summary>
        private readonly Dictionary<string, string> FTypes = new Dictionary<string, string>();
        private Dictionary<string, string> FGlobalTypes = new Dictionary<string, string>();

        public static DslTemplate Load(string file)
        {
            var root = MetaTextParser.ParseFile(file);
            var template = new DslTemplate();
            // A missing file or Match node, or an empty Result, throws here instead of returning
            // null.
            template.FMatch = template.Compile(root.QueryNode("Match").KeyValue);
            var next = root.QueryNode("Next");
            if (next != null) template.FNext = template.Compile(next.KeyValue);
            template.FResult = root.QueryNode("Result").Nodes[0];
            return template;
        }

        public bool IsApplicable(MetaTextLine line, Dictionary<string, string> globalTypes)
        {
            FGlobalTypes = globalTypes;
            return Find(FMatch, line) != null;
        }

        public bool Transform(MetaTextLine line, MetaTextLine next)
        {
            var values = new Dictionary<string, string>();
            var matches = new[] { Find(FMatch, line), FNext != null && next != null ? Find(FNext, next) : null };
            foreach (var m in matches)
            {
                if (m == null) continue;
                // Group "0", the whole match, is stored too. A name found in both matches keeps
                // the value from Next.
                foreach (Group g in m.Groups)
                    if (g.Success) values[g.Name] = g.Value;
            }
            var result = Fill(FResult.Clone(), values);
            line.Clear();
            line.Value = result.Value;
            line.AddRange(result.Nodes);
            return matches[1] != null;
        }

        // Placeholders become named groups, a ':' takes any spaces around it, the rest is literal.
        private Regex Compile(string pattern)
        {
            // For "Turn : {v:T}" the parts are "Turn", " : " and the placeholder, giving
            // Turn\s*:\s*(?<v><\w+>) and recording v as T. The final '.' takes a lone '{' as a
            // literal.
            var regex = Regex.Replace(pattern, @"\{(\w+)(?::(\w+))?\}|\s*:\s*|\s+|[^{:\s]+|.", m =>
            {
                if (m.Groups[1].Success)
                {
                    if (m.Groups[2].Success) FTypes[m.Groups[1].Value] = m.Groups[2].Value;
                    return "(?<" + m.Groups[1].Value + ">" + (m.Groups[2].Success ? @"<\w+>" : @"[^\s:,]+") + ")";
                }
                if (m.Value.Trim() == ":") return @"\s*:\s*";
                return m.Value.Trim() == "" ? @"\s+" : Regex.Escape(m.Value);
            });
            return new Regex(@"\A" + regex + @"\z");
        }

        private Match Find(Regex regex, MetaTextLine line)
        {
            var m = regex.Match(line.Value);
            if (!m.Success) return null;
            foreach (var pair in FTypes)
            {
                var g = m.Groups[pair.Key];
                // "<Power>" is trimmed to Power, and the match fails if that name is undeclared or
                // has another type. A typed name absent from this regex gives a failed group and
                // is skipped.
                if (g.Success && (!FGlobalTypes.TryGetValue(g.Value.Trim('<', '>'), out var type) || type != pair.Value)) return null;
            }
            return m;
        }

        private static MetaTextLine Fill(MetaTextLine line, Dictionary<string, string> values)
        {
            // Filling goes through Value, so the filled text is split into Key and KeyValue again.
            foreach (var pair in values) line.Value = line.Value.Replace("{" + pair.Key + "}", pair.Value);
            foreach (var n in line.Nodes) Fill(n, values);
            return line;
        }
    }
}
