/*
 * Unit-tests MetaTextParser and MetaTextLine directly. The checks cover how a line is split into
 * key and value, how comments and blank lines are dropped, how indentation becomes nesting, the
 * null result for bad input, and the round trip through Serialize.
 */
using System.IO;
using System.Text;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Parsing;

namespace Zalnovel.Tools.HCL.Tests
{
    public class ParserTests
    {
        private static MetaTextLine Parse(string text)
        {
            // .NET Core needs this provider registered before Encoding.GetEncoding(1251) can
            // succeed.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var path = Path.GetTempFileName();
            File.WriteAllText(path, text, Encoding.GetEncoding(1251));
            return MetaTextParser.ParseFile(path);
        }

        [Fact]
        public void LineSplitsAtFirstColonOutsideBracketsAndQuotes()
        {
            // A colon inside angle brackets or quotes does not split the line, and a line without
            // a separator has an empty KeyValue.
            Assert.Equal(("<G:x>", "5"), Key(new MetaTextLine(0, "<G:x> : 5")));
            Assert.Equal(("?a", "<MakeSelector:"), Key(new MetaTextLine(0, "?a : <MakeSelector:")));
            Assert.Equal(("\"a:b\"", "c : d"), Key(new MetaTextLine(0, "\"a:b\" : c : d")));
            Assert.Equal(("Verify", ""), Key(new MetaTextLine(0, "Verify")));

            var line = new MetaTextLine(0, "a : b");
            // Setting KeyValue rewrites the whole Value from the key.
            line.KeyValue = "c";
            Assert.Equal("a : c", line.Value);
        }

        private static (string, string) Key(MetaTextLine l) => (l.Key, l.KeyValue);

        [Fact]
        public void CommentsAndBlankLinesAreDroppedAndNestingFollowsIndentation()
        {
            // Four spaces nest B under A just like a tab, "// y" inside quotes is kept, and a line
            // holding only a comment is dropped.
            var root = Parse("A : 1 // note\n\n    B : \"x // y\"\n\tC\n// alone\nD\n");
            Assert.Equal(2, root.Nodes.Count);
            Assert.Equal("1", root.Nodes[0].KeyValue);
            Assert.Equal("\"x // y\"", root.Nodes[0].Nodes[0].KeyValue);
            Assert.Equal("C", root.Nodes[0].Nodes[1].Key);
            Assert.Equal("D", root.Nodes[1].Key);
        }

        [Fact]
        public void TooDeepIndentationOrMissingFileGivesNull()
        {
            // B sits two levels below A, one level deeper than is allowed.
            Assert.Null(Parse("A\n\t\tB\n"));
            Assert.Null(MetaTextParser.ParseFile(Path.Combine(Path.GetTempPath(), "no-such-file.utx")));
        }

        [Fact]
        public void SerializeParsesBackToTheSameTree()
        {
            var root = Parse("G\n\tH : 1\n\t\tSet\n\t\t\t<G:x> : <K:\"a:b\",?c>\n\tI\n");
            // The parse of the serialized text must equal the first tree, including brackets and
            // quotes with colons inside.
            var again = Parse(root.Serialize(""));
            Assert.True(MetaTextLine.IsEqual(root, again));
        }
    }
}
