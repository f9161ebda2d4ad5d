using System.Collections.Generic;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// Applies the rules to the key and value of every line of the subtree.
        /// </summary>
        public static void UpdateProcedureBody(MetaTextLine line, Dictionary<string, string> rules)
        {
            line.Key = line.Key.UpdateValue(rules);
            line.KeyValue = line.KeyValue.UpdateValue(rules);
            foreach (var n in line.Nodes) UpdateProcedureBody(n, rules);
        }
    }
}
