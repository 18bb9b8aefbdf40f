/*
 * Tests for the assembler optimizer. The first two run the whole program through its entry point
 * and check the files it writes into the folder: the .hasm listings, code.def, code.index,
 * code.segment and data.segment. The rest load one function from short instruction strings,
 * optimize it and compare the listing. Jump targets appear there as instruction offsets relative
 * to the jump. The last test reads the constants a one-function table writes into the data
 * segment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Zalnovel.Tools.Lisp.Optimizer;

namespace Zalnovel.Tests
{
    public class OptimizerTests
    {
        /// <summary>
        /// The arguments are the output folder, a def file mapping system function names to numbers
        /// and the assembly source. The folder is returned so the test can read the files written
        /// there.
        /// </summary>
        static string RunOptimizer(string def, string asm)
        {
            var dir = TestSetup.TempFolder();
            File.WriteAllText(Path.Combine(dir, "sys.def"), def);
            File.WriteAllText(Path.Combine(dir, "app.asm"), asm);
            var args = new[] { dir, Path.Combine(dir, "sys.def"), Path.Combine(dir, "app.asm") };
            typeof(Function).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return dir;
        }

        // "lds 1; l1:; jump l1" stands for the lines "lds<TAB>1", "l1:", "jump<TAB>l1".
        static Function Optimized(string asm)
        {
            // Adds the function header, then splits on "; " and turns only the first space of each
            // part into a tab. This separates the instruction from its argument while spaces
            // inside string constants stay.
            var lines = ("function F; " + asm).Split("; ").Select(l => new Regex(" ").Replace(l, "\t", 1)).ToList();
            int index = 0;
            var function = new Function();
            function.Load(lines, ref index);
            // Optimizes with an empty map of known instructions.
            function.Optimize(new Dictionary<string, AsmInstruction>());
            return function;
        }

        static string Listing(string asm)
        {
            // An instruction with an empty argument is shown by name alone.
            return string.Join("; ", Optimized(asm).CodeSegment.Select(c => c.Argument == "" ? c.Name : c.Name + " " + c.Argument));
        }

        static byte[] DataSegment(string asm)
        {
            var function = Optimized(asm);
            var table = new FunctionTable();
            table.Add(function);
            // The table gets the one function and its code segment before the data segment is
            // produced.
            table.GenerateCodeSegment(new List<Function> { function });
            return table.GenerateDataSegment();
        }

        [Fact]
        public void ProgramWritesListingsSegmentsAndDefFile()
        {
            var dir = RunOptimizer("System.Print : 7\n",
                "function App.Main\nlds\t\"hi\"\ncall\tPrint\ncall\tApp.Helper\nreturn\n" +
                "function App.Helper\nlds\t1\nreturn\n");

            Assert.True(File.Exists(Path.Combine(dir, "App.Main.hasm")));
            Assert.Contains("call\tApp.Helper", File.ReadAllText(Path.Combine(dir, "App.Main.hasm")));
            // Main starts at 0 and Helper at 16, because Main's four instructions take 5 + 5 + 5 +
            // 1 = 16 bytes.
            Assert.Equal("App.Main : 0\nApp.Helper : 16\n", File.ReadAllText(Path.Combine(dir, "code.def")));
            var index = File.ReadAllBytes(Path.Combine(dir, "code.index"));
            Assert.Equal("VMI01", System.Text.Encoding.ASCII.GetString(index, 0, 5));
            var code = File.ReadAllBytes(Path.Combine(dir, "code.segment"));
            // lds "hi" (data 3), system call 7, user call 16, return
            Assert.Equal(new byte[] { 5, 3, 0, 0, 0, 0x10, 7, 0, 0, 0, 0x0A, 16, 0, 0, 0, 0 }, code.Take(16).ToArray());
            var data = File.ReadAllBytes(Path.Combine(dir, "data.segment"));
            // The data segment opens with the Null, false (Bool) and True tags of PackageType at
            // offsets 0 to 2. The string follows at offset 3 as byte 1, the characters and a 0
            // byte, and lds refers to that offset.
            Assert.Equal(new byte[] { 5, 7, 6, 1, (byte)'h', (byte)'i', 0 }, data.Take(7).ToArray());
        }

        [Fact]
        public void ProgramInlinesMessagesSkipsUnusedPrivatesAndReportsErrors()
        {
            string dir = null;
            var output = TestSetup.Console(() => dir = RunOptimizer("",
                "function App.Main\ncall\tApp.Hello\nreturn\nprivate function App.Hello\nmessage\t5\nreturn\n" +
                "private function App.Bad\njump\tl9\nreturn\n"));

            // App.Bad jumps to an undefined label, so its assembly fails and is printed as fatal
            // even though nothing calls it.
            Assert.Contains("[FATAL] Ошибка ассемблирования App.Bad", output);
            // The call to the private Hello is replaced by its body, so "message 5" appears in
            // Main's listing. Neither private function gets an entry in code.def.
            Assert.Contains("message\t5", File.ReadAllText(Path.Combine(dir, "App.Main.hasm")));
            Assert.Equal("App.Main : 0\n", File.ReadAllText(Path.Combine(dir, "code.def")));
        }

        [Theory]
        [InlineData("lds \"a\"; lds \"b\"; add 2; return", "lds \"ab\"; add 1; return")]
        [InlineData("lds \"a\"; lds \"b\"; lds \"c\"; add 3; return", "lds \"abc\"; add 1; return")]
        public void ConstantStringsAreJoinedInOrder(string asm, string expected)
        {
            // Adjacent string constants are joined in source order, and add's operand count drops
            // by the number merged: 2 becomes 1, 3 becomes 1.
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        // a removed jump that was the target of a later backward jump
        [InlineData("lds 1; pop #01; l1:; jump l2; l2:; call Foo; njump l1; return", "lds 1; pop #01; call Foo; njump -1; return")]
        // lds False; njump, eqjump 2; jump and neqjump 2; jump folded into one backward jump
        [InlineData("l1:; call Foo; lds False; njump l1; return", "call Foo; jump -1; return")]
        [InlineData("l1:; call Foo; eq 2; njump l2; jump l1; l2:; return", "call Foo; eqjump -1; return")]
        [InlineData("l1:; call Foo; eq 2; cjump l2; jump l1; l2:; return", "call Foo; neqjump -1; return")]
        public void BackwardJumpsKeepTheirTarget(string asm, string expected)
        {
            // In the first case the jump to the next line is removed, yet the backward njump still
            // reaches call Foo (index 3 to index 2, offset -1). In the last two, eq followed by a
            // jump over the back jump becomes a single conditional back jump with the opposite
            // test.
            Assert.Equal(expected, Listing(asm));
        }

        [Fact]
        public void JumpIsNotThreadedIntoConditionalJump()
        {
            // a && b: with both true "yes" is printed
            Assert.Equal("push #01; njump 3; push #02; jump 2; lds False; njump 3; lds \"yes\"; call Print; return",
                Listing("push #01; njump l1; push #02; jump l2; l1:; lds False; l2:; njump l3; lds \"yes\"; call Print; l3:; return"));
        }

        [Theory]
        [InlineData("lds 10; lds 3; pop $00; pop $01; push $00; push $01; sub 2; return", "lds 10; lds 3; pop $00; pop $01; push $00; push $01; sub 2; return")]
        [InlineData("lds 10; lds 3; pop $00; pop $01; push $01; push $00; sub 2; return", "lds 10; lds 3; sub 2; return")]
        public void OnlyPopsPushedBackInOrderAreRemoved(string asm, string expected)
        {
            // Stack 10, 3: pop $00 takes 3 and pop $01 takes 10. Pushing $01 then $00 restores 10,
            // 3, so all four go. Pushing $00 first gives 3, 10, which swaps sub's operands, so
            // that sequence stays.
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        // a - (b - c) is not a - b - c
        [InlineData("push #01; push #02; push #03; sub 2; sub 2; call Print; return", "push #01; push #02; push #03; sub 2; sub 2; call Print; return")]
        [InlineData("push #01; push #02; push #03; add 2; add 2; call Print; return", "push #01; push #02; push #03; add 3; call Print; return")]
        public void OnlyAddsAndMultipliesAreMerged(string asm, string expected)
        {
            // Two adds fold into add 3 because addition regroups freely; the subtractions stay.
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        [InlineData("lds 5; pop $00; push $00; pop #01; lds 7; pop $00; push $00; call Print; push $00; return",
            "lds 5; peek $00; pop #01; lds 7; peek $00; call Print; push $00; return")]
        [InlineData("local 1; call Foo; pop $00; push $00; pop #01; call Bar; peek #01; push $00; call Print; return",
            "local 1; call Foo; peek $00; pop #01; call Bar; peek #01; push $00; call Print; return")]
        [InlineData("local 1; call Foo; pop $00; push $00; pop #01; call Bar; peek $00; push #01; call Print; return",
            "call Foo; pop #01; call Bar; push #01; call Print; return")]
        public void PeekCountsAsWriteOfItsRegister(string asm, string expected)
        {
            // A pop and push of the same register become peek, which stores without popping. In
            // the last case the later peek $00 overwrites $00 and nothing reads $00 afterwards, so
            // every $00 write and the local declaration go. In the second case the peek writes
            // #01, so $00 is still read and kept.
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; lds 1; add 2; pop $00; push $00; call Print; jump l1; return",
            "local 1; lds 0; pop $00; push $00; lds 1; add 2; peek $00; call Print; jump -5; return")]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; lds 1; add 2; pop $00; push $00; push $00; pop #01; call Print; jump l1; return",
            "local 1; lds 0; pop $00; push $00; lds 1; add 2; peek $00; mov #01,$00; call Print; jump -6; return")]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; call Print; push $00; lds 1; add 2; pop $00; push $00; pop #01; jump l1; return",
            "local 1; lds 0; pop $00; push $00; call Print; push $00; lds 1; add 2; peek $00; pop #01; jump -7; return")]
        // the loop ends in a conditional jump
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; lds 1; add 2; pop $00; push $00; call Print; call More; njump l1; return",
            "local 1; lds 0; pop $00; push $00; lds 1; add 2; peek $00; call Print; call More; njump -6; return")]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; lds 1; add 2; pop $00; push $00; pop #01; call More; njump l1; return",
            "local 1; lds 0; pop $00; push $00; lds 1; add 2; peek $00; pop #01; call More; njump -6; return")]
        public void RegisterCarriedRoundLoopIsKept(string asm, string expected)
        {
            // The loop top reads $00 again through the backward jump, so the value must still be
            // stored: pop/push becomes peek $00, not nothing. In the first case the jump at index
            // 8 returns to push $00 at index 3 (offset -5).
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; call Print; push $00; lds 1; add 2; pop $00; jump l1",
            "local 1; lds 0; pop $00; push $00; call Print; push $00; lds 1; add 2; pop $00; jump -6")]
        [InlineData("local 1; lds 0; pop $00; l1:; push $00; call Print; call Next; pop $00; call More; njump l1",
            "local 1; lds 0; pop $00; push $00; call Print; call Next; pop $00; call More; njump -5")]
        public void LoopEndingTheFunctionIsSeen(string asm, string expected)
        {
            // The back jump is the last instruction and there is no return, yet the pop into $00
            // is still kept because the loop top reads it.
            Assert.Equal(expected, Listing(asm));
        }

        [Theory]
        [InlineData("lds {1,2,3}; return", new byte[] { 0x08, 3, 0, 0, 0, 1, 2, 3 })]
        [InlineData("lds -1.5; return", new byte[] { 0x0C, 0, 0, 0xC0, 0xBF })]
        public void ConstantsAreStoredWithTheirTag(string asm, byte[] expected)
        {
            // Skip(3) passes the three fixed tags at the start of the data segment. The array is
            // tag 0x08, a little-endian 32-bit count 3 and one byte per element. -1.5 is tag 0x0C
            // and the little-endian IEEE single 0xBFC00000.
            Assert.Equal(expected, DataSegment(asm).Skip(3).Take(expected.Length).ToArray());
        }
    }
}
