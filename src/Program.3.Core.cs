using System.IO;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        private static void FixParents(MetaTextLine l)
        {
            foreach (var n in l.Nodes)
            {
                n.Parent = l;
                FixParents(n);
            }
        }

        /// <summary>
        /// Reads the Variables section of the machine's module: each "Name : Type" line is a global.
        /// Self is always added.
        /// </summary>
        private static void LoadGlobalVariables(string root)
        {
            var module = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + Path.GetFileName(root) + ".utx");
            var variables = module?.QueryNode("Variables");
            if (variables != null)
            {
                foreach (var v in variables.Nodes)
                {
                    FGlobalVariables.Add(v.Key);
                    FGlobalVariableTypes[v.Key] = v.KeyValue;
                }
            }
            FGlobalVariables.Add("Self");
        }

        private static string MakeLocalVariableName(string prefix)
        {
            return prefix + FCounter++;
        }

        private static string QueryNewHandlerName()
        {
            string name;
            do name = MakeLocalVariableName(@"@h"); while (FHandlers.ContainsKey(name));
            // The name is entered, so that it is never handed out again in this run.
            FHandlers.Add(name, null);
            return name;
        }

        // Rule: Set, Store, Receive and Verify lines left with no value and no children go.
        private static bool RemoveEmptySections(MetaTextLine l)
        {
            return l.Nodes.RemoveAll(n => (n.Key == "Set" || n.Key == "Store" || n.Key == "Receive" || n.Key == "Verify")
                && n.KeyValue == "" && n.Nodes.Count == 0) > 0;
        }

        // Rule: a Set entry that assigns a name to itself goes.
        private static bool RemoveSelfAssignments(MetaTextLine l)
        {
            return l.Key == "Set" && l.Nodes.RemoveAll(n => n.Key == n.KeyValue) > 0;
        }
    }
}
