using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Core;

namespace Zalnovel.Parsing
{
    /// <summary>
    /// Reads a MetaText file (code page 1251): one node a line, nested by indentation, where a tab
    /// or four spaces is one level. Comments and blank lines are dropped.
    /// </summary>
    public static class MetaTextParser
    {
        /// <summary>
        /// Returns the tree under an unnamed root, or null when the file is missing or a line is
        /// indented more than one level below the line above it.
        /// </summary>
        public static MetaTextLine ParseFile(string path)
        {
            if (!File.Exists(path)) return null;

            var root = new MetaTextLine(-1, "");
            var stack = new List<MetaTextLine> { root };
            foreach (var rawLine in File.ReadAllLines(path, Encoding.GetEncoding(1251)))
            {
                var text = MetaTextLine.RemoveComments(rawLine);
                if (text.Trim().Length == 0) continue;

                var level = 0;
                var i = 0;
                while (i < text.Length)
                {
                    if (text[i] == '\t') i++;
                    else if (text.Substring(i).StartsWith("    ")) i += 4;
                    else break;
                    level++;
                }

                if (level > stack.Count - 1) return null;

                stack.RemoveRange(level + 1, stack.Count - level - 1);
                stack.Add(stack[level].AddChildren(new MetaTextLine(level, text)));
            }
            return root;
        }
    }
}
