/*
 * Tests for the MetaText parser and tree. Text is parsed from a string, a line list, a BOM-less
 * code page 1251 file and an embedded resource. The tests cover indent, gap and duplicate-key
 * diagnostics with their quick fixes, tree editing, merging and serializing, and typed loading
 * into descriptors. They also cover the console, memory and file diagnostic streams and the
 * validation cache. Most tests pass a RecordingStream and compare its Records strings verbatim, so
 * the record text format is part of what they check. File-based tests write into a folder from
 * TestSetup.TempFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Zalnovel.Core;
using Zalnovel.Diagnostics;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Tests
{
    public class MetaTextTests
    {
        /// <summary>
        /// Expected text of error E0000007, which the parser raises for a blank line inside the
        /// script body; the gap test appends it to the record prefix.
        /// </summary>
        const string Gap = "E0000007 Нарушение формата UniText (разрыв в теле скрипта. Инструкции далее исполняться не будут).";

        /// <summary>
        /// Joins kind and code with one space, so the Assert helper's check with code "E42"
        /// produces the message "Error E42" expected in the memory stream records.
        /// </summary>
        class Decoder : IMessageDecoder
        {
            public string FormatMessage(string kind, string code) => kind + " " + code;
        }

        [Fact]
        public void ParseBuildsTreeFromTextFileAndResource()
        {
            var stream = new RecordingStream();
            var root = MetaTextParser.Parse("| Region: Main\nProduct : Demo | doc\n  Version : 2\n  | Marker: todo\nOther\n", stream);
            Assert.Equal(new[] { "Product", "Other" }, root.GetChildKeyNames());
            Assert.Equal("2", root.Select("Product\\Version").KeyValue);
            Assert.Equal(2, root.Select("Product\\Version").Index);
            Assert.Equal(new[] { "Region 0 Main", "Marker 3 todo" }, stream.Records);

            // This list has no markers, no documentation and other line indices, yet IsEqual must
            // return true, so none of these take part in the comparison.
            var fromList = MetaTextParser.Parse(new[] { "Product : Demo", "  Version : 2", "Other" }, stream);
            Assert.True(MetaTextLine.IsEqual(root, fromList));

            var file = Path.Combine(TestSetup.TempFolder(), "script.mt");
            // The file has no BOM and holds 1251 bytes, so ParseFile has to detect the code page
            // to read the Cyrillic key and value back; a missing file yields null, not an
            // exception.
            File.WriteAllBytes(file, Encoding.GetEncoding(1251).GetBytes("Продукт : Демо\n"));
            Assert.Equal("Демо", MetaTextParser.ParseFile(file).QueryNode("Продукт").KeyValue);
            Assert.Null(MetaTextParser.ParseFile(file + ".missing"));

            // Reads the "script.mt" resource embedded in the test assembly, which must hold
            // Product\Version with value 2.
            var resource = MetaTextParser.Parse(typeof(MetaTextTests).Assembly, "script.mt", stream);
            Assert.Equal("2", resource.Select("Product\\Version").KeyValue);
        }

        /// <summary>
        /// Each case must give exactly one record. In these records the last number matches the
        /// width of the bad indent (3, 4, 1) and the first is the zero-based line; four spaces
        /// under a top-level key skip a level and get E0000002 instead of the odd-indent error.
        /// </summary>
        [Theory]
        [InlineData("a : 1\n   b : 2\n", "Error 1 0 3 E0000001 Нарушение формата UniText (нечетный отступ).")]
        [InlineData("a : 1\n    b : 2\n", "Error 1 0 4 E0000002 Нарушение формата UniText (ошибка в иерархии - слишком большой отступ).")]
        [InlineData("a : 1\n  b : 2\n c : 3\n", "Error 2 0 1 E0000001 Нарушение формата UniText (нечетный отступ).")]
        public void BadIndentIsReportedWithQuickFixIdent(string text, string expected)
        {
            var fromText = new RecordingStream();
            MetaTextParser.Parse(text, fromText);
            var fromList = new RecordingStream();
            // TrimEnd drops the final newline, so Split gives the same lines as the text without a
            // trailing empty entry.
            MetaTextParser.Parse(text.TrimEnd('\n').Split('\n'), fromList);
            Assert.Equal(new[] { expected }, fromText.Records);
            Assert.Equal(fromText.Records, fromList.Records);
            // Both input forms must also offer one indent quick fix each.
            Assert.IsType<QuickFixIdent>(Assert.Single(fromText.Fixes));
            Assert.IsType<QuickFixIdent>(Assert.Single(fromList.Fixes));
        }

        /// <summary>
        /// The blank line is index 2, so the error is on that line, before the key it separates,
        /// and both input forms must agree.
        /// </summary>
        [Fact]
        public void GapIsReportedOnTheLineBeforeNextKey()
        {
            var fromText = new RecordingStream();
            MetaTextParser.Parse("a : 1\n  b : 2\n\n  c : 3\n", fromText);
            var fromList = new RecordingStream();
            MetaTextParser.Parse(new[] { "a : 1", "  b : 2", "", "  c : 3" }, fromList);
            Assert.Equal(new[] { "Error 2 0 1 " + Gap }, fromList.Records);
            Assert.Equal(fromList.Records, fromText.Records);
            // With no FileName the console line has one character before "(2)"; Substring(1, 19)
            // skips it and takes exactly "(2): error E0000007".
            Assert.Equal("(2): error E0000007", TestSetup.Console(() =>
                MetaTextParser.Parse("a : 1\n  b : 2\n\n  c : 3\n", new ConsoleLoggingStream())).Substring(1, 19));
        }

        [Fact]
        public void RawBlockKeepsItsLinesWithoutGapError()
        {
            var stream = new RecordingStream();
            // A "@nonutx" value makes the following indented lines a raw block. They stay child
            // nodes whose Value is the whole source line, leading spaces included, and they raise
            // no errors. Line indexing continues past them, so b is index 4.
            var root = MetaTextParser.Parse("a : 1\nscript : @nonutx\n  raw : x\n  raw : y\nb : 2\n", stream);
            Assert.Empty(stream.Records);
            Assert.Equal(new[] { "  raw : x", "  raw : y" }, root.QueryNode("script").Nodes.Select(n => n.Value));
            Assert.Equal(4, root.QueryNode("b").Index);

            // Same raw block at the very end of a line-list input, with no following key to close
            // it.
            var fromList = MetaTextParser.Parse(new[] { "a : 1", "script : @nonutx", "  raw1 : x", "  raw2 : y" }, stream);
            Assert.Equal(new[] { "  raw1 : x", "  raw2 : y" }, fromList.QueryNode("script").Nodes.Select(n => n.Value));
        }

        [Fact]
        public void DuplicateKeysAreReportedUnlessSuppressed()
        {
            // Parsing accepts a null stream; duplicates are found only by ValidateKeyNames.
            var root = MetaTextParser.Parse("a : 1\na : 2\nb\n  c : 1\n  c : 2\n", null);
            var stream = new RecordingStream();
            Assert.False(MetaTextParser.ValidateKeyNames(root, stream));
            Assert.Equal(new[] { "Error 1 Key E0000032 Нарушение формата UniText (дублирование ключа \"a\").",
                "Error 4 Key E0000032 Нарушение формата UniText (дублирование ключа \"c\")." }, stream.Records);
            Assert.Equal(1, Assert.IsType<QuickFixDeleteLine>(stream.Fixes[0]).Line.Index);

            stream = new RecordingStream();
            // The set names keys whose duplicates are not reported: with c suppressed only the a
            // record remains, and with both suppressed the result is true.
            Assert.False(MetaTextParser.ValidateKeyNames(root, stream, new HashSet<string> { "c" }));
            Assert.Single(stream.Records);
            Assert.True(MetaTextParser.ValidateKeyNames(root, stream, new HashSet<string> { "a", "c" }));
        }

        [Fact]
        public void TreeIsReadEditedAndSerializedBack()
        {
            var stream = new RecordingStream();
            // The documentation after "|" is trimmed, and the root has an empty string, not null.
            var root = MetaTextParser.Parse("Product : Demo | main product\n  Count : 3\n  Flag : True\n", stream);
            var product = root.QueryNode("Product");
            Assert.Equal("main product", product.Documentation);
            Assert.Equal("", root.Documentation);
            // IdentSize counts the leading spaces of the raw line, here 4.
            Assert.Equal(4, new MetaTextLine(0, "    Count : 3").IdentSize);
            Assert.Equal(3, product.GetSubkeyValue<int>("Count"));
            Assert.True(product.GetSubkeyValue<bool>("Flag"));
            // A missing subkey returns the given default, 7, and converts nothing.
            Assert.Equal(7, product.GetSubkeyValue("Missing", 7));

            product.KeyValue = "Demo2";
            // Renaming a key must update the parent's lookup, so QueryNode finds the same object
            // under the new name.
            product.Key = "Item";
            Assert.Same(product, root.QueryNode("Item"));
            // SelectOrCreate builds the missing Options level on the way. Select returns null as
            // soon as any level is absent.
            root.SelectOrCreate("Item\\Options\\Size").KeyValue = "10";
            Assert.Equal("10", root.Select("Item\\Options\\Size").KeyValue);
            Assert.Null(root.Select("Item\\None\\Size"));

            var clone = root.Clone();
            Assert.True(MetaTextLine.IsEqual(root, clone));
            // Merging into the clone must leave root untouched, so Clone copies the whole subtree.
            clone.QueryNode("Item").AddOrMergeChildren(MetaTextParser.Parse("Options\n  Depth : 2\n", null).Nodes[0]);
            Assert.Equal("2", clone.Select("Item\\Options\\Depth").KeyValue);
            Assert.False(MetaTextLine.IsEqual(root, clone));
            // CompareBlocks pairs equal trees regardless of order. FindUniqueNodes counts root and
            // its clone as one, giving 2.
            Assert.True(MetaTextLine.CompareBlocks(new[] { root, clone }, new[] { clone.Clone(), root }));
            Assert.Equal(2, MetaTextLine.FindUniqueNodes(new[] { root, clone, root.Clone() }).Count);
            Assert.True(clone.QueryNode("Item").RemoveNode(clone.Select("Item\\Flag")));
            Assert.Null(clone.Select("Item\\Flag"));

            var text = root.Serialize();
            // Two spaces per level and "key : value" with spaces around the colon. The expected
            // text has no documentation part for Item. "\r" is removed so the check holds with
            // either newline style.
            Assert.Equal("Item : Demo2\n  Count : 3\n  Flag : True\n  Options\n    Size : 10\n", text.Replace("\r", ""));
            // Serialized text must parse back to an equal tree without any diagnostics.
            Assert.True(MetaTextLine.IsEqual(root, MetaTextParser.Parse(text, stream)));
            Assert.Empty(stream.Records);
        }

        [Fact]
        public void SetChildrenMovesNodesUnderTheNewParent()
        {
            var source = MetaTextParser.Parse("a : 1\nb : 2\n", null);
            var target = new MetaTextLine(0, "target");
            // The moved nodes get target as Parent and join target's key lookup, so a rename under
            // target is found there. Source can still resolve "a" afterwards.
            target.SetChildren(source.Nodes.ToList());
            Assert.Same(target, target.QueryNode("a").Parent);
            target.QueryNode("a").Key = "c";
            Assert.Equal("1", target.QueryNode("c").KeyValue);
            Assert.NotNull(source.QueryNode("a"));
        }

        [Fact]
        public void InsertedNodeAndRenamedDuplicateKeepTheIndex()
        {
            var root = MetaTextParser.Parse("a : 1\nb : 2\n", null);
            var inserted = new MetaTextLine(0, "c : 3");
            // A node inserted at the front joins the lookup, so its later rename is found. GetNext
            // returns the following sibling, the former first node.
            root.Insert(0, inserted);
            inserted.Key = "d";
            Assert.Same(inserted, root.QueryNode("d"));
            Assert.Equal("a : 1", inserted.GetNext().Value);
            // Setting Value re-keys b to a, so two nodes share key a. The lookup must return the
            // node renamed last, whose value is 4.
            root.QueryNode("b").Value = "a : 4";
            Assert.Equal("4", root.QueryNode("a").KeyValue);
        }

        [Fact]
        public void TypedLoadingFillsShippedDescriptors()
        {
            var file = Path.Combine(TestSetup.TempFolder(), "product.mt");
            File.WriteAllText(file, "ProductName : Demo\nGoal : test\nGeneration : 3\nRequirements\n  Fast\n  Small\n");
            // Top-level keys fill same-named properties; the child key names of Requirements
            // become the set, and Generation is converted to int.
            var product = MetaTextParser.Load<ProductDescriptor>(file);
            Assert.Equal("Demo", product.ProductName);
            Assert.Equal(3, product.Generation);
            Assert.Equal(new HashSet<string> { "Fast", "Small" }, product.Requirements);

            // For TestDescriptor the node's key becomes Id and its value Name. The comma-separated
            // Tags value is split and trimmed.
            var test = MetaTextObjectLoader.Deserialize<TestDescriptor>(
                MetaTextParser.Parse("T-1 : Login works\n  Tags : smoke, ui\n  Requirements : R1\n", null), Terminator.Instance);
            Assert.Equal("T-1", test.Id);
            Assert.Equal("Login works", test.Name);
            Assert.Equal(new[] { "smoke", "ui" }, test.Tags);
            Assert.True(test.HasRequirement("R1"));

            // RequirementsList keeps the Requirements node itself, so its subkeys stay readable
            // through GetSubkeyValue.
            var rule = MetaTextObjectLoader.Deserialize<RequirementsDescriptor>(
                MetaTextParser.Parse("Prefix : P\nGroup : G\nRequirements\n  R1 : yes\n", null), Terminator.Instance);
            Assert.Equal("P", rule.Prefix);
            Assert.Equal("yes", rule.RequirementsList.GetSubkeyValue("R1"));
        }

        [Fact]
        public void MissingMandatorySubkeyIsReportedOnce()
        {
            var root = MetaTextParser.Parse("T-1 : Login\n  Tags : smoke\n", null);
            var inspection = new Inspection { Severity = Severity.Error, Error = "no requirements" };
            var stream = new RecordingStream();
            Assert.Null(new SubKeyValueByIndexSelector(0, "Requirements", inspection).Select(typeof(string), root, stream));
            Assert.Equal(new[] { "Error 0 Key no requirements" }, stream.Records);

            stream = new RecordingStream();
            Assert.Null(new SubKeyValueByIndexSelector(1, "Requirements", inspection).Select(typeof(string), root, stream));
            new SubKeySelector("Missing", inspection).Select(typeof(MetaTextLine), root, stream);
            Assert.Equal(new[] { "Error 0 Key no requirements", "Error 0 Key no requirements" }, stream.Records);
        }

        [Fact]
        public void DiagnosticsStreamsPrintStoreAndLog()
        {
            var node = MetaTextParser.Parse("a : 1\nb : \n", null).QueryNode("b");
            var console = new ConsoleLoggingStream { FileName = "f.mt" };
            var printed = TestSetup.Console(() =>
            {
                console.RegisterMessage(Severity.Error, 3, 0, 1, "bad");
                console.RegisterMessage(Severity.Warning, MetaTextSelectionMode.Key, node, "odd");
                console.RegisterMessage(Severity.Suggestion, "style");
                console.RegisterMessage(Severity.Debug, "hidden");
            });
            Assert.Equal("f.mt (3): error bad\nf.mt (1): warning odd\nf.mt: style style\n", printed.Replace("\r", ""));

            var memory = new MemoryLoggingStream { FileName = "m.mt" };
            memory.RegisterErrorIfKeyValueEmpty(node, "empty");
            memory.RegisterWarning("careful");
            memory.RegisterMarker(2, "here");
            new Model.Assert { Decoder = new Decoder(), Stream = memory }.HasNodes(node, "E42");
            var stream = new RecordingStream();
            memory.Upload(stream);
            // Upload replays errors, then markers, then warnings, not the registration order
            // (error, warning, marker, error), and it copies FileName to the target.
            Assert.Equal(new[] { "Error 1 Key empty", "Error 1 Key Error E42", "Marker 2 here", "Warning careful" }, stream.Records);
            Assert.Equal("m.mt", stream.FileName);
            memory.Clear();
            stream = new RecordingStream();
            memory.Upload(stream);
            Assert.Empty(stream.Records);

            var log = Path.Combine(TestSetup.TempFolder(), "run.log");
            // Each FileLoggingStream appends to the same file in code page 1251. Only the end of
            // each line, the severity letter in brackets and the text, is checked.
            new FileLoggingStream(log).RegisterMessage(Severity.Error, "первое");
            new FileLoggingStream(log).RegisterMessage(Severity.Regular, "second");
            var lines = File.ReadAllLines(log, Encoding.GetEncoding(1251));
            Assert.EndsWith(" [E] первое", lines[0]);
            Assert.EndsWith(" [M] second", lines[1]);
        }

        [Fact]
        public void ValidationCacheClearsStreamWhenFileChanges()
        {
            var file = Path.Combine(TestSetup.TempFolder(), "cached.mt");
            File.WriteAllText(file, "a : 1\n");
            // QueryStream must return the same stream object for a path on every call while the
            // file is unchanged.
            var cached = ValidationResultCache.Instance.QueryStream(file);
            cached.RegisterWarning("old");
            Assert.Same(cached, ValidationResultCache.Instance.QueryStream(file));
            var stream = new RecordingStream();
            cached.Upload(stream);
            Assert.Single(stream.Records);

            // After the file's write time changes, the same object comes back but its stored
            // warning is gone.
            File.SetLastWriteTime(file, DateTime.Now.AddMinutes(1));
            Assert.Same(cached, ValidationResultCache.Instance.QueryStream(file));
            stream = new RecordingStream();
            cached.Upload(stream);
            Assert.Empty(stream.Records);
        }
    }
}
