/*
 * Compiles the bundled example, and a small folder built on the fly, through the Hcl helpers. The
 * output .utx files are then read back as MetaText trees or as text. The checks cover register
 * names for globals, the Turn and To lines rewritten into Set, small mode keeping global names,
 * and a folder without handlers.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Zalnovel.Tools.HCL.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ExamplePutsGlobalsIntoRegistersAndRewritesItsSugar()
        {
            var obj = Hcl.Compile(Hcl.Example);
            var text = Hcl.Text(obj, "handlers.utx");
            var start = Hcl.Read(obj, "handlers.utx").QueryNode("Lamp").QueryNode("Start");
            var power = Hcl.Read(obj, "LampGoal.utx").QueryNode("Goal").QueryNode("Condition").KeyValue;

            // Power's register is "$" followed by one capital from A to X, and the same name keys
            // the Set child below.
            Assert.Matches(@"\A\$[A-X]\z", power);
            // The template turned "Turn : <Power>" and "To : 0" into a Set of Power's register.
            Assert.Equal("0", start.QueryNode("Set").QueryNode(power).KeyValue);
            Assert.Null(start.QueryNode("Turn"));
            Assert.Contains("{0x0a, 0xFF}", text);
            Assert.Contains("<K:,\"Lamp \",", text);
            Assert.Contains("Send : $Z", text);
            Assert.DoesNotContain("<Power>", text);
            Assert.DoesNotContain("<Brightness>", text);

            var handlers = Hcl.Read(obj, "handlers.utx").QueryNode("Lamp");
            // A transition without a Handler yields null, and QueryNode(null) finds nothing
            // because keys are never null, so such a transition fails the test too.
            var named = Hcl.Read(obj, "Lamp.utx").QueryNode("States").Nodes
                .SelectMany(s => s.QueryNode("Transitions").Nodes).Select(t => t.QueryNode("Handler")?.KeyValue).ToList();
            Assert.NotEmpty(named);
            Assert.All(named, n => Assert.NotNull(handlers.QueryNode(n)));
        }

        [Fact]
        public void SmallModeKeepsGlobalNamesAndGivesSelfItsRegister()
        {
            var obj = Hcl.Compile(Hcl.Example, small: true);
            var start = Hcl.Read(obj, "handlers.utx").QueryNode("Lamp").QueryNode("Start");

            Assert.Equal("0", start.QueryNode("Set").QueryNode("<Power>").KeyValue);
            Assert.Contains("Send : $Z", Hcl.Text(obj, "handlers.utx"));
            Assert.Equal("<Power>", Hcl.Read(obj, "LampGoal.utx").QueryNode("Goal").QueryNode("Condition").KeyValue);
        }

        [Fact]
        public void FolderWithoutHandlersGetsOnlyItsUtxCopies()
        {
            var root = Hcl.MakeMachine("M", ("M.utx", "States\n"), ("notes.txt", "x\n"));
            var obj = Hcl.Compile(root);

            // notes.txt is not copied and no handlers file appears.
            Assert.Equal(new[] { "M.utx" }, Directory.GetFiles(obj).Select(Path.GetFileName));
            Assert.Equal("States\n", Hcl.Text(obj, "M.utx"));
        }
    }
}
