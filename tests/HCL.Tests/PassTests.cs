/*
 * Compiles one-state machines and checks the handlers group that the compiler's passes produce.
 * Compile writes the files, runs the compiler in small or full mode and returns node M of
 * handlers.utx. The cases cover SetTo placement, Call inlining, Await splitting, constant folding,
 * register naming in both modes, dropping unused handlers, keeping reactions and typing handlers.
 */
using System.Linq;
using Xunit;
using Zalnovel.Core;

namespace Zalnovel.Tools.HCL.Tests
{
    public class PassTests
    {
        // One state whose transition A.E runs the handler H.
        private const string RunsH = "States\n\tS\n\t\tIsEndState : 0\n\t\tTransitions\n\t\t\tA.E : S\n\t\t\t\tHandler : H\n";

        /// <summary>
        /// Compiles machine M (handlers.utx, M.utx and the other files) and returns its handlers group.
        /// </summary>
        private static MetaTextLine Compile(string handlers, string module, bool small, params (string, string)[] files)
        {
            // Extra files are written first, then handlers.utx and M.utx.
            var root = Hcl.MakeMachine("M", files.Append(("handlers.utx", handlers)).Append(("M.utx", module)).ToArray());
            return Hcl.Read(Hcl.Compile(root, small), "handlers.utx").QueryNode("M");
        }

        /// <summary>
        /// Gives the whole "key : value" line of each direct child only.
        /// </summary>
        private static string[] Lines(MetaTextLine l) => l.Nodes.Select(n => n.Value).ToArray();

        [Fact]
        public void SetToGoesToTheSetOfItsReactionOrHandlerButStaysOnACompareLine()
        {
            var h = Compile("M\n\tH : 1\n\t\tVerify\n\t\t\tR : *\n\t\t\t\tA.E : 0\n\t\t\t\t\tF : 1\n\t\t\t\t\t\tSetTo : 2\n"
                + "\t\t\t\t<X>\n\t\t\t\t\tSetTo : 3\n\t\t<Y>\n\t\t\tSetTo : 4\n",
                "Variables\n\tX : Int\n\tY : Int\n" + RunsH, true).QueryNode("H");

            var reaction = h.QueryNode("Verify").QueryNode("R");
            // The SetTo under <X> at reaction level moved into the reaction's Set as <X> : 3, and
            // the one at handler level became <Y> : 4 in the handler's Set.
            Assert.Equal("3", reaction.QueryNode("Set").QueryNode("<X>").KeyValue);
            Assert.Null(reaction.QueryNode("<X>"));
            Assert.Equal("4", h.QueryNode("Set").QueryNode("<Y>").KeyValue);
            Assert.Null(h.QueryNode("<Y>"));
            // A SetTo under a compare line such as F is left where it is.
            Assert.Equal(new[] { "SetTo : 2" }, Lines(reaction.QueryNode("A.E").QueryNode("F")));
        }

        [Fact]
        public void CallIsReplacedByTheProcedureWithItsParametersPutInWholeNamesOnly()
        {
            // ?nb only starts with ?n: it stays a local and becomes the first local register.
            var h = Compile("M\n\tH : 1\n\t\tCall : P\n\t\t\t?n : 7\n", RunsH, true,
                ("P.utx", "Send : <Self>\n\tA : ?n\n\tB : ?nb\n")).QueryNode("H");

            // The Call line is replaced by P's Send, with <Self> written as $Z.
            Assert.Equal(new[] { "Send : $Z" }, Lines(h));
            Assert.Equal(new[] { "A : 7", "B : $A" }, Lines(h.Nodes[0]));
        }

        [Fact]
        public void AwaitMovesTheLinesAfterItIntoAReactionToItsEvent()
        {
            // The second Send follows the Await, so it belongs inside the new reaction.
            var h = Compile("M\n\tH : 1\n\t\tSend : <Self>\n\t\t\tKind : \"a\"\n\t\tAwait : T.Tick\n\t\tSend : <Self>\n\t\t\tKind : \"b\"\n",
                RunsH, true).QueryNode("H");

            Assert.Equal(new[] { "Send : $Z", "Verify" }, Lines(h));
            Assert.Equal(new[] { "Kind : \"a\"" }, Lines(h.Nodes[0]));
            var reaction = h.QueryNode("Verify").Nodes.Single();
            // The new reaction's value is "-", and it tests ?event.Kind against the awaited event
            // written in angle brackets.
            Assert.Equal("-", reaction.KeyValue);
            Assert.Equal("<T.Tick>", reaction.QueryNode("?event.Kind").KeyValue);
            Assert.Equal(new[] { "Kind : \"b\"" }, Lines(reaction.QueryNode("Send")));
        }

        [Fact]
        public void ArithmeticOnLiteralsIsFoldedAndAValueWithANameIsNot()
        {
            var h = Compile("M\n\tH : 1\n\t\tSet\n\t\t\t<X> : 2 + 3 * 4\n\t\t\t<Y> : 7 - 6 / 3\n\t\t\t<W> : 2 + <X>\n",
                "Variables\n\tX : Int\n\tY : Int\n\tW : Int\n" + RunsH, true).QueryNode("H");

            // Multiplication and division bind first, so 2 + 3 * 4 gives 14 and 7 - 6 / 3 gives 5.
            // The sum with <X> is left as written.
            Assert.Equal(new[] { "<X> : 14", "<Y> : 5", "<W> : 2 + <X>" }, Lines(h.QueryNode("Set")));
        }

        // R is used three times, Q twice, P once; U never. ?t and ?u are read in Store, so they survive.
        private const string Registers = "M\n\tH : 1\n\t\tSet\n\t\t\t?t : <R> * <R>\n\t\t\t?u : ?activator.Name\n"
            + "\t\tSend : <Self>\n\t\t\tB : ?event.Data\n\t\t\tC : <R> + <Q>\n\t\tStore\n\t\t\t<P> : ?t\n\t\t\t<Q> : ?u\n";
        private const string RegistersModule = "Variables\n\tQ : Int\n\tR : Int\n\tP : Int\n\tU : Int\n" + RunsH;

        [Fact]
        public void FullModeGivesGlobalsRegistersByUseCountThenSelfZThenLocals()
        {
            var h = Compile(Registers, RegistersModule, false).QueryNode("H");

            // P, Q and R, used once, twice and three times, become $A, $B and $C, and U, never
            // used, gets no register. The locals ?t and ?u follow as $D and $E, and the Store
            // lines now appear at the end of Set.
            Assert.Equal(new[] { "$D : $C * $C", "$E : ?activator.Name", "$A : $D", "$B : $E" }, Lines(h.QueryNode("Set")));
            Assert.Equal("$Z", h.QueryNode("Send").KeyValue);
            Assert.Equal(new[] { "B : ?event.Data", "C : $C + $B" }, Lines(h.QueryNode("Send")));
        }

        [Fact]
        public void SmallModeKeepsGlobalsAndStartsLocalsAtA()
        {
            var h = Compile(Registers, RegistersModule, true).QueryNode("H");

            // Globals keep their names, and the locals ?t and ?u take $A and $B.
            Assert.Equal(new[] { "$A : <R> * <R>", "$B : ?activator.Name", "<P> : $A", "<Q> : $B" }, Lines(h.QueryNode("Set")));
            Assert.Equal("$Z", h.QueryNode("Send").KeyValue);
            Assert.Equal(new[] { "B : ?event.Data", "C : <R> + <Q>" }, Lines(h.QueryNode("Send")));
        }

        [Fact]
        public void AHandlerNoTransitionRunsIsDropped()
        {
            var m = Compile("M\n\tH : 1\n\t\tSend : <Self>\n\t\t\tKind : \"h\"\n\tDead : 1\n\t\tSend : <Self>\n\t\t\tKind : \"d\"\n", RunsH, true);

            // Dead is dropped because no transition names it.
            Assert.Equal(new[] { "H" }, m.Nodes.Select(n => n.Key).ToArray());
            // With no States nothing runs them.
            Assert.Empty(Compile("M\n\tH : 1\n\t\tSet\n\t\t\t<X> : 1\n", "Variables\n\tX : Int\n", true).Nodes);
        }

        [Fact]
        public void ADeactivatedReactionKeepsActivatorSourceIdInItsOwnHandlerOnly()
        {
            // The module adds a second transition, B.E on S, so that A is also run.
            var m = Compile("M\n\tA : 1\n\t\tVerify\n\t\t\tR : -\n\t\t\t\tB.E : 0\n\t\t\t\t\tF : 1\n\t\t\t\tStore\n\t\t\t\t\t<X> : ?activator.SourceId\n"
                + "\tH : 1\n\t\tStore\n\t\t\t<X> : ?activator.SourceId\n", "Variables\n\tX : Id\n" + RunsH + "\t\t\tB.E : S\n\t\t\t\tHandler : A\n", true);

            // A's reaction R has the value "-", and the activator read inside it is kept as
            // written.
            Assert.Contains("?activator.SourceId", m.QueryNode("A").Serialize(""));
            Assert.Equal(new[] { "SourceId : $A" }, Lines(m.QueryNode("H").QueryNode("Store")));
        }

        [Fact]
        public void ALocalReadInTheReceiveIsNotInlinedIntoTheSend()
        {
            var m = Compile("M\n\tH : 1\n\t\tSet\n\t\t\t?t : <X> + 1\n\t\tSend : <Self>\n\t\t\tA : ?t\n\t\t\tReceive\n"
                + "\t\t\t\tOk : *\n\t\t\t\t\tB.E : 0\n\t\t\t\t\t\tF : 1\n\t\t\t\t\tSet\n\t\t\t\t\t\t<X> : ?t\n", "Variables\n\tX : Int\n" + RunsH, true);

            var send = m.Nodes.Single(h => h.QueryNode("Send") != null);
            // ?t is read again in the Receive, so it stays in $A instead of being replaced by <X>
            // + 1 inside the Send.
            Assert.Equal(new[] { "$A : <X> + 1" }, Lines(send.QueryNode("Set")));
            Assert.Equal(new[] { "A : $A" }, Lines(send.QueryNode("Send")));
        }

        [Fact]
        public void ADeactivatedReactionDoesNotHideALaterActiveOneWithItsTest()
        {
            var h = Compile("M\n\tH : 1\n\t\tVerify\n\t\t\tA : *\n\t\t\t\tA.E : 0\n\t\t\t\t\tF : 1\n\t\t\t\tSet\n\t\t\t\t\t<X> : 1\n"
                + "\t\t\tB : -\n\t\t\t\tA.E : 0\n\t\t\t\t\tF : 2\n\t\t\t\tSet\n\t\t\t\t\t<X> : 2\n"
                + "\t\t\tC : *\n\t\t\t\tA.E : 0\n\t\t\t\t\tF : 2\n\t\t\t\tSet\n\t\t\t\t\t<X> : 3\n", "Variables\n\tX : Int\n" + RunsH, true).QueryNode("H");

            // B is deactivated and has the same test as C, yet all three reactions are still
            // present.
            Assert.Equal(new[] { "A : *", "B : -", "C : *" }, Lines(h.QueryNode("Verify")));
        }

        [Fact]
        public void AHandlerWithAReceiveAndNoVerifyIsTypedAsOne()
        {
            var h = Compile("M\n\tH : 1\n\t\tReceive\n\t\t\tOk : *\n\t\t\t\tA.E : 0\n\t\t\t\t\tF : 1\n\t\t\t\tSet\n\t\t\t\t\t<X> : 1\n",
                "Variables\n\tX : Int\n" + RunsH, true).QueryNode("H");

            // The handler was declared with type 1, and because it holds a Receive and no Verify
            // the compiler retypes it to 3.
            Assert.Equal("3", h.KeyValue);
        }
    }
}
