/*
 * Holds one parsed line of a tree. Text given to the constructor or to Value is split by
 * FindSeparator into a trimmed Key and KeyValue, and Value rebuilds "Key : KeyValue" from them.
 * Children live in Nodes, and AddChildren is the step that sets their Parent. Clone, Serialize,
 * IsEqual and FindUniqueNodes all walk that same tree recursively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// One line of MetaText: "Key : KeyValue", split at the first colon that stands outside
    /// &lt;...&gt; and "...", with the lines indented one level below it as Nodes.
    /// </summary>
    public class MetaTextLine
    {
        /// <summary>
        /// Both parts are kept trimmed and never null, because the setters map null to an empty
        /// string.
        /// </summary>
        private string FKey = "";
        private string FKeyValue = "";

        /// <summary>
        /// Setting Value splits the text: for "Set : &lt;a:b&gt;" the first outside colon is at
        /// index 4, giving Key "Set" and KeyValue "&lt;a:b&gt;".
        /// </summary>
        public MetaTextLine(int level, string text)
        {
            Level = level;
            Value = text;
        }

        public int Level { get; set; }

        public List<MetaTextLine> Nodes { get; } = new List<MetaTextLine>();

        public MetaTextLine Parent { get; set; }

        public string Key
        {
            get { return FKey; }
            set { FKey = (value ?? "").Trim(); }
        }

        public string KeyValue
        {
            get { return FKeyValue; }
            set { FKeyValue = (value ?? "").Trim(); }
        }

        public string Value
        {
            // Spacing is normalized: "x:y" reads back as "x : y", and "A :" with its empty
            // KeyValue reads back as just "A".
            get { return FKeyValue.Length == 0 ? FKey : FKey + " : " + FKeyValue; }
            set
            {
                var text = value ?? "";
                // For "<K:1> : v" the colon at index 2 is inside brackets, so the split is at
                // index 6. With no separator the whole text becomes the Key.
                var i = FindSeparator(text);
                Key = i < 0 ? text : text.Substring(0, i);
                KeyValue = i < 0 ? "" : text.Substring(i + 1);
            }
        }

        /// <summary>
        /// Index of the first ':' outside angle brackets and quotes, or -1.
        /// </summary>
        private static int FindSeparator(string text)
        {
            var depth = 0;
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (quoted)
                {
                    // An escaped quote does not end the literal. A stray '>' at depth 0 is
                    // ignored, and an unclosed quote hides every later colon.
                    if (c == '\\') i++;
                    else if (c == '"') quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == '<') depth++;
                else if (c == '>' && depth > 0) depth--;
                else if (c == ':' && depth == 0) return i;
            }
            return -1;
        }

        public MetaTextLine QueryNode(string key)
        {
            return Nodes.FirstOrDefault(n => n.Key == key);
        }

        public MetaTextLine AddChildren(string key, string value)
        {
            var line = new MetaTextLine(Level + 1, "");
            line.Key = key;
            line.KeyValue = value;
            return AddChildren(line);
        }

        public MetaTextLine AddChildren(MetaTextLine line)
        {
            line.Parent = this;
            Nodes.Add(line);
            return line;
        }

        public bool RemoveNode(MetaTextLine line)
        {
            return Nodes.Remove(line);
        }

        public bool RemoveNode(string key)
        {
            var line = QueryNode(key);
            // Only the first child with this key is removed, while RemoveNodes with keys removes
            // every match.
            return line != null && Nodes.Remove(line);
        }

        public void RemoveNodes(IEnumerable<MetaTextLine> lines)
        {
            foreach (var line in lines.ToList()) Nodes.Remove(line);
        }

        public void RemoveNodes(IEnumerable<string> keys)
        {
            var set = new HashSet<string>(keys);
            Nodes.RemoveAll(n => set.Contains(n.Key));
        }

        public void Clear()
        {
            Nodes.Clear();
        }

        public void AddRange(IEnumerable<MetaTextLine> lines)
        {
            // The snapshot lets a line pass its own Nodes. Added lines take this line as Parent
            // but stay in any list that already held them.
            foreach (var line in lines.ToList()) AddChildren(line);
        }

        public MetaTextLine Clone()
        {
            // The copy keeps Level and deep-copies the children, but its Parent is left unset.
            var copy = new MetaTextLine(Level, "");
            copy.Key = Key;
            copy.KeyValue = KeyValue;
            foreach (var n in Nodes) copy.AddChildren(n.Clone());
            return copy;
        }

        /// <summary>
        /// Writes the line and its children, one tab deeper each level. A line with no text (the
        /// unnamed root) writes only its children, at the indent it was given.
        /// </summary>
        public string Serialize(string indent)
        {
            var sb = new StringBuilder();
            var childIndent = indent;
            // For a root with child "A" holding "B : 1" and indent "", the output is "A", a
            // newline, a tab, "B : 1" and a newline.
            if (Value.Length > 0)
            {
                sb.Append(indent).Append(Value).Append(Environment.NewLine);
                childIndent = indent + "\t";
            }
            foreach (var n in Nodes) sb.Append(n.Serialize(childIndent));
            return sb.ToString();
        }

        /// <summary>
        /// Cuts the text at the first "//" that stands outside quotes.
        /// </summary>
        public static string RemoveComments(string text)
        {
            var quoted = false;
            for (var i = 0; i < text.Length; i++)
            {
                // For Send : "a//b" // x the quoted slashes are kept, and the text is cut just
                // before the second pair, trailing space included.
                if (quoted && text[i] == '\\') i++;
                else if (text[i] == '"') quoted = !quoted;
                else if (!quoted && text[i] == '/' && i + 1 < text.Length && text[i + 1] == '/') return text.Substring(0, i);
            }
            return text;
        }

        public static bool IsEqual(MetaTextLine a, MetaTextLine b)
        {
            // Two nulls are equal and one null is not. Level and Parent are never compared, and
            // children must match in order.
            if (a == null || b == null) return a == b;
            if (a.Key != b.Key || a.KeyValue != b.KeyValue || a.Nodes.Count != b.Nodes.Count) return false;
            for (var i = 0; i < a.Nodes.Count; i++)
            {
                if (!IsEqual(a.Nodes[i], b.Nodes[i])) return false;
            }
            return true;
        }

        public static IList<MetaTextLine> FindUniqueNodes(IEnumerable<MetaTextLine> lines)
        {
            var result = new List<MetaTextLine>();
            foreach (var line in lines)
            {
                // Each line is compared with every kept one, so the first of each equal group
                // stays, in input order.
                if (!result.Any(u => IsEqual(u, line))) result.Add(line);
            }
            return result;
        }
    }
}
