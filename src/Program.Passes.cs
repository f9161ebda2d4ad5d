using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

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

        /// <summary>
        /// A Try section's lines take its place; the Except right after it becomes the Default
        /// reaction of the handler's Verify.
        /// </summary>
        private static void ExpandTryExcept(string root, MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                ExpandSections(h, "Try", (parent, line) =>
                {
                    var i = parent.Nodes.IndexOf(line) + 1;
                    if (i < parent.Nodes.Count && parent.Nodes[i].Key == "Except")
                    {
                        SectionOf(SectionOf(h, "Verify"), "Default").AddRange(parent.Nodes[i].Nodes);
                        parent.Nodes.RemoveAt(i);
                    }
                    return line.Nodes;
                });
            }
        }

        private static void ExpandSetTo(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers)) ExpandSetTo(h, h);
        }

        /// <summary>
        /// A line X holding "SetTo : v", directly in the owner (a reaction or handler) or in one of
        /// its sections, becomes "X : v" in the owner's Set. Activator tests are not entered, so
        /// their compare lines keep SetTo. On and Async become reactions later and are left.
        /// </summary>
        private static void ExpandSetTo(MetaTextLine owner, MetaTextLine l)
        {
            foreach (var x in l.Nodes.ToList())
            {
                if (x.Key == "Verify" || x.Key == "Receive")
                {
                    foreach (var reaction in x.Nodes) ExpandSetTo(reaction, reaction);
                }
                else if (x.Key.IsKeyword())
                {
                    if (x.Key != "On" && x.Key != "Async") ExpandSetTo(owner, x);
                }
                else if (x.QueryNode("SetTo") != null)
                {
                    SectionOf(owner, "Set").AddChildren(x.Key, x.QueryNode("SetTo").KeyValue);
                    x.RemoveNode("SetTo");
                    if (x.Nodes.Count == 0) l.RemoveNode(x);
                }
            }
        }

        /// <summary>
        /// "Call : P" is replaced by the lines of root/P.utx with its "?param : value" children put
        /// into them. Calls inside those lines are expanded by the next ExpandCall.
        /// </summary>
        private static void ExpandCall(string root, MetaTextLine handlers)
        {
            ExpandSections(handlers, "Call", (parent, call) =>
            {
                var body = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + call.KeyValue + ".utx");
                if (body == null) return new List<MetaTextLine> { call };
                Refactor.UpdateProcedureBody(body, call.Nodes.ToDictionary(p => p.Key, p => p.KeyValue));
                return body.Nodes;
            });
        }

        private static void ExpandAnswer(MetaTextLine l)
        {
            if (l.Key == "Answer")
            {
                // The reply goes to the activator that started the handler.
                l.Key = @"Send";
                l.KeyValue = @"?activator.SourceId";
            }

            foreach (var n in l.Nodes) ExpandAnswer(n);
        }

        private static void ExpandOn(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                foreach (var on in h.Nodes.Where(n => n.Key == "On").ToList())
                {
                    h.RemoveNode(on);
                    AddEventReaction(h, MakeLocalVariableName("On"), on.KeyValue, on.Nodes);
                }
            }
        }

        /// <summary>
        /// Async's lines become a reaction to a new event, and a Raise of that event takes the
        /// place of Async.
        /// </summary>
        private static void ExpandAsync(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                ExpandSections(h, "Async", (parent, line) =>
                {
                    var e = MakeLocalVariableName("Async");
                    AddEventReaction(h, e, e, line.Nodes);
                    var raise = new MetaTextLine(0, "Raise");
                    raise.AddChildren("Kind", "<" + e + ">");
                    return new List<MetaTextLine> { raise };
                });
            }
        }

        /// <summary>
        /// A handler-level "Await : E" and the lines after it (Verify aside) become a reaction to
        /// E. An Await under a Send is not at handler level and stays.
        /// </summary>
        private static void ExpandAwait(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                var wait = h.QueryNode("Await");
                if (wait == null) continue;
                var lines = wait.Nodes.Concat(h.Nodes.Skip(h.Nodes.IndexOf(wait) + 1).Where(n => n.Key != "Verify")).ToList();
                h.RemoveNode(wait);
                h.RemoveNodes(lines);
                AddEventReaction(h, MakeLocalVariableName("Await"), wait.KeyValue, lines);
            }
        }

        private static void AddEventReaction(MetaTextLine handler, string name, string kind, IEnumerable<MetaTextLine> lines)
        {
            var reaction = SectionOf(handler, "Verify").AddChildren(name, "-");
            reaction.AddChildren("?event.Kind", "<" + kind + ">");
            reaction.AddRange(lines);
        }

        private static void UpdateStartSection(MetaTextLine handlers)
        {
            foreach (var machineDefinition in handlers.Nodes.Where(g => g.Key != @"<root>"))
            {
                var start = machineDefinition.QueryNode("Start");
                if (start == null) continue;
                machineDefinition.Nodes.Remove(start);
                machineDefinition.Nodes.Insert(0, start);
            }
        }

        /// <summary>
        /// Numbers the reactions of each Verify 1, 2, .. as the Step entry of the reaction's Set.
        /// It runs again inside RunOptimization, where no ExpandSetTo follows, so the entry is
        /// written into Set at once and a reaction that has one gets the new number there.
        /// </summary>
        private static void UpdateStepNumbers(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                foreach (var verify in LinesBelow(h, n => n.Key == "Verify"))
                {
                    var n = 0;
                    foreach (var reaction in verify.Nodes)
                    {
                        var set = SectionOf(reaction, "Set");
                        SectionOf(set, "Step").KeyValue = (++n).ToString();
                    }
                }
            }
        }

        /// <summary>
        /// A Set entry whose calculation an earlier entry of the same Set already computed takes
        /// that entry's variable, when nothing between them wrote that variable or a name the
        /// calculation reads.
        /// </summary>
        private static void RemoveRedundantCalculations(MetaTextLine l)
        {
            if (l.Key == "Set")
            {
                var set = l.Nodes;
                for (var i = 1; i < set.Count; i++)
                {
                    var value = set[i].KeyValue;
                    // Plain names and literals are not calculations.
                    if (value.IndexOfAny(new[] { ' ', ':' }) < 0) continue;
                    var written = new HashSet<string>();
                    for (var j = i - 1; j >= 0; j--)
                    {
                        var key = set[j].Key;
                        if (set[j].KeyValue == value && !written.Contains(key) && !value.Contains(key))
                        {
                            set[i].KeyValue = key;
                            break;
                        }
                        if (value.Contains(key)) break;
                        written.Add(key);
                    }
                }
            }

            foreach (var n in l.Nodes) RemoveRedundantCalculations(n);
        }

        private static void CollapseSend(MetaTextLine l)
        {
            Func<MetaTextLine, bool> isPlainSend = s => s.Key == "Send" && s.QueryNode("Receive") == null && s.QueryNode("Await") == null;

            // From the end, so a run of Sends collapses into its first.
            for (var i = l.Nodes.Count - 1; i > 0; i--)
            {
                var first = l.Nodes[i - 1];
                var next = l.Nodes[i];
                if (isPlainSend(first) && isPlainSend(next) && first.KeyValue == next.KeyValue)
                {
                    first.AddRange(next.Nodes);
                    l.RemoveNode(next);
                }
            }

            foreach (var n in l.Nodes) CollapseSend(n);
        }

        /// <summary>
        /// A value that is integer arithmetic on literals, operators set off by spaces (2 + 3 * 4),
        /// becomes its result; * and / go before + and -.
        /// </summary>
        private static void MinimizeCalculations(MetaTextLine l)
        {
            if (Regex.IsMatch(l.KeyValue, @"\A\d{1,9}(\s+([-+*]\s+\d{1,9}|/\s+0*[1-9]\d{0,8}))+\z"))
            {
                var t = Regex.Split(l.KeyValue, @"\s+").ToList();
                for (var i = 1; i < t.Count;)
                {
                    if (t[i] == "*" || t[i] == "/")
                    {
                        var a = long.Parse(t[i - 1]);
                        var b = long.Parse(t[i + 1]);
                        t[i - 1] = (t[i] == "*" ? a * b : a / b).ToString();
                        t.RemoveRange(i, 2);
                    }
                    else i += 2;
                }
                var result = long.Parse(t[0]);
                for (var i = 1; i < t.Count; i += 2) result += t[i] == "+" ? long.Parse(t[i + 1]) : -long.Parse(t[i + 1]);
                l.KeyValue = result.ToString();
            }

            foreach (var n in l.Nodes) MinimizeCalculations(n);
        }

        /// <summary>
        /// Removes the spaces around ':' and ',' and before the closing '&gt;' inside &lt;...&gt; of a
        /// value, outside quoted strings, so that the lambda checks can match "?x&gt;", "?x," and
        /// "&lt;Name:".
        /// </summary>
        private static void UpdateLambdas(MetaTextLine l)
        {
            var s = l.KeyValue;
            var r = new StringBuilder();
            var depth = 0;
            var quoted = false;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (quoted && c == '\\' && i + 1 < s.Length)
                {
                    r.Append(c);
                    c = s[++i];
                }
                else if (c == '"') quoted = !quoted;
                else if (!quoted && c == '<') depth++;
                else if (!quoted && depth > 0 && (c == ':' || c == ',' || c == '>'))
                {
                    while (r.Length > 0 && r[r.Length - 1] == ' ') r.Length--;
                    if (c == '>') depth--;
                    else while (i + 1 < s.Length && s[i + 1] == ' ') i++;
                }
                r.Append(c);
            }
            l.KeyValue = r.ToString();

            foreach (var n in l.Nodes) UpdateLambdas(n);
        }

        /// <summary>
        /// The Store sections of the Verify reactions join the handler's one Store.
        /// </summary>
        private static void ExpandStoreSections(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                foreach (var reaction in ReactionsBelow(h, "Verify"))
                {
                    foreach (var store in reaction.Nodes.Where(n => n.Key == "Store").ToList())
                    {
                        SectionOf(h, "Store").AddRange(store.Nodes);
                        reaction.RemoveNode(store);
                    }
                }
            }
        }

        /// <summary>
        /// An always-run handler has no later reaction to keep values for, so its Store entries
        /// become Set entries at once.
        /// </summary>
        private static void ExpandStore(MetaTextLine handler)
        {
            var store = handler.QueryNode("Store");
            if (store == null) return;
            SectionOf(handler, "Set").AddRange(store.Nodes);
            handler.RemoveNode(store);
        }

        /// <summary>
        /// "?event.Kind : &lt;A&gt;" goes from a reaction that also has an activator test keyed A.
        /// </summary>
        private static void OptimizeEventUsage(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                foreach (var reaction in ReactionsBelow(h, "Verify", "Receive"))
                {
                    var kind = reaction.QueryNode("?event.Kind");
                    if (kind != null && reaction.Nodes.Any(a => kind.KeyValue == "<" + a.Key + ">")) reaction.RemoveNode(kind);
                }
            }
        }

        /// <summary>
        /// A Set or Store entry keyed ?event goes when no other line of the handler mentions
        /// ?event.
        /// </summary>
        private static void RemoveEventVariable(MetaTextLine handlers)
        {
            foreach (var h in HandlersOf(handlers))
            {
                foreach (var section in LinesBelow(h, n => n.Key == "Set" || n.Key == "Store"))
                {
                    var entry = section.QueryNode(@"?event");
                    if (entry != null && !IsNameUsed(h, @"?event", entry)) section.RemoveNode(entry);
                }
            }
        }

        /// <summary>
        /// The Set sections of one line become one, and an entry that a later entry of the same
        /// key overwrites, with no read of it between, goes. Running it again changes nothing.
        /// </summary>
        private static void MinimizeSetSections(MetaTextLine l)
        {
            var sets = l.Nodes.Where(n => n.Key == "Set").ToList();
            foreach (var s in sets.Skip(1))
            {
                sets[0].AddRange(s.Nodes);
                l.RemoveNode(s);
            }

            if (sets.Count > 0)
            {
                var set = sets[0].Nodes;
                // From the end, so that removing an entry never changes the fate of one already seen.
                for (var i = set.Count - 2; i >= 0; i--)
                {
                    var key = set[i].Key;
                    var j = set.FindIndex(i + 1, n => n.Key == key);
                    if (j < 0 || set[j].KeyValue.Contains(key)) continue;
                    if (!set.Skip(i + 1).Take(j - i - 1).Any(n => IsNameUsed(n, key, null))) set.RemoveAt(i);
                }
            }

            foreach (var n in l.Nodes) MinimizeSetSections(n);
        }

        private static void SimplifyActivatorUsage(MetaTextLine handler)
        {
            foreach (var reaction in ReactionsBelow(handler, "Verify")) SimplifyReaction(reaction);
        }

        private static void SimplifyActivatorUsageInSendRaise(MetaTextLine handler)
        {
            foreach (var reaction in ReactionsBelow(handler, "Receive")) SimplifyReaction(reaction);
        }

        /// <summary>
        /// In a reaction testing "?activator.Kind : &lt;A&gt;", the ?activator.X tests move under the
        /// activator test "A : 0" (added if missing) as X, and the Kind test goes. A "-" reaction
        /// left with no ? test is in the standard form "*".
        /// </summary>
        private static void SimplifyReaction(MetaTextLine reaction)
        {
            var kind = reaction.QueryNode(@"?activator.Kind");
            if (kind == null || !kind.KeyValue.StartsWith("<") || !kind.KeyValue.EndsWith(">")) return;

            var activator = kind.KeyValue.Substring(1, kind.KeyValue.Length - 2);
            var test = reaction.QueryNode(activator) ?? reaction.AddChildren(activator, "0");
            reaction.RemoveNode(kind);
            foreach (var p in reaction.Nodes.Where(n => n.Key.StartsWith(@"?activator.")).ToList())
            {
                reaction.RemoveNode(p);
                // The constant 11 is the length of "?activator.".
                p.Key = p.Key.Substring(11);
                test.AddChildren(p);
            }

            if (reaction.KeyValue == "-" && !reaction.Nodes.Any(n => n.Key.StartsWith("?"))) reaction.KeyValue = "*";
        }

        private static void FixLengthOnRegister(MetaTextLine l)
        {
            // $A.Length becomes <G:$A>; a register is $ and one capital letter.
            l.KeyValue = Regex.Replace(l.KeyValue, @"\$([A-Z])\.Length\b", @"<G:$$$1>");
            foreach (var n in l.Nodes) FixLengthOnRegister(n);
        }

        /// <summary>
        /// The handlers of every group but &lt;root&gt;.
        /// </summary>
        private static List<MetaTextLine> HandlersOf(MetaTextLine handlers)
        {
            return handlers.Nodes.Where(g => g.Key != @"<root>").SelectMany(g => g.Nodes).ToList();
        }

        /// <summary>
        /// The owner's first section with that key, added when missing.
        /// </summary>
        private static MetaTextLine SectionOf(MetaTextLine owner, string key)
        {
            return owner.QueryNode(key) ?? owner.AddChildren(key, "");
        }

        /// <summary>
        /// Every line below l (at any depth) that matches.
        /// </summary>
        private static List<MetaTextLine> LinesBelow(MetaTextLine l, Func<MetaTextLine, bool> match)
        {
            var list = l.Nodes.Where(match).ToList();
            foreach (var n in l.Nodes) list.AddRange(LinesBelow(n, match));
            return list;
        }

        /// <summary>
        /// The reactions (children) of the sections below l with one of the given keys.
        /// </summary>
        private static List<MetaTextLine> ReactionsBelow(MetaTextLine l, params string[] sections)
        {
            return LinesBelow(l, n => sections.Contains(n.Key)).SelectMany(n => n.Nodes).ToList();
        }

        /// <summary>
        /// Whether the name appears in a line of the subtree, the subtree of except aside.
        /// </summary>
        private static bool IsNameUsed(MetaTextLine l, string name, MetaTextLine except)
        {
            return l != except && (l.Value.Contains(name) || l.Nodes.Any(n => IsNameUsed(n, name, except)));
        }

        /// <summary>
        /// Replaces each line keyed key below l by the lines expand(parent, line) returns, after
        /// the sections inside it are expanded. The new lines themselves are not searched again.
        /// </summary>
        private static void ExpandSections(MetaTextLine l, string key, Func<MetaTextLine, MetaTextLine, IList<MetaTextLine>> expand)
        {
            for (var i = 0; i < l.Nodes.Count; i++)
            {
                var n = l.Nodes[i];
                ExpandSections(n, key, expand);
                if (n.Key != key) continue;

                var lines = expand(l, n).ToList();
                l.Nodes.RemoveAt(i);
                l.Nodes.InsertRange(i, lines);
                foreach (var m in lines) m.Parent = l;
                i += lines.Count - 1;
            }
        }

        /// <summary>
        /// Replaces every local name (?name) in the keys and values below the handler by
        /// rename(name), all names of one string at once. ?activator and ?event are built in and
        /// stay. The handler's own key is its name and is left as it is.
        /// </summary>
        private static void RefreshLocalVariableNames(MetaTextLine handler, Func<string, string> rename)
        {
            MatchEvaluator evaluator = m => m.Value == "?activator" || m.Value == "?event" ? m.Value : rename(m.Value);
            handler.KeyValue = Regex.Replace(handler.KeyValue, @"\?\w+", evaluator);
            foreach (var n in handler.Nodes)
            {
                n.Key = Regex.Replace(n.Key, @"\?\w+", evaluator);
                RefreshLocalVariableNames(n, rename);
            }
        }

        private static string UpdateVariable(string name)
        {
            if (!FVariables.ContainsKey(name))
            {
                // A number whose name another local already has is skipped.
                string newName;
                do newName = "?" + MakeLocalVariableName("v"); while (FVariables.ContainsValue(newName));
                FVariables.Add(name, newName);
            }
            return FVariables[name];
        }

        private static string IntroduceRegisters(string name)
        {
            // FCounter moves on before each new name; past FMaxLocalVariableIndex the name is kept.
            if (!FVariables.ContainsKey(name) && ++FCounter < FMaxLocalVariableIndex)
                FVariables.Add(name, "$" + (char)(65 + FCounter));
            return FVariables.TryGetValue(name, out var register) ? register : name;
        }

        private static string MinimizeVariableNames(string name)
        {
            if (!FVariables.ContainsKey(name))
            {
                // FCounter 1, 2, .. 26, 27, .. gives ?a, ?b, .. ?z, ?aa, ..; a name already given is skipped.
                string newName;
                do
                {
                    newName = "";
                    for (var n = ++FCounter; n > 0; n = (n - 1) / 26) newName = (char)('a' + (n - 1) % 26) + newName;
                    newName = "?" + newName;
                } while (FVariables.ContainsValue(newName));
                FVariables.Add(name, newName);
            }
            return FVariables[name];
        }

        /// <summary>
        /// Adds the uses of each global below the handler to FGlobalVariablesUsage: &lt;N&gt; in
        /// keys and values, and N as the key of a Set or Store entry.
        /// </summary>
        private static void CountGlobalVariables(MetaTextLine handler)
        {
            foreach (var n in handler.Nodes)
            {
                foreach (var name in FGlobalVariables)
                {
                    var global = name.MakeGlobalVariableName();
                    var uses = Regex.Matches(n.Value, Regex.Escape(global)).Count;
                    if ((handler.Key == "Set" || handler.Key == "Store") && n.Key == name) uses++;
                    if (uses > 0) FGlobalVariablesUsage[global] = FGlobalVariablesUsage.GetValueOrDefault(global) + uses;
                }
                CountGlobalVariables(n);
            }
        }

        /// <summary>
        /// Replaces the names of FVariables by their registers in the values below the handler,
        /// and in the keys of Set and Store entries, where a global is written by its plain name.
        /// </summary>
        private static void OptimizeGlobalVariables(MetaTextLine handler)
        {
            foreach (var n in handler.Nodes)
            {
                n.KeyValue = n.KeyValue.UpdateValue(FVariables);
                if ((handler.Key == "Set" || handler.Key == "Store") && FVariables.TryGetValue(n.Key.MakeGlobalVariableName(), out var register))
                    n.Key = register;
                OptimizeGlobalVariables(n);
            }
        }

        private static string FindGoal(string root)
        {
            var module = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + Path.GetFileName(root) + ".utx");
            return module?.QueryNode("Goal")?.KeyValue;
        }

        /// <summary>
        /// Writes the goal module into obj with the machine's globals replaced by their registers.
        /// </summary>
        private static void RewriteModuleUtx(string root, string obj, string goal)
        {
            var tree = goal == null ? null : MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + goal + ".utx");
            if (tree == null) return;

            Refactor.UpdateProcedureBody(tree, FVariables);
            LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + goal + ".utx", Encoding.GetEncoding(1251).GetBytes(tree.Serialize("").TrimStart()));
        }

        /// <summary>
        /// Returns the line of the module that holds States. Transitions that name an unknown
        /// handler are reported; handlers that no transition runs go into FHandlersToDelete.
        /// </summary>
        private static MetaTextLine ValidateHandlersUsage(MetaTextLine module)
        {
            var machine = module;
            var below = new Queue<MetaTextLine>(module.Nodes);
            while (machine.QueryNode("States") == null && below.Count > 0)
            {
                machine = below.Dequeue();
                foreach (var n in machine.Nodes) below.Enqueue(n);
            }

            var used = new HashSet<string>();
            foreach (var transition in QueryTransitions(machine.QueryNode("States"), null))
            {
                var handler = transition.QueryNode("Handler");
                if (handler == null) continue;

                if (!FHandlers.ContainsKey(handler.KeyValue))
                    Console.WriteLine(@"[HCL] Переход {0} в состоянии {1} ссылается на неизвестный обработчик {2}", transition.Key, transition.Parent.Parent.Key, handler.KeyValue);
                used.Add(handler.KeyValue);
            }

            foreach (var key in FHandlers.Keys)
            {
                if (!used.Contains(key) && !FHandlersToDelete.Contains(key)) FHandlersToDelete.Add(key);
            }

            return machine;
        }

        /// <summary>
        /// Merges the states that CompareStates accepts (the second goes and its incoming
        /// transitions lead to the first) until none is left, then removes the transitions with
        /// no handler that lead to their own state, and the states that no transition reaches
        /// (the first state aside).
        /// </summary>
        private static void RewriteStateMachine(MetaTextLine machine)
        {
            var states = machine.QueryNode("States");
            if (states == null) return;

            for (var merged = true; merged;)
            {
                merged = false;
                for (var i = 0; i < states.Nodes.Count - 1 && !merged; i++)
                {
                    for (var j = i + 1; j < states.Nodes.Count && !merged; j++)
                    {
                        if (CompareStates(states.Nodes[i], states.Nodes[j], states))
                        {
                            var removed = states.Nodes[j];
                            states.RemoveNode(removed);
                            Console.WriteLine(@"[AI] Удаление состояния {0}", removed.Key);
                            ChangeLinksTo(removed.Key, states.Nodes[i].Key, states);
                            merged = true;
                        }
                    }
                }
            }

            foreach (var state in states.Nodes)
            {
                var transitions = state.QueryNode("Transitions");
                transitions?.RemoveNodes(transitions.Nodes.Where(t => t.KeyValue == state.Key && t.QueryNode("Handler") == null));
            }

            var reached = new HashSet<string>(QueryTransitions(states, null).Select(t => t.KeyValue));
            states.RemoveNodes(states.Nodes.Skip(1).Where(s => !reached.Contains(s.Key)));
        }
    }
}
