/*
 * Compiles a machine folder of .utx scripts into rewritten .utx files in the obj folder. It copies
 * the sources, parses handlers.utx into a MetaTextLine tree, and runs a fixed sequence of passes
 * over that tree. The passes expand DSL templates, Raise, SetTo, Call and related constructs,
 * inline and prune local variables, fold static lambdas, and rename variables to short register
 * names. They share state through static fields, chiefly FVariables, FCounter, FChanged and
 * FActivatorRule, so the call order in Convert matters. When a module file named after the machine
 * exists, it is optimized against the handlers and written as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zalnovel.Ai;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;
using Zalnovel.Refactoring;

namespace Zalnovel.Tools.HCL
{
    public partial class Program
    {
        /// <summary>
        /// Convert keeps this false while local names are first refreshed for each machine. It sets
        /// it true before global registers are assigned and again before IntroduceRegisters runs.
        /// </summary>
        private static bool FUseRegisters = false;
        /// <summary>
        /// Starts true so the expansion loop in Convert runs at least once. ExpandDslTemplates sets
        /// it whenever a template fires, and the loop repeats until a whole pass leaves it false.
        /// </summary>
        private static bool FChanged = true;
        /// <summary>
        /// Shared numbering counter that Convert resets before each pass that numbers things.
        /// During global register assignment it holds the character code of the next register
        /// letter, starting at 65.
        /// </summary>
        private static int FCounter;
        /// <summary>
        /// Name map shared by the renaming passes and cleared before each machine and each handler.
        /// It ends up holding global-variable-to-register pairs plus &lt;Self&gt; mapped to $Z.
        /// </summary>
        private static Dictionary<string, string> FVariables = new Dictionary<string, string>();
        /// <summary>
        /// Handlers keyed by name. Convert adds to it without clearing it between machines, so a
        /// repeated handler key makes Add throw ArgumentException.
        /// </summary>
        private static Dictionary<string, MetaTextLine> FHandlers = new Dictionary<string, MetaTextLine>();
        /// <summary>
        /// Global variable names; Convert removes Self from this list before usage is counted.
        /// </summary>
        private static List<string> FGlobalVariables = new List<string>();
        /// <summary>
        /// Usage count for each global from CountGlobalVariables; the 24 highest counts receive
        /// register letters.
        /// </summary>
        private static Dictionary<string, int> FGlobalVariablesUsage = new Dictionary<string, int>();
        /// <summary>
        /// Global variable types, passed to each DSL template's IsApplicable check.
        /// </summary>
        private static Dictionary<string, string> FGlobalVariableTypes = new Dictionary<string, string>();
        /// <summary>
        /// Number of register letters handed to globals: 0 with -small, otherwise at most 24. Local
        /// register numbering later starts from it.
        /// </summary>
        private static int FUsedRegisters;
        private static int FMaxLocalVariableIndex;
        /// <summary>
        /// Handler nodes to remove from the last machine definition; they are removed both before
        /// and after the RunOptimization loop.
        /// </summary>
        private static List<string> FHandlersToDelete = new List<string>();
        /// <summary>
        /// Replacement map for UpdateValue, holding only the key ?activator.SourceId. It is
        /// overwritten for each reaction or handler being rewritten, so each rewrite uses its own
        /// target.
        /// </summary>
        private static Dictionary<string, string> FActivatorRule = new Dictionary<string, string>();
        /// <summary>
        /// Templates in load order. ExpandDslTemplates takes the first applicable one, so the
        /// machine's own Templates folder wins over the shared references folder.
        /// </summary>
        private static List<DslTemplate> FDslTemplates = new List<DslTemplate>();

        // The long heads of the lambdas that the compiler itself writes, and their short forms.
        private static Dictionary<string, string> FForms = new Dictionary<string, string>
        {
            { @"<concat:", @"<K:" },
            { @"<ToHex:", @"<h:" },
            { @"<GetBytes:", @"<g:" },
            { @"<MakeDictionary:", @"<D:" }
        };

        /// <summary>
        /// Fire returns how many rules fired. The transformator runs once over the whole tree; the
        /// optimizer runs on each machine after RunOptimization settles and additionally removes
        /// self-assignments.
        /// </summary>
        private static RuleSet FTransformator = new RuleSet(RemoveEmptySections);
        private static RuleSet FOptimizer = new RuleSet(RemoveEmptySections, RemoveSelfAssignments);

        /// <summary>
        /// hcl &lt;machine folder&gt; &lt;output folder&gt; &lt;obj folder&gt; [-small]
        /// </summary>
        public static int Main(string[] args)
        {
            // Three folders are required. The -small flag is found with Contains, so it matches
            // anywhere in args.
            if (args.Length < 3)
            {
                Console.WriteLine(@"usage: hcl <machine folder> <output folder> <obj folder> [-small]");
                return 1;
            }

            // Registers the code pages provider so that Encoding.GetEncoding(1251), used for every
            // file written, is available on .NET Core and later.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Directory.CreateDirectory(args[2]);
            // The trailing separator is trimmed because Convert takes the machine name from
            // Path.GetFileName(root), which returns an empty string for a path ending in a
            // separator.
            Convert(args[0].TrimEnd(Path.DirectorySeparatorChar), args[1], args[2], args.Contains("-small"));
            return 0;
        }

        /// <summary>
        /// The pipeline has four stages. Sources are copied to obj, the handlers tree is rewritten
        /// in place, register names are derived per machine, and the optional module is optimized.
        /// FixParents runs after most structural passes, before the next pass walks the tree.
        /// </summary>
        private static void Convert(string root, string output, string obj, bool bSmallOptimization)
        {
            foreach (var fileName in Directory.GetFiles(root, "*.utx"))
            {
                try
                {
                    // Every .utx in the root is copied to obj first, overwriting older copies. The
                    // rewritten handlers and module files later replace their copies under the
                    // same names.
                    LongFile.Copy(fileName, obj + Path.DirectorySeparatorChar + Path.GetFileName(fileName), true);
                }
                catch (IOException e)
                {
                    // The copy gets one retry after a one second pause. An IOException the retry
                    // throws is not caught, so it ends the conversion.
                    Console.WriteLine(@"[FATAL] " + e);
                    Console.WriteLine(@"[HCL] Ожидаем 1 секунду и повторяем попытку");

                    Thread.Sleep(1000);

                    LongFile.Copy(fileName, obj + Path.DirectorySeparatorChar + Path.GetFileName(fileName), true);
                }
            }

            var handlers = MetaTextParser.ParseFile(root + Path.DirectorySeparatorChar + @"handlers.utx");

            // A null parse result ends the run after the copy, so obj keeps the unmodified sources
            // and nothing is rewritten.
            if (handlers == null) return;

            // The machine name is the root folder's last segment. It replaces $Machine and names
            // the module file.
            string machine = Path.GetFileName(root);

            LoadGlobalVariables(root);

            // Multiline selector and dictionary lambdas are folded before anything else, so every
            // later pass sees each lambda as a single value.
            FixMultilineLambdaSelector(handlers);

            ExpandTryExcept(root, handlers);

            LoadDsl(root);

            // Expansion repeats until a pass leaves FChanged false. Because ExpandDslTemplates
            // sets the flag each time a template fires, the output of one template can be matched
            // by another template on the next pass.
            for (; FChanged;)
            {
                FChanged = false;
                RemoveRaise(handlers);
                ExpandDslTemplates(handlers);
                FixParents(handlers);
                ExpandSetTo(handlers);
                FixParents(handlers);
                ExpandCall(root, handlers);
                FixParents(handlers);
            }

            // SetTo and Call get one more expansion after the loop, followed by Answer, before the
            // transformation rules run.
            ExpandSetTo(handlers);
            FixParents(handlers);
            ExpandCall(root, handlers);
            FixParents(handlers);
            ExpandAnswer(handlers);

            Console.WriteLine(@"[AI] Применение правил трансформации");
            var fired = FTransformator.Fire(handlers);
            Console.WriteLine(@"[AI] Сработало правил: {0}", fired);

            FixParents(handlers);
            // $Machine and $hex constants are resolved after the transformation rules;
            // interpolated strings then become concat lambdas.
            ProcessMetaVariables(handlers, machine);
            ProcessInterpolatedStrings(handlers);

            // ExpandOn numbers from zero.
            FCounter = 0;
            ExpandOn(handlers);
            FixParents(handlers);
            ExpandAsync(handlers);
            FixParents(handlers);
            ExpandAwait(handlers);
            FixParents(handlers);
            UpdateStartSection(handlers);
            ExpandSetTo(handlers);
            FixParents(handlers);
            TryMinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveRedundantCalculations(handlers);
            FixParents(handlers);
            UpdateStepNumbers(handlers);

            ExpandSetTo(handlers);

            CollapseSend(handlers);

            MinimizeCalculations(handlers);

            FixParents(handlers);
            UpdateLambdas(handlers);
            FixParents(handlers);
            ExpandStoreSections(handlers);
            FixParents(handlers);
            OptimizeEventUsage(handlers);
            RemoveEventVariable(handlers);
            FixParents(handlers);
            MinimizeSetSections(handlers);
            FixParents(handlers);
            RemoveUnusedLocalVariables(handlers);
            FixParents(handlers);
            EvaluateStaticLambdas(handlers);
            FixParents(handlers);
            // Dotted .Length paths become <G:...> lambdas only after static lambdas have been
            // evaluated.
            FixLength(handlers);

            // In each machine definition except <root>, activator uses are simplified. Store is
            // expanded only in handlers whose value is 1 or empty.
            foreach (MetaTextLine machineDefinition in handlers.Nodes)
            {
                if (machineDefinition.Key == @"<root>") continue;

                foreach (var h in machineDefinition.Nodes)
                {
                    SimplifyActivatorUsage(h);
                    SimplifyActivatorUsageInSendRaise(h);
                    if (h.KeyValue == "1" || string.IsNullOrEmpty(h.KeyValue)) ExpandStore(h);
                }
            }

            FixParents(handlers);

            MetaTextLine oldMachine = null;

            foreach (var machineDefinition in handlers.Nodes)
            {
                if (machineDefinition.Key == @"<root>") continue;

                // First naming phase: with registers off, every handler is added to FHandlers and
                // renamed using one FVariables map shared by the whole machine, and each handler
                // is then marked 1.
                FUseRegisters = false;
                oldMachine = machineDefinition;

                FVariables.Clear();

                foreach (var h in machineDefinition.Nodes)
                {
                    FHandlers.Add(h.Key, h);
                    FCounter = 0;
                    RefreshLocalVariableNames(h, UpdateVariable);
                    h.KeyValue = "1";
                }

                // Second phase: each handler is renamed again with its own fresh map and a counter
                // starting at zero.
                foreach (var h in machineDefinition.Nodes)
                {
                    FVariables.Clear();
                    FCounter = 0;
                    RefreshLocalVariableNames(h, UpdateVariable);
                }

                FUseRegisters = true;
                FixParents(handlers);
                // Self is excluded from the usage ranking because it gets the fixed register $Z
                // below.
                FGlobalVariables.Remove("Self");

                foreach (var h in machineDefinition.Nodes)
                {
                    CountGlobalVariables(h);
                }

                if (!bSmallOptimization)
                {
                    // Sorting ascending by usage and dropping from the front keeps the 24 most
                    // used globals. With 30 globals, the 6 least used are dropped and the rest get
                    // $A (least used) through $X (65 + 23). With 3 globals they get $A, $B and $C,
                    // and FUsedRegisters becomes 3. List.Sort is not stable, so globals with equal
                    // counts may land in either order.
                    var pairs = FGlobalVariablesUsage.ToList();

                    pairs.Sort((firstPair, nextPair) => firstPair.Value.CompareTo(nextPair.Value));

                    FVariables.Clear();
                    while (pairs.Count > 24) pairs.RemoveAt(0);
                    FCounter = 65;
                    foreach (var pair in pairs)
                    {
                        FVariables.Add(pair.Key, @"$" + (char)FCounter);
                        FCounter++;
                    }

                    FUsedRegisters = FCounter - 65;

                    // Self always maps to $Z, outside the $A..$X range.
                    FVariables.Add(@"<Self>", "$Z");
                    foreach (var h in machineDefinition.Nodes)
                    {
                        OptimizeGlobalVariables(h);
                    }
                }
                else
                {
                    // With -small only Self receives a register; globals keep their names.
                    FVariables.Clear();

                    FVariables.Add(@"<Self>", "$Z");

                    foreach (var h in machineDefinition.Nodes)
                    {
                        OptimizeGlobalVariables(h);
                    }

                    FUsedRegisters = 0;
                }

                // RewriteModuleUtx runs once for each machine definition.
                RewriteModuleUtx(root, obj, FindGoal(root));
            }

            // The module file is optional; without it, only handlers.utx is written.
            var moduleFileName = root + Path.DirectorySeparatorChar + machine + ".utx";
            if (File.Exists(moduleFileName))
            {
                var module = MetaTextParser.ParseFile(moduleFileName);
                var machineDefinitions = ValidateHandlersUsage(module);

                // oldMachine is the last non-root machine definition seen in the loop above.
                // Handler removal, register introduction and form shortening apply only to it.
                if (oldMachine != null) oldMachine.RemoveNodes(FHandlersToDelete);

                RemoveActivatorSourceId(handlers);
                FixParents(handlers);

                // RunOptimization is repeated until a call reports no changes, with a full garbage
                // collection between iterations.
                for (; RunOptimization(handlers, oldMachine, machineDefinitions) > 0;) GC.Collect();

                if (oldMachine != null)
                {
                    // FHandlersToDelete is applied again after the loop, so entries recorded
                    // during optimization are also removed.
                    oldMachine.RemoveNodes(FHandlersToDelete);
                }

                foreach (var machineDefinition in handlers.Nodes)
                {
                    if (machineDefinition.Key == @"<root>") continue;

                    Console.WriteLine(@"[AI] Оптимизация обработчиков");

                    fired = FOptimizer.Fire(machineDefinition.Nodes);
                    Console.WriteLine(@"[AI] Сработало правил: {0}", fired);

                    // Handler types are computed after the optimizer rules, so each handler's
                    // value becomes its numeric type as the last step for that machine.
                    CalculateHandlerTypes(machineDefinition, machineDefinitions);
                }

                if (oldMachine != null)
                {
                    // Locals are mapped onto registers with FCounter starting at FUsedRegisters -
                    // 1: 23 after 24 global registers, or -1 with -small. Names are then minimized
                    // with the counter back at zero.
                    FUseRegisters = true;
                    FMaxLocalVariableIndex = 25;
                    FVariables.Clear();
                    FCounter = FUsedRegisters - 1;

                    foreach (var h in oldMachine.Nodes)
                    {
                        RefreshLocalVariableNames(h, IntroduceRegisters);
                    }

                    FCounter = 0;

                    foreach (var h in oldMachine.Nodes)
                    {
                        RefreshLocalVariableNames(h, MinimizeVariableNames);
                    }

                    // Long lambda heads are shortened last, after every pass that matches the long
                    // forms.
                    foreach (MetaTextLine h in oldMachine.Nodes)
                    {
                        OptimizeForms(h);
                    }
                }

                FixLengthOnRegister(handlers);

                FixParents(machineDefinitions);
                RewriteStateMachine(machineDefinitions);

                // Both trees are serialized with leading whitespace trimmed and encoded in code
                // page 1251.
                var moduleDataNew = module.Serialize("").TrimStart();
                LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + machine + ".utx", Encoding.GetEncoding(1251).GetBytes(moduleDataNew));
            }

            var handlersModuleText = handlers.Serialize("").TrimStart();
            LongFile.WriteAllBytes(obj + Path.DirectorySeparatorChar + @"handlers.utx", Encoding.GetEncoding(1251).GetBytes(handlersModuleText));
        }

        /// <summary>
        /// Rewrites values across the whole tree. $Machine becomes the quoted machine name, and a $
        /// followed by hex digit pairs becomes a byte array literal, for example $0aFF becomes
        /// {0x0a, 0xFF}.
        /// </summary>
        private static void ProcessMetaVariables(MetaTextLine l, string machine)
        {
            if (l.KeyValue == "$Machine")
                l.KeyValue = "\"" + machine + "\"";

            if (l.KeyValue.StartsWith("$") && IsHexConstant(l.KeyValue.Substring(1)))
                l.KeyValue = "{" + MakeHexArray(l.KeyValue.Substring(1)) + "}";

            foreach (var n in l.Nodes) ProcessMetaVariables(n, machine);
        }

        private static bool IsHexConstant(string s)
        {
            // Requires one or more pairs of hex digits and nothing else: 0aFF passes, abc fails
            // because its length is odd, and a single character fails the length test.
            return s.Length > 1 && Regex.IsMatch(s, @"\A\b([0-9a-fA-F][0-9a-fA-F])+\b\Z");
        }

        /// <summary>
        /// Each pair is appended as ", 0x" plus two characters, and the leading ", " is cut. For
        /// 0aFF this builds ", 0x0a, 0xFF" and returns "0x0a, 0xFF". The input length must be even,
        /// which IsHexConstant ensures.
        /// </summary>
        private static string MakeHexArray(string s)
        {
            string result = "";
            var i = 0;
            var len = s.Length;
            while (i < len)
            {
                result += ", ";
                result += "0x";
                result += s[i];
                i++;
                result += s[i];
                i++;
            }
            return result.Substring(2);
        }

        private static void ProcessInterpolatedStrings(MetaTextLine l)
        {
            if (IsInterpolatedString(l.KeyValue))
                l.KeyValue = InterpolatedStringToLambda(l.KeyValue);
            foreach (var n in l.Nodes) ProcessInterpolatedStrings(n);
        }

        /// <summary>
        /// Builds a &lt;concat: lambda from comma-separated parts: literal runs are quoted and each
        /// {...} placeholder is emitted bare through TranslateFormat. For $"a{x:X2}b", stripping $"
        /// and the final quote leaves a{x:X2}b, which becomes
        /// &lt;concat:,"a",&lt;ToHex:x&gt;,"b"&gt;.
        /// </summary>
        private static string InterpolatedStringToLambda(string value)
        {
            var input = value.Substring(2, value.Length - 3);

            var r = "<concat:";
            var i = 0;
            var len = input.Length;
            var hasValid = false;
            // isStringEnded is true while a quoted literal run is open; the run is closed before a
            // placeholder or at the end.
            var isStringEnded = false;
            while (i < len)
            {
                if (input[i] == '{')
                {
                    i++;
                    if (isStringEnded) r += "\",";
                    else r += ",";
                    isStringEnded = false;
                    var variable = "";
                    // A placeholder with no closing brace runs to the end of the input.
                    while (i < len && input[i] != '}')
                    {
                        variable += input[i];
                        i++;
                    }
                    r += TranslateFormat(variable);
                    hasValid = true;
                }
                else
                {
                    if (!isStringEnded) r += ",\"";
                    isStringEnded = true;
                    r += input[i];
                }
                i++;
            }

            if (isStringEnded) r += "\"";

            r += ">";

            // A string with no placeholder returns the inner text between $" and the closing quote
            // instead of a lambda.
            if (!hasValid) return input;

            return r;
        }

        /// <summary>
        /// Only the :X2 suffix is recognized, so x:X2 becomes &lt;ToHex:x&gt;. Any other
        /// expression, including other format suffixes, is returned unchanged.
        /// </summary>
        private static string TranslateFormat(string expression)
        {
            if (expression.EndsWith(":X2"))
            {
                return @"<ToHex:" + expression.Substring(0, expression.Length - 3) + @">";
            }
            return expression;
        }

        private static bool IsInterpolatedString(string value)
        {
            return value.StartsWith("$\"") && value.EndsWith("\"");
        }

        /// <summary>
        /// Rewrites the value of this line and every descendant through the string overload.
        /// </summary>
        private static void FixLength(MetaTextLine l)
        {
            l.KeyValue = FixLength(l.KeyValue);
            foreach (var m in l.Nodes) FixLength(m);
        }

        /// <summary>
        /// Finds .Length and scans backwards to the nearest space, comma, colon or &lt;. If a dot
        /// was passed on the way, the dotted path plus .Length becomes &lt;G:path&gt;, and the
        /// method recurses for further matches. For example, "x: a.b.Length" gives "x:
        /// &lt;G:a.b&gt;". A plain "s.Length" has no dot before it, so the scan moves to the next
        /// .Length and the text is kept.
        /// </summary>
        private static string FixLength(string p)
        {
            var i = p.IndexOf(".Length", StringComparison.Ordinal);
            if (i > 0)
            {
                var k = i;
                bool isPropertyDetected = false;
                i--;
                // The scan stops at index 1, so a delimiter at index 0 is never examined. When no
                // further .Length exists, IndexOf returns -1, i drops below zero and the loop
                // ends.
                while (i > 0)
                {
                    switch (p[i])
                    {
                        case ' ':
                        case ',':
                        case ':':
                        case '<':
                            if (isPropertyDetected)
                            {
                                string propertyName = p.Substring(i + 1, k - i - 1);
                                // k + 7 skips the seven characters of ".Length".
                                p = p.Substring(0, i + 1) + "<G:" + propertyName + ">" + p.Substring(k + 7);
                                return FixLength(p);
                            }
                            i = p.IndexOf(".Length", k + 1, StringComparison.Ordinal);
                            k = i;
                            i--;
                            break;
                        case '.':
                            isPropertyDetected = true;
                            i--;
                            break;
                        default:
                            i--;
                            break;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Replaces each long head from FForms with its short form, then removes the space after
        /// the colon of each short head, for this line and all its descendants.
        /// </summary>
        private static void OptimizeForms(MetaTextLine l)
        {
            foreach (var pair in FForms)
            {
                l.Value = l.Value.Replace(pair.Key, pair.Value);
            }
            l.Value = l.Value.Replace(@"<K: ", @"<K:");
            l.Value = l.Value.Replace(@"<O: ", @"<O:");
            l.Value = l.Value.Replace(@"<G: ", @"<G:");
            l.Value = l.Value.Replace(@"<D: ", @"<D:");
            l.Value = l.Value.Replace(@"<E: ", @"<E:");
            l.Value = l.Value.Replace(@"<h: ", @"<h:");
            l.Value = l.Value.Replace(@"<g: ", @"<g:");
            foreach (var n in l.Nodes)
            {
                OptimizeForms(n);
            }
        }

        /// <summary>
        /// Rewrites ?activator.SourceId in handlers still marked 1 that use it. In each Verify
        /// reaction, a Set entry whose value is ?activator.SourceId points the rule at that entry's
        /// global name, and the rewrite skips Set sections. Otherwise a Store section gains or
        /// reuses a SourceId entry, whose value becomes the replacement. Handlers without Verify
        /// use their own Store.
        /// </summary>
        private static void RemoveActivatorSourceId(MetaTextLine handlers)
        {
            foreach (var machineDefinition in handlers.Nodes)
            {
                foreach (var handler in machineDefinition.Nodes)
                {
                    if (DetectActivatorSourceId(handler) && handler.KeyValue == "1")
                    {
                        var verifySection = handler.QueryNode("Verify");
                        if (verifySection != null)
                        {
                            // A reaction marked "-" leaves this handler as it is.
                            if (verifySection.Nodes.Any(reaction => reaction.KeyValue == "-")) continue;
                            foreach (var reaction in verifySection.Nodes)
                            {
                                var setSection = reaction.QueryNode("Set");
                                if (setSection != null)
                                {
                                    bool found = false;
                                    foreach (var n in setSection.Nodes)
                                    {
                                        if (n.KeyValue == "?activator.SourceId")
                                        {
                                            FActivatorRule["?activator.SourceId"] = n.Key.MakeGlobalVariableName();
                                            RemoveActivatorSourceIdInCodeTreeExceptSet(reaction);
                                            found = true;
                                        }
                                    }
                                    // A matched Set entry finishes this reaction; no Store entry
                                    // is added.
                                    if (found)
                                    {
                                        continue;
                                    }
                                }
                                var storeSection = reaction.QueryNode("Store") ?? reaction.AddChildren("Store", "");
                                if (storeSection.QueryNode("SourceId") != null)
                                {
                                    FActivatorRule["?activator.SourceId"] = storeSection.QueryNode("SourceId").KeyValue;
                                }
                                else
                                {
                                    // A new ?-prefixed local, named from gvHCLSourceId by
                                    // MakeLocalVariableName, receives the source id in Store.
                                    var varName = @"?" + MakeLocalVariableName("gvHCLSourceId");
                                    storeSection.AddChildren("SourceId", varName);
                                    FActivatorRule["?activator.SourceId"] = varName;
                                }
                                RemoveActivatorSourceIdInCodeTree(reaction);
                            }
                        }
                        else
                        {
                            var storeSection = handler.QueryNode("Store") ?? handler.AddChildren("Store", "");
                            if (storeSection.QueryNode("SourceId") != null)
                            {
                                FActivatorRule["?activator.SourceId"] = storeSection.QueryNode("SourceId").KeyValue;
                            }
                            else
                            {
                                var varName = @"?" + MakeLocalVariableName("gvHCLSourceId");
                                storeSection.AddChildren("SourceId", varName);
                                FActivatorRule["?activator.SourceId"] = varName;
                            }
                            RemoveActivatorSourceIdInCodeTree(handler);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True if this line's text or any descendant's text contains ?activator.SourceId.
        /// </summary>
        private static bool DetectActivatorSourceId(MetaTextLine h)
        {
            if (h.Value.Contains(@"?activator.SourceId")) return true;
            foreach (var m in h.Nodes)
            {
                if (DetectActivatorSourceId(m)) return true;
            }
            return false;
        }

        private static void RemoveActivatorSourceIdInCodeTree(MetaTextLine l)
        {
            l.KeyValue = l.KeyValue.UpdateValue(FActivatorRule);
            foreach (var n in l.Nodes) RemoveActivatorSourceIdInCodeTree(n);
        }

        /// <summary>
        /// Leaves Set sections and everything under them untouched, so the Set entry that captures
        /// ?activator.SourceId keeps its value.
        /// </summary>
        private static void RemoveActivatorSourceIdInCodeTreeExceptSet(MetaTextLine l)
        {
            if (l.Key == "Set") return;
            l.KeyValue = l.KeyValue.UpdateValue(FActivatorRule);
            foreach (var n in l.Nodes) RemoveActivatorSourceIdInCodeTreeExceptSet(n);
        }

        /// <summary>
        /// Replaces &lt;MakeByteVector:...&gt; and &lt;GetBytes:...&gt; lambdas with byte array
        /// literals when their argument has no nested lambda or ? variable.
        /// </summary>
        private static void EvaluateStaticLambdas(MetaTextLine l)
        {
            if (l.KeyValue.IsLambda())
            {
                if (l.KeyValue.StartsWith(@"<MakeByteVector:"))
                {
                    TryEvalMakeByteVectorStatic(l);
                }
                if (l.KeyValue.StartsWith(@"<GetBytes:"))
                {
                    TryEvalGetBytesStatic(l);
                }
            }
            foreach (var m in l.Nodes) EvaluateStaticLambdas(m);
        }

        private static void TryEvalGetBytesStatic(MetaTextLine l)
        {
            // Substring(10) drops "<GetBytes:" and the next line drops the closing >. Any
            // remaining <, > or ? marks a nested lambda or a local, and the value is kept.
            var s = l.KeyValue.Trim();
            s = s.Substring(10);
            s = s.Substring(0, s.Length - 1).Trim();
            if (s.IndexOf(@"<", StringComparison.Ordinal) != -1) return;
            if (s.IndexOf(@">", StringComparison.Ordinal) != -1) return;
            if (s.IndexOf(@"?", StringComparison.Ordinal) != -1) return;
            s = s.UnwindString();
            // The unwound text is encoded in code page 1251 and written as comma-separated 0xNN
            // bytes. If UnwindString yields AB, the result is {0x41,0x42}; an empty string gives
            // {}.
            byte[] data = Encoding.GetEncoding(1251).GetBytes(s);
            var result = "{";
            for (int i = 0; i < data.Length; i++)
            {
                if (i != 0) result += ",";
                result += "0x" + data[i].ToString("X2");
            }
            result += "}";
            l.KeyValue = result;

        }

        private static void TryEvalMakeByteVectorStatic(MetaTextLine l)
        {
            // Substring(16) drops "<MakeByteVector:". Unlike GetBytes, the argument is not
            // trimmed, and only an even-length unwound string is converted.
            var s = l.KeyValue.Trim();
            s = s.Substring(16);
            s = s.Substring(0, s.Length - 1);
            if (s.IndexOf(@"<", StringComparison.Ordinal) != -1) return;
            if (s.IndexOf(@">", StringComparison.Ordinal) != -1) return;
            if (s.IndexOf(@"?", StringComparison.Ordinal) != -1) return;
            s = s.UnwindString();
            if (s.Length % 2 == 0)
            {
                l.KeyValue = MakeByteArray(s);
            }
        }

        /// <summary>
        /// Splits the text into two-character pairs and emits them as 0x literals without spaces,
        /// so 0aFF gives {0x0a,0xFF}.
        /// </summary>
        private static string MakeByteArray(string text)
        {
            var n = "{";
            var len = text.Length / 2;
            for (var i = 0; i < len; i++)
            {
                n += "0x" + text.Substring(i * 2, 2);
                if (i != len - 1) n += ",";
            }
            n += "}";
            return n;
        }

        /// <summary>
        /// Renames the Raise section QueryNode finds on each line to Send and sets its value to
        /// H.Registers.Self. The recursion then continues into the children, including the renamed
        /// section.
        /// </summary>
        private static void RemoveRaise(MetaTextLine l)
        {
            var raiseSection = l.QueryNode("Raise");

            if (raiseSection != null)
            {
                raiseSection.Key = @"Send";
                raiseSection.KeyValue = H.Registers.Self;
            }

            foreach (var n in l.Nodes)
            {
                RemoveRaise(n);
            }
        }

        /// <summary>
        /// Replaces each handler's value with a bit mask built from the listed flags, starting with
        /// bit 1 when the value is empty or 1. Bit 64 is added only when the mask matches an exact
        /// shape, so any extra bit, such as 128 for ?event, rules it out. For example, a handler
        /// valued 1 whose only section sends to a single player X gets 1|4 = 5; since 5 ^ 1 == 4,
        /// it becomes 69.
        /// </summary>
        private static void CalculateHandlerTypes(MetaTextLine l, MetaTextLine machine)
        {
            foreach (var handler in l.Nodes)
            {
                // Вычисление типа обработчика
                // 1 - run always
                // 2 - Verify/Receive
                // 4 - Send
                // 8 - Raise
                // 16 - Store
                // 32 - Set
                // 64 - optimized
                // 128 - ?event variable

                // default - 0
                var handlerType = string.IsNullOrEmpty(handler.KeyValue) || handler.KeyValue == "1" ? 1 : 0;

                if (handler.QueryNode("Verify") != null || handler.QueryNode("Receive") != null) 
                    handlerType |= 2;

                if (handler.QueryNode("Send") != null)
                {
                    handlerType |= 4;
                }

                if (handler.QueryNode("Raise") != null)
                    handlerType |= 8;

                if (handler.QueryNode("Store") != null) 
                    handlerType |= 16;

                if (handler.QueryNode("Set") != null)
                    handlerType |= 32;

                if (DetectEventVariable(handler))
                    handlerType |= 128;


                // Send-only handlers: a single named player adds 64. An empty player list, with no
                // Receive and no child value containing a comma, adds both 64 and 8.
                if (handlerType == 4 || (handlerType ^ 1) == 4)
                {
                    var players = handler.QueryNode("Send").KeyValue;
                    if (!string.IsNullOrEmpty(players) && !players.Contains(","))
                    {
                        handlerType |= 64;
                    }
                    if (string.IsNullOrEmpty(players))
                    {
                        if (handler.QueryNode("Send").QueryNode("Receive") == null)
                        {
                            bool ok = true;
                            foreach (var n in handler.QueryNode("Send").Nodes)
                            {
                                if (n.KeyValue.Contains(@","))
                                {
                                    ok = false;
                                    break;
                                }
                            }
                            if (ok)
                            {
                                handlerType |= 64;
                                handlerType |= 8;
                            }
                        }
                    }
                }

                // A type of Verify only, with or without bit 1, qualifies for the verify check; a
                // Receive with no Verify does not.
                if (handlerType == 2 || (handlerType ^ 1) == 2)
                {
                    if (handler.QueryNode("Verify") != null && CheckOptimizedVerify(handler, handler.QueryNode("Verify"), machine))
                    {
                        handlerType |= 64;
                    }
                }

                // A mask of exactly 8 is a Raise-only handler not marked 1. It becomes an
                // always-run handler whose body is the Raise section's children.
                if (handlerType == 8)
                {
                    handlerType = 1;
                    var raiseSection = handler.QueryNode("Raise");
                    handler.Clear();
                    handler.AddRange(raiseSection.Nodes);
                }

                // 25 is 1|8|16: run always, Raise and Store.
                if (handlerType == 25)
                {
                    if (CheckOptimizedRaiseStore(handler))
                    {
                        handlerType |= 64;
                    }
                }

                // 21 is 1|4|16: run always, Send and Store.
                if (handlerType == 21)
                {
                    if (CheckOptimizedSendStore(handler))
                    {
                        handlerType |= 64;
                    }
                }

                handler.KeyValue = handlerType.ToString();
            }
        }

        /// <summary>
        /// A missing Send or Store section does not block the flag. Only an empty Send value, a
        /// Receive under Send, or a Store key containing . or [ does.
        /// </summary>
        private static bool CheckOptimizedSendStore(MetaTextLine handler)
        {
            // Send-Store (always recalculate on Receive change)
            // Check if Send is broadcast
            var sendNode = handler.QueryNode("Send");
            if (sendNode != null)
            {
                if (string.IsNullOrEmpty(sendNode.KeyValue))
                    return false;

                if (sendNode.QueryNode("Receive") != null)
                    return false;
            }

            // Check if Store doesn't modify global variables
            var storeNode = handler.QueryNode("Store");
            if (storeNode != null)
                foreach (var node in storeNode.Nodes)
                {
                    if (node.Key.Contains(@".") || node.Key.Contains(@"["))
                        return false;
                }

            return true;
        }

        /// <summary>
        /// Only a Receive under Raise, or a Store key containing . or [, blocks the flag.
        /// </summary>
        private static bool CheckOptimizedRaiseStore(MetaTextLine handler)
        {
            // Raise-Store (calculated on next reaction)
            var raiseSection = handler.QueryNode("Raise");
            if (raiseSection != null)
            {
                if (raiseSection.QueryNode("Receive") != null)
                    return false;
            }

            // Check if Store doesn't modify global variables
            var storeNode = handler.QueryNode("Store");
            if (storeNode != null)
                foreach (var node in storeNode.Nodes)
                {
                    if (node.Key.Contains(@".") || node.Key.Contains(@"["))
                        return false;
                }

            return true;
        }

        /// <summary>
        /// Every condition must hold. GetActivatorsListForHandler must return exactly one
        /// activator, and the Verify section must have no Default and no reaction marked -. Each
        /// non-keyword entry must test that activator, with a valid generation and only plain
        /// comparison keys.
        /// </summary>
        private static bool CheckOptimizedVerify(MetaTextLine handler, MetaTextLine verify, MetaTextLine machine)
        {
            // Verify-Set-Send (always recalculate on Receive change)
            var set = GetActivatorsListForHandler(handler.Key, machine);
            if (set.Count != 1) return false;
            var activatorId = set.First();

            // check if there Default section
            if (verify.QueryNode("Default") != null) return false;

            foreach (var reaction in verify.Nodes)
            {
                // check that proc is not deactivated
                if (reaction.KeyValue == "-") return false;
                foreach (var globalVariable in reaction.Nodes)
                {
                    if (globalVariable.Key.IsKeyword())
                        // skip zone,stamp
                        continue;

                    if (!IsGenerationValid(globalVariable.KeyValue))
                        // we can't optimize if Activator generation is unknown
                        return false;

                    // check if we are testing the only activator
                    if (globalVariable.Key != activatorId) return false;

                    // check if we are testing machine attribute
                    if (globalVariable.Key.EndsWith(@".Default")) return false;

                    foreach (var compareNode in globalVariable.Nodes)
                    {
                        if (compareNode.KeyValue == @"*") return false;
                        if (compareNode.QueryNode("IsSet") != null) return false;
                        if (compareNode.QueryNode("IsNotSet") != null) return false;
                        if (compareNode.QueryNode("SetTo") != null) return false;
                        if (compareNode.Key.StartsWith(@"?")) return false;
                        if (compareNode.Key.StartsWith(@"$")) return false;
                        if (compareNode.Key.StartsWith(@"<") && compareNode.Key.EndsWith(@">")) return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Only integers of zero or more count: "3" passes, while "-1" and "x" fail.
        /// </summary>
        private static bool IsGenerationValid(string value)
        {
            if (int.TryParse(value, out int generation))
                return generation >= 0;

            return false;
        }

        /// <summary>
        /// True if this line or any descendant mentions ?event, which sets bit 128.
        /// </summary>
        private static bool DetectEventVariable(MetaTextLine l)
        {
            if (l.Value.Contains(@"?event")) return true;
            foreach (var m in l.Nodes)
            {
                if (DetectEventVariable(m)) return true;
            }
            return false;
        }

        /// <summary>
        /// In every Set section of the tree, a ? local is dropped when no sibling block of the same
        /// line mentions it, the Set itself excluded. Reads from other Set entries therefore do not
        /// count. An emptied Set with no value of its own is removed. This pass prunes the entries
        /// TryMinimizeSetSections leaves behind after inlining.
        /// </summary>
        private static void RemoveUnusedLocalVariables(MetaTextLine line)
        {
            var removeList = new List<MetaTextLine>();
            var setSection = line.QueryNode("Set");
            if (setSection != null)
            {
                foreach (var entry in setSection.Nodes)
                {
                    if (IsLocalVariable(entry.Key))
                    {
                        // найти все упоминания переменной
                        var varFound = false;
                        foreach (var l in line.Nodes)
                        {
                            if (l == setSection) continue;
                            if (FindVariableInBlock(l, entry.Key))
                            {
                                varFound = true;
                                break;
                            }
                        }
                        if (!varFound) removeList.Add(entry);
                    }
                }
                setSection.RemoveNodes(removeList);
                if (setSection.Nodes.Count == 0 && string.IsNullOrEmpty(setSection.KeyValue)) line.RemoveNode(setSection);
            }
            foreach (var l in line.Nodes)
            {
                RemoveUnusedLocalVariables(l);
            }
        }

        /// <summary>
        /// For each line that has both Set and an action (Send first, else Raise), locals are
        /// substituted into the action through Refactor.UpdateProcedureBody. The Set entries stay
        /// for RemoveUnusedLocalVariables to prune.
        /// </summary>
        private static void TryMinimizeSetSections(MetaTextLine line)
        {
            var setSection = line.QueryNode("Set");
            var actionSection = line.QueryNode("Send") ?? line.QueryNode("Raise");
            if (setSection != null && actionSection != null)
            {
                foreach (var entry in setSection.Nodes)
                {
                    // A local is inlined into the action when it is not read inside the action's
                    // Receive block, or inside an Await block that has no Receive.
                    if (IsLocalVariable(entry.Key) && CanBeInlined(entry.Key, line))
                    {
                        InlineVariable(actionSection, entry.Key, entry.KeyValue);
                    }
                }
            }
            foreach (var l in line.Nodes)
            {
                TryMinimizeSetSections(l);
            }
        }

        private static void InlineVariable(MetaTextLine action, string variable, string value)
        {
            Refactor.UpdateProcedureBody(action, new Dictionary<string, string> { { variable, value } });
        }

        private static bool CanBeInlined(string variable, MetaTextLine line)
        {
            return !IsLocalVariableUsedIn2ndLevelBlock(line, variable);
        }

        /// <summary>
        /// Returns true when inlining must be avoided. With no Send or Raise, only an Invoke
        /// section counts. With a Receive under the action, only Receive is searched; otherwise the
        /// variable counts only if the action has an Await and mentions the variable anywhere.
        /// </summary>
        public static bool IsLocalVariableUsedIn2ndLevelBlock(MetaTextLine instr, string variable)
        {
            var action = instr.QueryNode("Send") ?? instr.QueryNode("Raise");
            if (action == null)
            {
                action = instr.QueryNode("Invoke");
                return action != null;
            }

            var receiveSection = action.QueryNode("Receive");
            return receiveSection == null ? action.QueryNode("Await") != null && FindVariableInBlock(action, variable) : FindVariableInBlock(receiveSection, variable);
        }

        /// <summary>
        /// Matches a value equal to the variable, or a lambda containing it, in this line or any
        /// descendant.
        /// </summary>
        private static bool FindVariableInBlock(MetaTextLine data, string variable)
        {
            if (data.KeyValue == variable || IsLambdaContainsVariable(data.KeyValue, variable)) return true;
            foreach (var m in data.Nodes)
            {
                if (FindVariableInBlock(m, variable)) return true;
            }
            return false;
        }

        /// <summary>
        /// Plain substring test on the whole lambda text, requiring the variable to be followed by
        /// &gt; or a comma. For ?a, "&lt;f:?a,1&gt;" and "&lt;f:1,?a&gt;" match, but "&lt;f:?a
        /// &gt;" does not.
        /// </summary>
        private static bool IsLambdaContainsVariable(string lambda, string variable)
        {
            if (!lambda.StartsWith(@"<") || !lambda.EndsWith(@">")) return false;
            if (lambda.IndexOf(variable + @">", StringComparison.InvariantCulture) > 0) return true;
            return lambda.IndexOf(variable + @",", StringComparison.InvariantCulture) > 0;
        }

        private static bool IsLocalVariable(string name)
        {
            return name.StartsWith("?");
        }

        /// <summary>
        /// Loads templates from the machine's Templates folder, then from references/dsl two levels
        /// above the root; either folder may be absent.
        /// </summary>
        public static void LoadDsl(string root)
        {
            string path = root + Path.DirectorySeparatorChar + @"Templates";
            if (Directory.Exists(path))
            {
                foreach (var fileName in Directory.GetFiles(path, "*.dsl"))
                {
                    FDslTemplates.Add(DslTemplate.Load(fileName));
                }
            }

            path = root + Path.DirectorySeparatorChar + @".." + Path.DirectorySeparatorChar + @".." + Path.DirectorySeparatorChar + @"references" + Path.DirectorySeparatorChar + @"dsl";
            if (Directory.Exists(path))
            {
                foreach (var fileName in Directory.GetFiles(path, "*.dsl"))
                {
                    FDslTemplates.Add(DslTemplate.Load(fileName));
                }
            }
        }

        /// <summary>
        /// Walks siblings from last to first. The first applicable template transforms a line,
        /// receiving the following sibling (null for the last), and that sibling is removed when
        /// Transform reports it consumed. One expansion ends the walk at this level and sets
        /// FChanged so Convert runs another pass. Lines with no match are searched recursively.
        /// </summary>
        private static void ExpandDslTemplates(MetaTextLine handlers)
        {
            var count = handlers.Nodes.Count;
            for (var i = count - 1; i >= 0; i--)
            {
                var line = handlers.Nodes[i];
                var next = i + 1 < count ? handlers.Nodes[i + 1] : null;
                foreach (var template in FDslTemplates)
                {
                    if (template.IsApplicable(line, FGlobalVariableTypes))
                    {
                        if (template.Transform(line, next)) handlers.RemoveNode(next);
                        FChanged = true;
                        return;
                    }
                }
                ExpandDslTemplates(line);
            }
        }

        /// <summary>
        /// Folds a value that is exactly &lt;MakeSelector: or &lt;MakeDictionary: into one value by
        /// appending its trimmed child lines. Selector children have comments removed; dictionary
        /// children do not. For example, &lt;MakeSelector: with children a, and b&gt; becomes
        /// &lt;MakeSelector:a,b&gt;. The children are detached and cleared, so the recursion below
        /// finds none under a folded line.
        /// </summary>
        private static void FixMultilineLambdaSelector(MetaTextLine l)
        {
            if (l.KeyValue.Trim() == @"<MakeSelector:")
            {
                string newValue = @"<MakeSelector:";
                foreach (var n in l.Nodes)
                {
                    newValue += MetaTextLine.RemoveComments(n.Value).Trim();
                    n.Parent = null;
                }
                l.Clear();
                l.KeyValue = newValue;
            }
            if (l.KeyValue.Trim() == @"<MakeDictionary:")
            {
                string newValue = @"<MakeDictionary:";
                foreach (var n in l.Nodes)
                {
                    newValue += n.Value.Trim();
                    n.Parent = null;
                }
                l.Clear();
                l.KeyValue = newValue;
            }
            foreach (var n in l.Nodes)
            {
                FixMultilineLambdaSelector(n);
            }
        }
    }
}
