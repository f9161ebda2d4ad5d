using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zalnovel.Model
{
    public static class StringExtensions
    {
        public static bool IsKeyword(this string s)
        {
            return H.IsKeyword(s);
        }

        /// <summary>
        /// A lambda is written &lt;Name:args&gt;.
        /// </summary>
        public static bool IsLambda(this string s)
        {
            return Regex.IsMatch(s.Trim(), @"\A<\w+:.*>\z", RegexOptions.Singleline);
        }

        /// <summary>
        /// The text of a quoted literal with its escapes undone; other text is returned trimmed.
        /// </summary>
        public static string UnwindString(this string s)
        {
            s = s.Trim();
            if (s.Length < 2 || s[0] != '"' || s[s.Length - 1] != '"') return s;

            var sb = new StringBuilder();
            for (var i = 1; i < s.Length - 1; i++)
            {
                var c = s[i];
                if (c == '\\' && i + 1 < s.Length - 1)
                {
                    c = s[++i];
                    if (c == 'n') c = '\n';
                    else if (c == 't') c = '\t';
                    else if (c == 'r') c = '\r';
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every key of the rules where it stands as a whole name, all at once, so that
        /// ?a does not hit ?ab and one replacement is not replaced again.
        /// </summary>
        public static string UpdateValue(this string s, Dictionary<string, string> rules)
        {
            if (rules.Count == 0 || string.IsNullOrEmpty(s)) return s;

            var pattern = string.Join("|", rules.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
            return Regex.Replace(s, @"(?<![\w?$])(?:" + pattern + @")(?!\w)", m => rules[m.Value]);
        }

        /// <summary>
        /// The reference form &lt;N&gt; of a global declared as N. A local ?name or a name
        /// already in reference form stays as it is.
        /// </summary>
        public static string MakeGlobalVariableName(this string s)
        {
            return s.StartsWith("?") || s.StartsWith("<") ? s : "<" + s + ">";
        }
    }
}
