using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;

namespace Zalnovel.Ai
{
    /// <summary>
    /// A set of rewrite rules. A rule is a function of a line that returns whether it changed the
    /// line; Fire applies every rule to every line of the trees until a round fires none.
    /// </summary>
    public class RuleSet
    {
        private readonly Func<MetaTextLine, bool>[] FRules;

        public RuleSet(params Func<MetaTextLine, bool>[] rules)
        {
            FRules = rules;
        }

        /// <summary>
        /// Returns how many times a rule fired.
        /// </summary>
        public int Fire(MetaTextLine line)
        {
            return Fire(new List<MetaTextLine> { line });
        }

        public int Fire(List<MetaTextLine> lines)
        {
            var total = 0;
            int fired;
            do
            {
                fired = lines.ToList().Sum(FireTree);
                total += fired;
            } while (fired > 0);
            return total;
        }

        private int FireTree(MetaTextLine line)
        {
            var fired = FRules.Count(rule => rule(line));
            return fired + line.Nodes.ToList().Sum(FireTree);
        }
    }
}
