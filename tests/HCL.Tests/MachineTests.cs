/*
 * Compiles small machine folders in small mode through Hcl and checks how handlers and states are
 * rewritten in handlers.utx and M.utx. Most tests go through Runs, which flattens each output
 * transition into one comparable string, so the expected arrays show the whole machine at once.
 * The cases cover splitting a handler by activator, cutting a Send from its Receive through new
 * states, chaining a reaction that tests several activators, merging states with the same
 * transitions, and keeping only the first of identical handlers.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalnovel.Core;

namespace Zalnovel.Tools.HCL.Tests
{
    public class MachineTests
    {
        /// <summary>
        /// Declares X as an Int variable and opens States, so each module text only needs its
        /// indented states.
        /// </summary>
        private const string Head = "Variables\n\tX : Int\nStates\n";

        /// <summary>
        /// Compiles machine M (small mode: X stays &lt;X&gt;), checks that handlers.utx holds just the
        /// handlers the transitions name, and gives one line per transition: "state key : target =
        /// the lines of its handler" (Step aside; new states @1, @2.. in the order they appear).
        /// </summary>
        private static string[] Runs(string handlers, string module, out MetaTextLine group)
        {
            var obj = Hcl.Compile(Hcl.MakeMachine("M", ("handlers.utx", handlers), ("M.utx", Head + module)), true);
            var g = group = Hcl.Read(obj, "handlers.utx").QueryNode("M");
            // Gives one tuple per transition, in state order and then transition order: the state
            // key, the transition node, and the handler name, or null when it has no Handler line.
            var transitions = Hcl.Read(obj, "M.utx").QueryNode("States").Nodes
                .SelectMany(s => s.QueryNode("Transitions").Nodes.Select(t => (s: s.Key, t, h: t.QueryNode("Handler")?.KeyValue))).ToList();
            // The sorted distinct handler names used by transitions must equal the sorted handler
            // keys in the group, so an unused handler left in the output or a named handler
            // missing from it fails the test.
            Assert.Equal(transitions.Select(x => x.h).Where(h => h != null).Distinct().OrderBy(h => h), g.Nodes.Select(h => h.Key).OrderBy(h => h));

            var states = new Dictionary<string, string>();
            // Only names starting with "@es" are renamed, to @1, @2 and so on by first lookup,
            // since Count is read before the new entry is added. The source is looked up before
            // the target, so in the Send test the target of S's transition becomes @1.
            string State(string s) => !s.StartsWith("@es") ? s : states.TryGetValue(s, out var n) ? n : states[s] = "@" + (states.Count + 1);
            // A transition without a handler ends in "= " with nothing after it.
            return transitions.Select(x => $"{State(x.s)} {x.t.Key} : {State(x.t.KeyValue)} = " + (x.h == null ? "" : Flat(g.QueryNode(x.h)))).ToArray();
        }

        /// <summary>
        /// Adds one tab to every non-empty line and ends each with a newline, for example "a\n\tb"
        /// becomes "\ta\n\t\tb\n", which nests a text one level deeper.
        /// </summary>
        private static string Indent(string text) => string.Concat(text.Split('\n', System.StringSplitOptions.RemoveEmptyEntries).Select(l => "\t" + l + "\n"));

        /// <summary>
        /// Drops Step lines and any line whose children are all Step, then writes a leaf as its
        /// whole "key : value" line and a parent as that line followed by its flattened children in
        /// braces.
        /// </summary>
        private static string Flat(MetaTextLine l) => string.Join(" ", l.Nodes
            .Where(n => n.Key != "Step" && !(n.Nodes.Count > 0 && n.Nodes.All(c => c.Key == "Step")))
            .Select(n => n.Nodes.Count == 0 ? n.Value : n.Value + "{" + Flat(n) + "}"));

        [Fact]
        public void HandlerIsSplitPerActivatorAndItsDefaultRunsOnTheOtherTransitions()
        {
            // H: one reaction per activator; no transition runs its Lever.Pull part. D: Knob.Turn or
            // Default, run by Knob.Default, which gains a Knob.Turn beside it, and by Btn.Press.
            var runs = Runs("M\n\tH : 1\n\t\tVerify\n\t\t\tA : *\n\t\t\t\tBtn.Press : 0\n\t\t\t\t\tF : 1\n\t\t\t\tSet\n\t\t\t\t\t<X> : 1\n"
                + "\t\t\tB : *\n\t\t\t\tKnob.Turn : 0\n\t\t\t\t\tF : 1\n\t\t\t\tSet\n\t\t\t\t\t<X> : 2\n\t\t\tC : *\n\t\t\t\tLever.Pull : 0\n\t\t\t\t\tF : 1\n"
                + "\tD : 1\n\t\tVerify\n\t\t\tUp : *\n\t\t\t\tKnob.Turn : 0\n\t\t\t\t\tF : 1\n\t\t\t\tSet\n\t\t\t\t\t<X> : 3\n"
                + "\t\t\tDefault : *\n\t\t\t\tSet\n\t\t\t\t\t<X> : 4\n",
                "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : H\n\t\t\tKnob.Turn : U\n\t\t\t\tHandler : H\n"
                + "\tT\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tKnob.Default : U\n\t\t\t\tHandler : D\n\t\t\tBtn.Press : S\n\t\t\t\tHandler : D\n"
                + "\tU\n\t\tIsEndState : 1\n\t\tTransitions\n", out _);

            // The fifth line is a transition the module does not list: T gains Knob.Turn to U with
            // D's Up reaction, after T's own two transitions.
            Assert.Equal(new[]
            {
                "S Btn.Press : T = Verify{A : *{Btn.Press : 0{F : 1} Set{<X> : 1}}}",
                "S Knob.Turn : U = Verify{B : *{Knob.Turn : 0{F : 1} Set{<X> : 2}}}",
                "T Knob.Default : U = Set{<X> : 4}",
                "T Btn.Press : S = Set{<X> : 4}",
                "T Knob.Turn : U = Verify{Up : *{Knob.Turn : 0{F : 1} Set{<X> : 3}}}",
            }, runs);
        }

        [Fact]
        public void ReceiveOfASendIsRunFromANewStateAfterEachTransition()
        {
            var runs = Runs("M\n\tAsk : 1\n\t\tVerify\n\t\t\tGo : *\n\t\t\t\tBtn.Press : 0\n\t\t\t\t\tF : 1\n"
                + "\t\tSend : <Self>\n\t\t\tKind : \"q\"\n\t\t\tReceive\n\t\t\t\tOk : *\n\t\t\t\t\tPeer.Ack : 0\n\t\t\t\t\t\tF : 1\n\t\t\t\t\tSet\n\t\t\t\t\t\t<X> : 1\n",
                "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : Ask\n"
                + "\tT\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : U\n\t\t\t\tHandler : Ask\n\tU\n\t\tIsEndState : 1\n\t\tTransitions\n", out _);

            // After the split, the sending side keeps the test and the Send with its Kind, the
            // Receive is gone, and <Self> is written as $Z.
            const string send = "Verify{Go : *{Btn.Press : 0{F : 1}}} Send : $Z{Kind : \"q\"}";
            const string receive = "Verify{Ok : *{Peer.Ack : 0{F : 1} Set{<X> : 1}}}";
            // Each Send gets its own new state: S goes to @1 and T to @2, and from each of them
            // Peer.Ack goes on to the transition's original target, T or U.
            Assert.Equal(new[]
            {
                "S Btn.Press : @1 = " + send,
                "T Btn.Press : @2 = " + send,
                "@1 Peer.Ack : T = " + receive,
                "@2 Peer.Ack : U = " + receive,
            }, runs);
        }

        [Fact]
        public void ThreeReceivesWhoseLastPartIsTheSameRunFromOneNewState()
        {
            // C's Send is answered by Q; A's and B's by P and S, whose own Sends Q answers.
            const string q = "Receive\n\tQ : *\n\t\tDone.Ok : 0\n\t\t\tF : 1\n\t\tSet\n\t\t\t<X> : 1\n";
            // Builds a reaction with its test, a Send to <Self> whose Kind is the reaction's name,
            // and the receive text indented twice so that it sits under the Send.
            string Reaction(string name, string test, string receive) =>
                name + " : *\n\t" + test + "\n\tSend : <Self>\n\t\tKind : \"" + name + "\"\n" + Indent(Indent(receive));
            var runs = Runs("M\n\tH : 1\n\t\tVerify\n" + Indent(Indent(Indent(Reaction("C", "Btn.Press : 0\n\t\tF : 3", q)
                + Reaction("A", "Btn.Press : 0\n\t\tF : 1", "Receive\n" + Indent(Reaction("P", "Peer.Ack : 0\n\t\tF : 1", q)))
                + Reaction("B", "Btn.Press : 0\n\t\tF : 2", "Receive\n" + Indent(Reaction("S", "Knob.Turn : 0\n\t\tF : 1", q)))))),
                "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : H\n\tT\n\t\tIsEndState : 1\n\t\tTransitions\n", out _);

            // The first transition, S Btn.Press, is skipped. All three answer paths share @1: P
            // and S loop back to @1 with their own Sends, and Q leads to T.
            Assert.Equal(new[]
            {
                "@1 Done.Ok : T = Verify{Q : *{Done.Ok : 0{F : 1} Set{<X> : 1}}}",
                "@1 Peer.Ack : @1 = Verify{P : *{Peer.Ack : 0{F : 1} Send : $Z{Kind : \"P\"}}}",
                "@1 Knob.Turn : @1 = Verify{S : *{Knob.Turn : 0{F : 1} Send : $Z{Kind : \"S\"}}}",
            }, runs.Skip(1));
        }

        [Fact]
        public void StatesWithTheSameTransitionsMergeBesideAStateWithNone()
        {
            const string toU = "\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : U\n\t\t\t\tHandler : B\n";
            // T and V have the same transitions from toU. U has no Transitions line at all.
            var obj = Hcl.Compile(Hcl.MakeMachine("M", ("handlers.utx", "M\n\tA : 1\n\t\tSet\n\t\t\t<X> : 1\n\tB : 1\n\t\tSet\n\t\t\t<X> : 2\n"),
                ("M.utx", Head + "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : A\n\tT\n" + toU + "\tV\n" + toU
                    + "\tU\n\t\tIsEndState : 1\n")), true);

            // V no longer appears, while S, T and U remain in their written order.
            Assert.Equal(new[] { "S", "T", "U" }, Hcl.Read(obj, "M.utx").QueryNode("States").Nodes.Select(s => s.Key));
        }

        [Fact]
        public void DuplicateHandlersGiveWayToTheFirst()
        {
            // A, C and D have the same body, Set <X> to 1, and B differs.
            var runs = Runs("M\n\tA : 1\n\t\tSet\n\t\t\t<X> : 1\n\tB : 1\n\t\tSet\n\t\t\t<X> : 2\n"
                + "\tC : 1\n\t\tSet\n\t\t\t<X> : 1\n\tD : 1\n\t\tSet\n\t\t\t<X> : 1\n",
                "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : C\n\t\t\tKnob.Turn : T\n\t\t\t\tHandler : B\n"
                + "\tT\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : U\n\t\t\t\tHandler : A\n\t\t\tKnob.Turn : U\n\t\t\t\tHandler : D\n"
                + "\tU\n\t\tIsEndState : 1\n\t\tTransitions\n", out var group);

            // Only the first handler of each identical body is kept, in file order.
            Assert.Equal(new[] { "A", "B" }, group.Nodes.Select(h => h.Key));
            // The transitions that named C and D now run A's body, which the handler check in Runs
            // confirms by name.
            Assert.Equal(new[]
            {
                "S Btn.Press : T = Set{<X> : 1}",
                "S Knob.Turn : T = Set{<X> : 2}",
                "T Btn.Press : U = Set{<X> : 1}",
                "T Knob.Turn : U = Set{<X> : 1}",
            }, runs);
        }

        [Fact]
        public void ReactionTestingThreeActivatorsBecomesAChainThroughNewStates()
        {
            var runs = Runs("M\n\tH : 1\n\t\tVerify\n\t\t\tR : *\n\t\t\t\tBtn.Press : 0\n\t\t\t\t\tF : 1\n\t\t\t\tKnob.Turn : 0\n\t\t\t\t\tF : 2\n"
                + "\t\t\t\tLever.Pull : 0\n\t\t\t\t\tF : 3\n\t\t\t\tSet\n\t\t\t\t\t<X> : 1\n",
                "\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tBtn.Press : T\n\t\t\t\tHandler : H\n\tT\n\t\tIsEndState : 1\n\t\tTransitions\n", out _);

            // Each link tests one activator in its written order, and only the last carries the
            // Set and reaches the original target T.
            Assert.Equal(new[]
            {
                "S Btn.Press : @1 = Verify{R : *{Btn.Press : 0{F : 1}}}",
                "@1 Knob.Turn : @2 = Verify{R : *{Knob.Turn : 0{F : 2}}}",
                "@2 Lever.Pull : T = Verify{R : *{Lever.Pull : 0{F : 3} Set{<X> : 1}}}",
            }, runs);
        }
    }
}
