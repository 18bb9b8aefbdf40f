/*
 * Checks the script tooling through xUnit facts. DSL templates are loaded from a temporary file,
 * matched against parsed script lines and expanded in place. Refactoring helpers rewrite strings
 * and line trees, and quick fixes edit a TextDocument. Compiler helpers parse message calls,
 * number messages and encode constants to bytes. Each test parses its own script text and asserts
 * exact results, sharing only the NoTypes table and the temp-folder helper.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Tests
{
    public class ScriptToolsTests
    {
        /// <summary>
        /// This empty type table is shared by every IsApplicable call in these tests, so a test
        /// that added to it would change the others.
        /// </summary>
        static readonly Dictionary<string, IList<string>> NoTypes = new Dictionary<string, IList<string>>();

        /// <summary>
        /// TempFolder makes a fresh subdirectory on each call, so each test's template.mt is
        /// written and loaded separately.
        /// </summary>
        static DslTemplate Template(string text)
        {
            var file = Path.Combine(TestSetup.TempFolder(), "template.mt");
            File.WriteAllText(file, text);
            return DslTemplate.Load(file);
        }

        [Fact]
        public void DslTemplateExpandsScriptNode()
        {
            // The header phrase "Print ..." gives DslString "Print", and "..." takes the rest of
            // the line. "Level : Info" is the default for the <Level> slot. The first script line
            // has its own Level : Debug, but Other's line has none.
            var dsl = Template("DSL : Print ...\n  Level : Info\nTemplate\n  Send : <Console.Print: \"...\", <Level>>\n");
            var script = MetaTextParser.Parse("Main\n  Print hello world\n    Level : Debug\nOther\n  Print bye\n", null);
            var main = script.QueryNode("Main");
            Assert.Equal("Print", dsl.DslString);
            Assert.True(dsl.IsApplicable(main.Nodes[0], NoTypes));
            // The parent line "Main" does not hold the phrase, so only its child is applicable.
            Assert.False(dsl.IsApplicable(main, NoTypes));

            dsl.Transform(main.Nodes[0], null);
            Assert.Equal("Send : <Console.Print: \"hello world\", Debug>", main.Nodes[0].Value);
            // The Level child is used up by the expansion. Assert.Same shows the same node object
            // was rewritten and is now found under the key "Send".
            Assert.Empty(main.Nodes[0].Nodes);
            Assert.Same(main.Nodes[0], main.QueryNode("Send"));

            var other = script.QueryNode("Other");
            dsl.Transform(other.Nodes[0], null);
            // With no Level child, the template's default Info fills the slot.
            Assert.Equal("Send : <Console.Print: \"bye\", Info>", other.Nodes[0].Value);
        }

        [Fact]
        public void DslPhraseMatchesInsideTheLine()
        {
            var dsl = Template("DSL : Print ...\nTemplate\n  Send : <Console.Print: \"...\">\n");
            // The phrase follows the key "Log : ", yet it still matches, and the whole value is
            // replaced, dropping that key.
            var line = MetaTextParser.Parse("Log : Print hi\n", null).Nodes[0];
            Assert.True(dsl.IsApplicable(line, NoTypes));
            dsl.Transform(line, null);
            Assert.Equal("Send : <Console.Print: \"hi\">", line.Value);
        }

        [Fact]
        public void ClosureTemplateTakesItsBodyFromTheLine()
        {
            // For "Every 5 sec, Send : <Tick>", the Format "<n> sec" binds n = 5. The text after
            // the comma is the closure Body, which [[Body]] places as a child of "Timer : 5".
            var dsl = Template("DSL : Every *\n  Body : closure\nFormat : <n> sec\nTemplate\n  Timer : <n>\n    [[Body]]\n");
            var line = MetaTextParser.Parse("Main\n  Every 5 sec, Send : <Tick>\n", null).Select("Main\\Every 5 sec, Send");
            Assert.Equal("Every", dsl.DslString);
            Assert.True(dsl.IsApplicable(line, NoTypes));
            dsl.Transform(line, null);
            // Both values are compared after Trim.
            Assert.Equal("Timer : 5", line.Value.Trim());
            Assert.Equal("Send : <Tick>", Assert.Single(line.Nodes).Value.Trim());
        }

        [Fact]
        public void OperatorTemplateApplies()
        {
            // "@" stands for the operand before "--". "x --" becomes Set with the subkey x : <Dec:
            // x>.
            var dsl = Template("DSL : @ --\nTemplate\n  Set\n    @ : <Dec: @>\n");
            var line = MetaTextParser.Parse("x --\n", null).Nodes[0];
            Assert.True(dsl.IsApplicable(line, NoTypes));
            dsl.Transform(line, null);
            Assert.Equal("Set", line.Value);
            Assert.Equal("<Dec: x>", line.GetSubkeyValue("x"));
        }

        [Fact]
        public void RefactorHelpersRewriteScripts()
        {
            // Values are substituted through a chain: <a> gives <b>, which gives 5, so "x <a>"
            // ends as "x 5".
            var arguments = new Dictionary<string, string> { { "a", "<b>" }, { "b", "5" } };
            Assert.Equal("x 5", Refactor.UpdateValue("x <a>", arguments));
            // The <a> joined to "b" is kept, and only the standalone <a> is replaced.
            Assert.Equal("<a>b 1", Refactor.Replace("<a>b <a>", "<a>", "1"));
            // Digits carry and keep their width ("09" to "10"), while "az" becomes "aza" by
            // growing instead of carrying.
            Assert.Equal("10", Refactor.IncreaseStep("09"));
            Assert.Equal("aza", Refactor.IncreaseStep("az"));
            Assert.Equal("*", Refactor.IncreaseScenarioStep("* "));
            Assert.Equal("*y", Refactor.IncreaseScenarioStep("*x"));
            Assert.Equal("Gui", Refactor.NameOf("proto.GetUserInfo"));
            Assert.Equal("<x>", Refactor.MakeVariableName("x"));
            Assert.Equal("x", Refactor.GetVariableName(" <x> "));
            // x is looked up to v, and the result comes back wrapped as a variable name.
            Assert.Equal("<v>", Refactor.Eval("x", new Dictionary<string, string> { { "x", "v" } }));
            Assert.Equal("Name", Refactor.CapitalizeFirstLetter("name"));
            Assert.Equal("abc", Refactor.SimplifyString("\"abc\""));

            var lines = new[] { "Scenario", "  01", "    Send : <P.Msg: <x>>", "  02", "    Wait : 5", "Next" };
            var root = MetaTextParser.Parse(lines, null);
            var scenario = root.QueryNode("Scenario");
            // Scenario holds steps 01 and 02, so the next index is 03, while a line without
            // children gives 00.
            Assert.Equal("00", Refactor.QueryNextSectionIndex(new MetaTextLine(0, "Empty")));
            Assert.Equal("03", Refactor.QueryNextSectionIndex(scenario));
            var send = scenario.Select("01\\Send");
            Assert.Same(send.Parent, Refactor.FindStep(send));
            Assert.Equal(new Place(lines[4].Length, 4), Refactor.SelectLastLine(scenario));
            Assert.Equal(new Place(lines[2].Length, 2), Refactor.FindPlaceToInsertAfterBlock(lines.Select((l, i) => new MetaTextLine(i, l)).ToList(), scenario.QueryNode("01")));
            Assert.Equal(new Place(0, 3), Refactor.SelectBlocks(lines, scenario.QueryNode("01"), 1));

            // The clone keeps the rewrite off scenario. Only the Send line holds <x>, so one
            // change is counted, and <x> becomes 7.
            var body = scenario.Clone();
            Assert.Equal(1, Refactor.CountChanges(body, new Dictionary<string, string> { { "x", "7" } }));
            Refactor.UpdateProcedureBody(body, new Dictionary<string, string> { { "x", "7" } });
            Assert.Equal("<P.Msg: 7>", body.Select("01\\Send").KeyValue);
        }

        [Fact]
        public void UpdateProcedureBodyKeepsChildrenOfRenamedKeys()
        {
            // The key "<Msg>" itself is renamed to P.Ping. Its child Answer must stay under the
            // renamed node, which Assert.Same checks.
            var body = MetaTextParser.Parse("Receive\n  <Msg>\n    Answer : ok\n", null).Nodes[0];
            Refactor.UpdateProcedureBody(body, new Dictionary<string, string> { { "Msg", "P.Ping" } });
            Assert.Equal("ok", body.Select("P.Ping\\Answer").KeyValue);
            Assert.Same(body.QueryNode("P.Ping"), body.Select("P.Ping\\Answer").Parent);

            // A bare key x under "Block : Set" is renamed too, even without angle brackets.
            var set = MetaTextParser.Parse("Block : Set\n  x\n    Default : 0\n", null).Nodes[0];
            Refactor.UpdateProcedureBody(set, new Dictionary<string, string> { { "x", "count" } });
            Assert.Equal("0", set.Select("count\\Default").KeyValue);
        }

        [Fact]
        public void QuickFixesEditTheDocument()
        {
            // The parsed tree and the document get the same lines, so node positions match
            // document lines.
            var root = MetaTextParser.Parse(new[] { "a : 1", "b : 2 ; note", "c : 3" }, null);
            var document = new TextDocument("a : 1", "b : 2 ; note", "c : 3");

            new ChangeKeyValueQuickFix("change", "20", root.Nodes[1]).Run(document);
            // The space before ';' is dropped when the value "2 " is replaced.
            Assert.Equal("b : 20; note", document.Lines[1]);

            new QuickFixUpdateValue(root.Nodes[2], "30").Run(document);
            Assert.Equal("c : 30", document.Lines[2]);
            Assert.Equal((2, 6), document.Cursor);

            new QuickFixIdent(root.Nodes[0]).Run(document);
            QuickFixFactory<QuickFixDeleteLine>.Instance.Create(root.Nodes[0]).Run(document);
            Assert.Equal(new[] { "b : 20; note", "c : 30" }, document.Lines);

            var flag = MetaTextParser.Parse(new[] { "Options", "  Flag" }, null).Select("Options\\Flag");
            var flags = new TextDocument("Options", "  Flag");
            new ChangeKeyValueQuickFix("change", "on", flag).Run(flags);
            // For a key with no value, ": on" is added right after the key, with no space before
            // the colon.
            Assert.Equal("  Flag: on", flags.Lines[1]);
        }

        [Fact]
        public void CompilerHelpersReadMessagesAndEncodeConstants()
        {
            // Arguments are split only on top-level commas, so the comma inside "a,b" does not
            // split.
            var call = H.ParseFunctionCall("<P.Msg: 1, \"a,b\", <x>>");
            Assert.Equal("P.Msg", call.Function);
            Assert.Equal(new[] { "1", "\"a,b\"", "<x>" }, call.Arguments);
            Assert.True(H.IsKeyword("Send"));
            // FindArrow gives the index of "->", or -1 when the arrow sits inside angle brackets.
            Assert.Equal(2, H.FindArrow("a -> b"));
            Assert.Equal(-1, H.FindArrow("<a -> b>"));
            // Character literals unpack to their code: 'A' is 65, and the escape '\n' is 10.
            Assert.Equal(65, H.UnpackChar("'A'"));
            Assert.Equal(10, H.UnpackChar("'\\n'"));
            Assert.True(HNext.IsConstant("5"));
            Assert.False(HNext.IsConstant("$1"));
            Assert.Equal("\"x\"", HNext.MessageParamToAsm("x"));

            var segment = new MessagesSegment();
            var messages = MetaTextParser.Parse("P.Msg\n  Id : 5\n  Value : $1\nP.Msg\n  Id : 5\n  Value : $2\nP.Msg\n  Id : 6\n", null).Nodes;
            // The first two messages differ only in Value ($1, $2) and share index 0, while Id 6
            // gets 1.
            Assert.Equal(new[] { "0", "0", "1" }, messages.Select(segment.RegisterMessage));
            var loaded = new MessagesSegment();
            // Dumping and reloading into a fresh segment keeps the numbering, so Id 6 is again 1.
            loaded.LoadSegment(MetaTextParser.Parse(segment.DumpSegment(), null));
            Assert.Equal("1", loaded.RegisterMessage(messages[2]));

            var receive = new MetaTextLine(0, "Receive : <P.Msg: <x>>, 100");
            Assert.Equal("<P.Msg: <x>>", receive.GetAlias());
            Assert.True(receive.ValidateFormat());
            Assert.Equal("P.Msg: <x>", receive.Parameter);
            Assert.Equal("100", receive.TimeOut);
            // A timeout of "soon" fails ValidateFormat, where 100 passes.
            Assert.False(new MetaTextLine(0, "Receive : <P.Msg>, soon").ValidateFormat());

            Assert.Equal("P", ProjectInfrastructure.ProtocolOf("P.Msg"));
            Assert.Equal("Msg", ProjectInfrastructure.MessageNameOf("P.Msg"));
            // The path below the root becomes a dotted name, Net.Core, and the last folder, t01,
            // is the goal.
            ProjectInfrastructure.GetComponentNameAndTarget("C:\\proj", "C:\\proj\\Net\\Core\\t01", out var name, out var goal);
            Assert.Equal(("Net.Core", "t01"), (name, goal));

            Assert.Equal(new[] { "1", "\"x\"" }, MetaText.ParseArray("{1, \"x\"}"));
            // Each element becomes two hex digits, so 255 gives FF.
            Assert.Equal("0102FF", MetaText.ConvertArrayToHexString("{1,2,255}"));
            Assert.True(MetaText.IsByteVector("{0x01, 0x02}"));
            Assert.True(MetaText.IsVariable("<x>"));
            Assert.Equal("hi", MetaText.UnwindString("\"hi\""));
            var data = new List<byte>();
            foreach (var value in new[] { "5", "\"hi\"", "False", "#0A0B", "<a.b>", "{1, \"x\"}" })
                ByteCode.AppendVariant(data, value);
            // Each value starts with a tag byte. The integer 5 follows as four bytes, low first,
            // and strings and names end in 0. False takes the single byte 7. #0A0B and the array
            // each store a four-byte count (2) before their items, and the array's items are
            // encoded as variants in turn.
            Assert.Equal(new byte[] { 2, 5, 0, 0, 0, 1, (byte)'h', (byte)'i', 0, 7, 8, 2, 0, 0, 0, 0x0A, 0x0B,
                0x0A, (byte)'a', (byte)'.', (byte)'b', 0, 9, 2, 0, 0, 0, 2, 1, 0, 0, 0, 1, (byte)'x', 0 }, data);
        }

        [Fact]
        public void MessageMatchBindsEachParameter()
        {
            var arguments = new Dictionary<string, string> { { "a", "" }, { "b", "" } };
            // The keys a and b must already be present; the match binds them by ref to 1 and 2.
            Assert.True(H.MatchString(ref arguments, "<P.Msg: <a>, <b>>", "<P.Msg: 1, 2>"));
            Assert.Equal(("1", "2"), (arguments["a"], arguments["b"]));
        }

        [Theory]
        [InlineData("C:\\proj\\Net")]
        [InlineData("Net")]
        public void ComponentDirectlyUnderRootHasNoGoal(string path)
        {
            // Both an absolute path just under the root and the relative "Net" give the name Net
            // and an empty goal.
            ProjectInfrastructure.GetComponentNameAndTarget("C:\\proj", path, out var name, out var goal);
            Assert.Equal(("Net", ""), (name, goal));
        }
    }
}
