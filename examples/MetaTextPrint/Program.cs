/*
 * Example: parses the MetaText file named on the command line, reports its errors and duplicate
 * keys on the console and prints the tree back as text.
 */
using System;
using System.Text;
using Zalnovel.Diagnostics;
using Zalnovel.Model;
using Zalnovel.Parsing;

namespace Zalnovel.Examples
{
    internal class Program
    {
        static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var reporter = new ConsoleLoggingStream { FileName = args[0] };
            MetaTextLine root = MetaTextParser.ParseFile(args[0], reporter);
            if (root == null)
            {
                Console.WriteLine($"Cannot read {args[0]}");
                return;
            }
            MetaTextParser.ValidateKeyNames(root, reporter);
            Console.Write(root.Serialize());
        }
    }
}
