#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

#endregion

namespace Zalnovel.Tools.HCL
{
	public partial class Program
	{
		#region Функции работы с автоматом состояний

		private static HashSet<String> GetActivatorsListForHandler(String handlerKey, MetaTextLine machine)
		{
			return new HashSet<String>(QueryTransitions(machine.QueryNode("States"), handlerKey).Select(t => t.Key));
		}

		/// <summary>
		/// The transitions of every state (none without States); only those that run handlerKey
		/// unless it is null.
		/// </summary>
		private static List<MetaTextLine> QueryTransitions(MetaTextLine states, String handlerKey)
		{
			if (states == null)
				return new List<MetaTextLine>();

			return states.Nodes.Select(s => s.QueryNode("Transitions")).Where(ts => ts != null).SelectMany(ts => ts.Nodes)
				.Where(t => handlerKey == null || t.QueryNode("Handler")?.KeyValue == handlerKey).ToList();
		}

		private static IList<MetaTextLine> FindActivators(MetaTextLine reaction)
		{
			return reaction.Nodes.Where(n => !H.IsKeyword(n.Key) && !n.Key.StartsWith("?") && !n.Key.StartsWith("$")).ToList();
		}

		private static IEnumerable<String> FindActivatorsInSection(MetaTextLine reaction)
		{
			return FindActivators(reaction).Select(n => n.Key);
		}

		private static HashSet<String> CollectActivators(IEnumerable<MetaTextLine> reactions)
		{
			return new HashSet<String>(reactions.SelectMany(r => FindActivatorsInSection(r)));
		}

		/// <summary>
		/// The conditions of a reaction (every line but the keyword lines) and its lines (the keyword lines).
		/// </summary>
		private static List<MetaTextLine> Tests(MetaTextLine reaction)
		{
			return reaction.Nodes.Where(n => !H.IsKeyword(n.Key)).ToList();
		}

		private static List<MetaTextLine> Lines(MetaTextLine reaction)
		{
			return reaction.Nodes.Where(n => H.IsKeyword(n.Key)).ToList();
		}

		private static Boolean SameLines(IList<MetaTextLine> a, IList<MetaTextLine> b)
		{
			return a.Count == b.Count && a.Zip(b, (x, y) => MetaTextLine.IsEqual(x, y)).All(x => x);
		}

		private static MetaTextLine QueryReceiveFromReaction(MetaTextLine reaction)
		{
			return reaction.QueryNode("Receive") ?? QuerySendReceive(reaction);
		}

		private static MetaTextLine QuerySendReceive(MetaTextLine line)
		{
			return line.QueryNode("Send")?.QueryNode("Receive") ?? line.QueryNode("Raise")?.QueryNode("Receive");
		}

		private static void RemoveReceiveFromReactionsInAllSections(MetaTextLine verify)
		{
			FixParents(verify);

			foreach (MetaTextLine reaction in verify.Nodes)
			{
				MetaTextLine receive = QueryReceiveFromReaction(reaction);

				if (receive != null)
					receive.Parent.RemoveNode(receive);
			}
		}

		private static void ChangeHandlerTo(MetaTextLine machine, String to, String from)
		{
			foreach (MetaTextLine t in QueryTransitions(machine.QueryNode("States"), from))
				t.QueryNode("Handler").KeyValue = to;
		}

		private static void ChangeLinksTo(String from, String to, MetaTextLine states)
		{
			foreach (MetaTextLine t in QueryTransitions(states, null).Where(t => t.KeyValue == from))
				t.KeyValue = to;
		}

		private static void MakeLoopAndChainInMachine(MetaTextLine machine, String h, String n1, String outer, String inner,
			IEnumerable<String> a1, IEnumerable<String> a2)
		{
			MakeLoopAndChainInMachine(machine, h, n1, outer, inner, inner, a1, a2, new String[0]);
		}

		/// <summary>
		/// Transitions that ran h run n1 and go to a new state. There the activators of a1 (the
		/// common part, which every path ends with) go on to the old target running outer, and those
		/// of a2 and a3 run their inner handler and stay, since the common part still follows them.
		/// With empty a2 and a3 this is a plain chain of n1 and outer.
		/// </summary>
		private static void MakeLoopAndChainInMachine(MetaTextLine machine, String h, String n1, String outer, String inner1, String inner2,
			IEnumerable<String> a1, IEnumerable<String> a2, IEnumerable<String> a3)
		{
			MetaTextLine states = machine.QueryNode("States");

			foreach (MetaTextLine t in QueryTransitions(states, h))
			{
				MetaTextLine state = states.AddChildren(MakeLocalVariableName("@es"), "");
				state.AddChildren("IsEndState", "0");
				MetaTextLine ts = state.AddChildren("Transitions", "");

				foreach (String a in a1)
					ts.AddChildren(a, t.KeyValue).AddChildren("Handler", outer);

				foreach (String a in a2)
					ts.AddChildren(a, state.Key).AddChildren("Handler", inner1);

				foreach (String a in a3)
					ts.AddChildren(a, state.Key).AddChildren("Handler", inner2);

				t.KeyValue = state.Key;
				t.QueryNode("Handler").KeyValue = n1;
			}
		}

		/// <summary>
		/// A copy of the handler under a new name, keeping only the Verify reactions that keep accepts.
		/// </summary>
		private static MetaTextLine CloneHandler(MetaTextLine handler, Func<MetaTextLine, Boolean> keep)
		{
			MetaTextLine ret = handler.Clone();
			ret.Key = QueryNewHandlerName();
			ret.QueryNode("Verify")?.Nodes.RemoveAll(r => !keep(r));
			return ret;
		}

		private static MetaTextLine NewHandler(MetaTextLine verify)
		{
			MetaTextLine ret = new MetaTextLine(0, "H : 2");
			ret.Key = QueryNewHandlerName();
			ret.AddChildren(verify);
			return ret;
		}

		private static Boolean RemoveDefaultSectionInVerify(MetaTextLine handler, MetaTextLine machine)
		{
			MetaTextLine verify = handler.QueryNode("Verify");
			MetaTextLine reaction = verify?.QueryNode("Default");

			return reaction != null && reaction.Nodes.Count == 0 && verify.RemoveNode(reaction);
		}

		private static Boolean CanDisjoinHandler(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			return verify != null && verify.QueryNode("Default") == null
				&& verify.Nodes.All(r => FindActivators(r).Count == 1) && CollectActivators(verify.Nodes).Count > 1;
		}

		private static void SplitHandler(MetaTextLine handler, MetaTextLine main, MetaTextLine machine)
		{
			HashSet<String> activators = CollectActivators(handler.QueryNode("Verify").Nodes);

			VerifyStateMachineForDisjoin(handler, activators, machine);
			SplitHandler(new KeyValuePair<MetaTextLine, HashSet<String>>(handler, activators), main, machine);
		}

		private static HashSet<String> CanDisjoinHandlerWithDefaultSection(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			if (verify == null || verify.QueryNode("Default") == null)
				return new HashSet<String>();

			return CollectActivators(verify.Nodes.Where(r => r.Key != "Default"));
		}

		private static void VerifyStateMachineForDisjoin(MetaTextLine handler, HashSet<String> activators, MetaTextLine machine)
		{
			MetaTextLine states = machine.QueryNode("States");
			FixParents(states);

			foreach (MetaTextLine t in QueryTransitions(states, handler.Key).Where(t => t.Key.EndsWith(".Default")))
			{
				// "X.Default" -> "X."
				String prefix = t.Key.Substring(0, t.Key.Length - 7);

				foreach (String a in activators.Where(a => a.StartsWith(prefix) && t.Parent.QueryNode(a) == null))
					t.Parent.AddChildren(a, t.KeyValue).AddChildren("Handler", handler.Key);
			}
		}

		/// <summary>
		/// A handler per activator with the reactions that test it, run by the transitions keyed by
		/// that activator; the reactions testing none of them (Default) run on the other transitions.
		/// </summary>
		private static void SplitHandler(KeyValuePair<MetaTextLine, HashSet<String>> p, MetaTextLine main, MetaTextLine machine)
		{
			foreach (String a in p.Value)
				SplitPart(p.Key, main, machine, r => FindActivatorsInSection(r).Contains(a), k => k == a);

			SplitPart(p.Key, main, machine, r => !FindActivatorsInSection(r).Any(p.Value.Contains), k => true);
		}

		/// <summary>
		/// The transitions of the handler whose key take accepts run a copy keeping the reactions that
		/// keep accepts, added to main; with no reaction kept they run no handler.
		/// </summary>
		private static void SplitPart(MetaTextLine handler, MetaTextLine main, MetaTextLine machine,
			Func<MetaTextLine, Boolean> keep, Func<String, Boolean> take)
		{
			MetaTextLine part = CloneHandler(handler, keep);
			List<MetaTextLine> links = QueryTransitions(machine.QueryNode("States"), handler.Key).Where(t => take(t.Key)).ToList();
			Boolean empty = part.QueryNode("Verify").Nodes.Count == 0;

			foreach (MetaTextLine t in links)
			{
				if (empty)
					t.RemoveNode("Handler");
				else
					t.QueryNode("Handler").KeyValue = part.Key;
			}

			if (links.Count > 0 && !empty)
				main.AddChildren(part);
		}

		private static Boolean CanSplitSendReceiveHandler(MetaTextLine handler)
		{
			return handler.QueryNode("Verify") != null && QuerySendReceive(handler) != null;
		}

		private static Boolean SplitSendReceiveHandler(MetaTextLine handler, MetaTextLine main, MetaTextLine machine)
		{
			if (GetActivatorsListForHandler(handler.Key, machine).Count == 0)
				return true;

			main.AddRange(DisjoinReceiveFromHandler(handler, QuerySendReceive(handler), machine));
			return false;
		}

		private static Boolean CanSimplifyHandler(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			return verify != null && verify.Nodes.Any(DetectActivatorSourceId) && !verify.Nodes.All(DetectActivatorSourceId);
		}

		private static void SimplifyHandler(MetaTextLine handler, MetaTextLine main, MetaTextLine machine)
		{
			MetaTextLine first = CloneHandler(handler, r => !DetectActivatorSourceId(r));
			MetaTextLine second = CloneHandler(handler, DetectActivatorSourceId);

			main.AddChildren(first);
			main.AddChildren(second);
			MakeLoopAndChainInMachine(machine, handler.Key, first.Key, second.Key, second.Key,
				GetActivatorsListForHandler(handler.Key, machine), new String[0]);
		}

		private static Boolean CanSimplifyVerifyHandler(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			if (verify == null || verify.Nodes.Count != 1)
				return false;

			IList<MetaTextLine> activators = FindActivators(verify.Nodes[0]);

			return activators.Count == 1 && activators[0].Nodes.Count == 0 && Tests(verify.Nodes[0]).Count == 1;
		}

		private static void SimplifyVerifyHandler(MetaTextLine handler, MetaTextLine main, MetaTextLine machine)
		{
			InlineReaction(handler, main, machine, handler.QueryNode("Verify").Nodes[0].Key);
		}

		/// <summary>
		/// A new handler in main with the lines of the reaction in place of Verify, run by the
		/// transitions of the handler.
		/// </summary>
		private static void InlineReaction(MetaTextLine handler, MetaTextLine main, MetaTextLine machine, String reaction)
		{
			MetaTextLine n = CloneHandler(handler, r => true);

			ReplaceVerify(n, Lines(n.QueryNode("Verify").QueryNode(reaction)));
			main.AddChildren(n);
			ChangeHandlerTo(machine, n.Key, handler.Key);
		}

		private static void ReplaceVerify(MetaTextLine handler, IEnumerable<MetaTextLine> lines)
		{
			Int32 i = handler.Nodes.IndexOf(handler.QueryNode("Verify"));

			handler.Nodes.RemoveAt(i);
			handler.Nodes.InsertRange(i, lines);
		}

		private static void TrySimplifyVerify(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			if (verify == null)
				return;

			foreach (MetaTextLine test in verify.Nodes.SelectMany(FindActivators))
				test.Nodes.RemoveAll(c => c.KeyValue == "*" && c.Nodes.Count == 0);
		}

		private static void RemoveRedundantVerify(MetaTextLine handlers)
		{
			foreach (MetaTextLine h in HandlersOf(handlers))
			{
				MetaTextLine verify = h.QueryNode("Verify");

				if (verify != null && verify.Nodes.Count <= 1 && verify.Nodes.All(r => Tests(r).Count == 0))
					ReplaceVerify(h, verify.Nodes.SelectMany(Lines).ToList());
			}
		}

		private static Boolean CompareHandlers(MetaTextLine h1, MetaTextLine h2)
		{
			return h1.KeyValue == h2.KeyValue && SameLines(h1.Nodes, h2.Nodes);
		}

		/// <summary>
		/// The Default reaction does what every other reaction does, so the lines run on every path.
		/// </summary>
		private static Boolean CanDisjoinDefaultSection(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");
			MetaTextLine fallback = verify?.QueryNode("Default");

			return fallback != null && verify.Nodes.Count > 1 && verify.Nodes.All(r => SameLines(Lines(r), Lines(fallback)));
		}

		private static void SimplifyVerifyHandlerWithDefault(MetaTextLine handler, MetaTextLine main, MetaTextLine machine)
		{
			InlineReaction(handler, main, machine, "Default");
		}

		private static Boolean MergeVerifySections(MetaTextLine handler)
		{
			return MergeReactions(handler, (r1, r2) => r1.QueryNode("Set") == null && r2.QueryNode("Set") == null);
		}

		private static Boolean TryMergeVerifySections(MetaTextLine handler)
		{
			Func<MetaTextLine, IEnumerable<String>> keys = r => r.Nodes.Where(n => n.Key == "Set").SelectMany(s => s.Nodes).Select(n => n.Key);

			return MergeReactions(handler, (r1, r2) => !keys(r1).Intersect(keys(r2)).Any());
		}

		/// <summary>
		/// A later reaction with the same tests as an earlier one (Default aside) gives its lines to it
		/// and goes, where canMerge allows.
		/// </summary>
		private static Boolean MergeReactions(MetaTextLine handler, Func<MetaTextLine, MetaTextLine, Boolean> canMerge)
		{
			MetaTextLine verify = handler.QueryNode("Verify");
			Boolean ret = false;

			for (Int32 i = 0; verify != null && i < verify.Nodes.Count; i++)
			{
				for (Int32 j = verify.Nodes.Count - 1; j > i; j--)
				{
					MetaTextLine r1 = verify.Nodes[i];
					MetaTextLine r2 = verify.Nodes[j];

					if (r1.Key == "Default" || r2.Key == "Default" || !SameLines(Tests(r1), Tests(r2)) || !canMerge(r1, r2))
						continue;

					r1.AddRange(Lines(r2));
					verify.RemoveNode(r2);
					ret = true;
				}
			}

			return ret;
		}

		private static void DetectRedundantHandlers(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			if ((handler.Nodes.Count == 0 || verify?.Nodes.Count == 0) && !FHandlersToDelete.Contains(handler.Key))
				FHandlersToDelete.Add(handler.Key);
		}

		private static MetaTextLine CanReceiveBeDisjoined(MetaTextLine handler)
		{
			MetaTextLine receive = QuerySendReceive(handler);
			MetaTextLine verify = handler.QueryNode("Verify");

			if (receive != null && verify != null && CollectActivators(verify.Nodes).Overlaps(CollectActivators(receive.Nodes)))
				return null;

			return receive;
		}

		/// <summary>
		/// The handler without the receive, then the receive as the Verify of a handler of its own,
		/// run by the receive's activators from the state between them.
		/// </summary>
		private static IEnumerable<MetaTextLine> DisjoinReceiveFromHandler(MetaTextLine handler, MetaTextLine receive, MetaTextLine machine)
		{
			// the old handler is dropped by the caller, so the receive is taken from it
			FixParents(handler);
			receive.Parent.RemoveNode(receive);
			receive.Key = "Verify";

			MetaTextLine first = CloneHandler(handler, r => true);
			MetaTextLine second = NewHandler(receive);

			MakeLoopAndChainInMachine(machine, handler.Key, first.Key, second.Key, second.Key,
				CollectActivators(receive.Nodes), new String[0]);

			return new List<MetaTextLine> { first, second };
		}

		private static Boolean CanVerifyBeSplit(MetaTextLine handler)
		{
			MetaTextLine verify = handler.QueryNode("Verify");

			return verify != null && verify.Nodes.Count == 1 && FindActivators(verify.Nodes[0]).Count > 1;
		}

		/// <summary>
		/// A handler testing each activator of the only reaction, in order, chained through new states;
		/// the last also keeps the other lines of the reaction and of the handler.
		/// </summary>
		private static IEnumerable<MetaTextLine> MakeChainFromHandler(MetaTextLine handler, MetaTextLine machine)
		{
			MetaTextLine reaction = handler.QueryNode("Verify").Nodes[0];
			IList<MetaTextLine> activators = FindActivators(reaction);
			List<MetaTextLine> ret = new List<MetaTextLine>();

			for (Int32 i = 0; i < activators.Count - 1; i++)
			{
				MetaTextLine verify = new MetaTextLine(0, "Verify");
				verify.AddChildren(reaction.Key, reaction.KeyValue).AddChildren(activators[i].Clone());
				ret.Add(NewHandler(verify));
			}

			MetaTextLine last = CloneHandler(handler, r => true);
			MetaTextLine lr = last.QueryNode("Verify").Nodes[0];
			lr.RemoveNodes(FindActivators(lr).Take(activators.Count - 1));
			ret.Add(last);

			for (Int32 i = 0; i < ret.Count - 1; i++)
			{
				MakeLoopAndChainInMachine(machine, i == 0 ? handler.Key : ret[i].Key, ret[i].Key, ret[i + 1].Key, ret[i + 1].Key,
					new String[] { activators[i + 1].Key }, new String[0]);
			}

			return ret;
		}

		#endregion
	}
}
