/*
 * Tests for platform helpers. They cover balanced-token selection and small string parsers,
 * command-line parsing and help driven by attributes, hex conversion, encoding detection, file and
 * folder operations, external processes and OS helpers. Encodings are checked on files written to
 * a temp folder, and the expected help text is compared verbatim. The process and OS tests expect
 * Linux and use /bin/echo and /bin/sh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using Zalnovel.Meta;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Platform;

namespace Zalnovel.Tests
{
    public class PlatformTests
    {
        /// <summary>
        /// Input is positional argument 0 and Output is the "-o" option with default out.bin. Mode
        /// has no attribute and must be given as the pair "Mode value"; without it parsing fails.
        /// </summary>
        public class Settings
        {
            [CommandLineArgument(0, "входной файл")]
            public string Input { get; set; }

            [CommandLineArgument("-o", "выходной файл", "out.bin")]
            public string Output { get; set; }

            public string Mode { get; set; }
        }

        static BalancedSelectorOptions BracketsAndStrings()
        {
            // Brackets come first and the string bundle is added, so quotes inside brackets are
            // skipped whole.
            var options = new BalancedSelectorOptions(Bundles.BracketsBundle);
            options.AddBundle(TokenBundle.StringBundle);
            return options;
        }

        [Fact]
        public void BalancedTokensAndSmallParsers()
        {
            var source = "(a (b) c) rest";
            // The result is the inner text and the position after the closing token: ")" is at 8,
            // so 9. When the start is not an opening token, the result is ("", 0).
            Assert.Equal(Tuple.Create("a (b) c", 9), Parser.SelectBalancedToken(source, 0, source.Length, BalancedSelectorOptions.BracketSelectorOptions));
            Assert.Equal(Tuple.Create("", 0), Parser.SelectBalancedToken("x(a)", 0, 4, BalancedSelectorOptions.BracketSelectorOptions));
            var position = 1;
            // On a match the position moves past the token, from 1 to 3.
            Assert.True(Parser.CheckTokenInPosition("abc", ref position, "bc"));
            Assert.Equal(3, position);
            Assert.False(Parser.CheckTokenInPosition("abc", ref position, "d"));
            Assert.Equal("c", Parser.LastPartOf("a.b.c"));

            PathString.Split("root\\a\\b", out var root, out var relative);
            // Splits at the first backslash. Pair trims both sides of the colon, and a pair
            // without a colon has value "".
            Assert.Equal(("root", "a\\b"), (root, relative));
            Pair.Split(" key : value ", out var key, out var value);
            Assert.Equal(("key", "value"), (key, value));
            Assert.Equal("", Pair.GetValue("key"));
            // Place compares its second component first, so (5,1) is less than (0,2).
            Assert.True(new Place(5, 1) < new Place(0, 2));
            Assert.True(new Place(1, 2) >= new Place(1, 2));
            Assert.True(RegexCache.Match("^a+$", "aaa"));
            // The cache returns the same Regex instance for a pattern.
            Assert.Same(RegexCache.QueryExpression("^a+$"), RegexCache.QueryExpression("^a+$"));
        }

        [Fact]
        public void NestedStringInsideBracketsIsSkippedWhole()
        {
            var source = "(a \")\" b) rest";
            // The ")" inside quotes does not close the bracket; the closing ")" is at index 8,
            // giving 9.
            Assert.Equal(Tuple.Create("a \")\" b", 9), Parser.SelectBalancedToken(source, 0, source.Length, BracketsAndStrings()));
        }

        [Fact]
        public void MaskEscapesTheClosingToken()
        {
            var source = "\"he\\\"llo\" rest";
            // The mask before the inner quote keeps it from closing the string. The returned text
            // keeps the mask, and the closing quote at 8 gives 9.
            Assert.Equal(Tuple.Create("he\\\"llo", 9), Parser.SelectBalancedToken(source, 0, source.Length, new BalancedSelectorOptions(TokenBundle.StringBundle)));
            source = "(a \\) b) rest";
            var masked = new BalancedSelectorOptions(new TokenBundle("(", ")", "\\", true));
            // The escaped ")" at index 4 is skipped, and the real close at 7 gives 8.
            Assert.Equal(Tuple.Create("a \\) b", 8), Parser.SelectBalancedToken(source, 0, source.Length, masked));
        }

        [Fact]
        public void TokenTextEndsAtTheClosingTokenOrTheBorder()
        {
            var comments = new BalancedSelectorOptions(Bundles.BracketsBundle);
            comments.AddBundle(new TokenBundle("/*", "*/", "", false, 1));
            // An unclosed token returns everything up to the border, and the position equals the
            // border. A comment token can also be the outer one.
            Assert.Equal(Tuple.Create("abc", 4), Parser.SelectBalancedToken("(abc", 0, 4, comments));
            Assert.Equal(Tuple.Create("", 2), Parser.SelectBalancedToken("x(", 1, 2, comments));
            Assert.Equal(Tuple.Create(" x ", 7), Parser.SelectBalancedToken("/* x */ y", 0, 9, comments));
            Assert.Equal(Tuple.Create("a /*/ ) */ b", 14), Parser.SelectBalancedToken("(a /*/ ) */ b) c", 0, 16, comments));
        }

        [Fact]
        public void CommandLineSettingsAreParsedAndDocumented()
        {
            var settings = CommandLineArgumentsParser.ParseArguments<Settings>(new[] { "in.txt", "Mode", "fast" });
            Assert.Equal(("in.txt", "out.bin", "fast"), (settings.Input, settings.Output, settings.Mode));
            settings = CommandLineArgumentsParser.ParseArguments<Settings>(new[] { "in.txt", "-o", "x.bin", "Mode", "slow" });
            Assert.Equal("x.bin", settings.Output);
            // Without the mandatory Mode pair parsing returns null.
            Assert.Null(CommandLineArgumentsParser.ParseArguments<Settings>(new[] { "in.txt" }));

            var help = TestSetup.Console(() => CommandLineArgumentsParser.PrintDocumentation<Settings>("tool"));
            Assert.Equal("Использование:\ntool <Input> [-o <o>] Mode <Mode>\nГде:\n" +
                "  <Input>  - входной файл\n  <Mode>   - обязательная настройка, \n" +
                "  <o>      - опциональная настройка, выходной файл\n             значение по-умолчанию:out.bin\n", help.Replace("\r", ""));
        }

        [Fact]
        public void HexAndEncodingsAreRecognised()
        {
            Assert.Equal(new byte[] { 10, 171 }, HexString.ToByteArray("0Aab"));
            Assert.Equal("0AAB", HexString.FromByteArray(new byte[] { 10, 171 }));
            // Hex input accepts either case, 0x is allowed, and output is upper case. FFFFFFFF
            // wraps to -1 as a signed 32-bit value. "1G" fails and three digits are rejected.
            Assert.Equal(26, HexString.ToInt("0x1A"));
            Assert.True(HexString.TryConvertToInt("FFFFFFFF", out var minusOne));
            Assert.Equal(-1, minusOne);
            Assert.False(HexString.TryConvertToInt("1G", out _));
            Assert.False(HexString.IsHexString("ABC"));

            var folder = TestSetup.TempFolder();
            var utf8 = Path.Combine(folder, "utf8.txt");
            var cp1251 = Path.Combine(folder, "cp1251.txt");
            File.WriteAllText(utf8, "Привет", new UTF8Encoding(false));
            File.WriteAllBytes(cp1251, Encoding.GetEncoding(1251).GetBytes("Привет"));
            // The BOM-less UTF-8 file passes the check, while the 1251 bytes of the same word fail
            // it and are detected as code page 1251.
            Assert.True(new Utf8Checker().Check(utf8));
            Assert.False(new Utf8Checker().Check(cp1251));
            Assert.Equal(Encoding.UTF8, EncodingType.GetType(utf8));
            Assert.Equal(1251, EncodingType.GetType(cp1251).CodePage);
            var single = Path.Combine(folder, "single.bin");
            File.WriteAllBytes(single, new byte[] { 0xFE });
            // A lone 0xFE byte is also read as 1251.
            Assert.Equal(1251, EncodingType.GetType(single).CodePage);
        }

        [Fact]
        public void BigEndianUtf32FileReadsBack()
        {
            var file = Path.Combine(TestSetup.TempFolder(), "utf32.txt");
            File.WriteAllText(file, "Привет", new UTF32Encoding(true, true));
            var encoding = EncodingType.GetType(file);
            Assert.Equal("\uFEFFПривет", encoding.GetString(File.ReadAllBytes(file)));
        }

        [Fact]
        public void FilesAndFoldersAreCleanedCopiedAndCompared()
        {
            var folder = TestSetup.TempFolder();
            var source = Path.Combine(folder, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub", "bin"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            File.WriteAllText(Path.Combine(source, "sub", "c.tmp"), "c");
            File.WriteAllText(Path.Combine(source, "sub", "tool.dll"), "d");

            // The three cleanups reach into sub: the *.tmp file, the .dll and the bin folder go,
            // and only b.txt is left.
            FileSystem.CleanFiles(source, "*.tmp");
            FileSystem.CleanExecutable(source);
            FileSystem.CleanFolders(source, "bin");
            Assert.Equal(new[] { "b.txt" }, Array.ConvertAll(Directory.GetFileSystemEntries(Path.Combine(source, "sub")), Path.GetFileName));

            var copy = Path.Combine(folder, "copy");
            FileSystem.DirectoryCopy(source, copy, true);
            Assert.True(FileSystem.FilesEqual(Path.Combine(source, "sub", "b.txt"), Path.Combine(copy, "sub", "b.txt")));
            Assert.False(FileSystem.FilesEqual(Path.Combine(source, "a.txt"), Path.Combine(copy, "sub", "b.txt")));
            // Comparing with a missing file gives false, not an exception.
            Assert.False(FileSystem.FilesEqual(Path.Combine(source, "a.txt"), Path.Combine(copy, "none.txt")));
            // the last byte starts a UTF-8 sequence that the file cuts off
            File.WriteAllBytes(Path.Combine(source, "cut.bin"), new byte[] { 0x41, 0xC3 });
            File.WriteAllBytes(Path.Combine(copy, "cut.bin"), new byte[] { 0x41, 0xC3 });
            Assert.True(FileSystem.FilesEqual(Path.Combine(source, "cut.bin"), Path.Combine(copy, "cut.bin")));
            // Arrays of equal length and content are equal, and a length difference alone makes
            // them unequal.
            Assert.True(FileSystem.ArraysEqual(new byte[13], new byte[13]));
            Assert.False(FileSystem.ArraysEqual(new byte[13], new byte[12]));

            // Copying over an existing file replaces it.
            Document.Copy(Path.Combine(source, "a.txt"), Path.Combine(copy, "sub", "b.txt"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));
            // Clear empties an existing folder, and it creates a folder that does not exist.
            Folder.Clear(copy);
            Assert.Empty(Directory.GetFileSystemEntries(copy));
            Folder.Clear(Path.Combine(copy, "new"));
            Assert.True(Directory.Exists(Path.Combine(copy, "new")));
        }

        [Fact]
        public void DirectoryCopyOverwritesSubfolders()
        {
            var folder = TestSetup.TempFolder();
            var source = Path.Combine(folder, "src");
            var copy = Path.Combine(folder, "copy");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "old");
            FileSystem.DirectoryCopy(source, copy, true);
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "new");
            // With the fourth argument true, files already in copied subfolders are replaced, so
            // b.txt holds "new".
            FileSystem.DirectoryCopy(source, copy, true, true);
            Assert.Equal("new", File.ReadAllText(Path.Combine(copy, "sub", "b.txt")));
        }

        [Fact]
        public void ExternalProgramsEchoAndReturnExitCode()
        {
            // The output of a program that has already ended is printed too: it is lost now and
            // then when read only while the program runs, so many runs are tried.
            for (var i = 0; i < 1000; i++)
                Assert.Equal("hi\n", TestSetup.Console(() => Tool.Execute("/bin/echo", "hi")));
            var process = new BackgroundProcess();
            process.StartInfo.FileName = "/bin/sh";
            process.StartInfo.Arguments = "-c \"exit 3\"";
            // ExecuteAndWait returns the process exit code, here 3 from the shell.
            Assert.Equal(3, process.ExecuteAndWait());
        }

        [Fact]
        public void SmallPlatformHelpers()
        {
            Assert.True(Os.IsLinux);
            Assert.Equal(("/", "a"), (Os.Separator, Os.Executable));
            // Builds one pattern matching any of the phrases, with "-" matched literally. An empty
            // list gives null, and any collection of strings works, such as dictionary keys.
            var regex = RegexConstructor.Create(new List<string> { "go to", "x-ray" });
            Assert.Equal("go to", regex.Match("we go to x-ray").Value);
            Assert.DoesNotMatch(regex, "goto");
            Assert.Null(RegexConstructor.Create(new List<string>()));
            Assert.Matches(RegexConstructor.Create(new Dictionary<string, int> { { "x-ray", 1 } }.Keys), "an x-ray");
            // Returns the first index holding any of the characters: 'l' at 2 comes before 'o' at
            // 4.
            Assert.Equal(2, "hello".FindFirstOf('o', 'l'));
            // Negative odd numbers count as odd; IsNumber rejects any non-digit.
            Assert.True(Zalnovel.Platform.Math.IsOdd(-3));
            Assert.True(Zalnovel.Platform.Math.IsNumber("123"));
            Assert.False(Zalnovel.Platform.Math.IsNumber("12a"));
        }
    }
}
