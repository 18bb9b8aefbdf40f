using System;
using System.IO;
using System.Linq;
using Xunit;
using Zalnovel.Tools.Lisp.Optimizer;

namespace Zalnovel.Tests
{
    public class OptimizerTests
    {
        static string RunOptimizer(string def, string asm)
        {
            var dir = Directory.CreateTempSubdirectory("optimizer").FullName;
            File.WriteAllText(Path.Combine(dir, "sys.def"), def);
            File.WriteAllText(Path.Combine(dir, "app.asm"), asm);
            var args = new[] { dir, Path.Combine(dir, "sys.def"), Path.Combine(dir, "app.asm") };
            typeof(Function).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return dir;
        }

        [Fact]
        public void ProgramWritesListingsSegmentsAndDefFile()
        {
            var dir = RunOptimizer("System.Print : 7\n",
                "function App.Main\nlds\t\"hi\"\ncall\tPrint\ncall\tApp.Helper\nreturn\n" +
                "function App.Helper\nlds\t1\nreturn\n");

            Assert.True(File.Exists(Path.Combine(dir, "App.Main.hasm")));
            Assert.Contains("call\tApp.Helper", File.ReadAllText(Path.Combine(dir, "App.Main.hasm")));
            Assert.Equal("App.Main : 0\nApp.Helper : 16\n", File.ReadAllText(Path.Combine(dir, "code.def")));
            var index = File.ReadAllBytes(Path.Combine(dir, "code.index"));
            Assert.Equal("VMI01", System.Text.Encoding.ASCII.GetString(index, 0, 5));
            var code = File.ReadAllBytes(Path.Combine(dir, "code.segment"));
            // lds "hi" (data 3), system call 7, user call 16, return
            Assert.Equal(new byte[] { 5, 3, 0, 0, 0, 0x10, 7, 0, 0, 0, 0x0A, 16, 0, 0, 0, 0 }, code.Take(16).ToArray());
            var data = File.ReadAllBytes(Path.Combine(dir, "data.segment"));
            Assert.Equal(new byte[] { 5, 7, 6, 1, (byte)'h', (byte)'i', 0 }, data.Take(7).ToArray());
        }
    }
}
