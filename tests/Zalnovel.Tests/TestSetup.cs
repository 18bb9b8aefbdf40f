global using Assert = Xunit.Assert;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;

// Some tests read what the library prints on the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalnovel.Tests
{
    internal static class TestSetup
    {
        // Code page 1251 is read and written by the library and the optimizer.
        [ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        internal static string Console(Action action)
        {
            var old = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(old);
            }
            return output.ToString();
        }

        internal static string TempFolder()
        {
            return Directory.CreateTempSubdirectory("zalnovel").FullName;
        }
    }
}
