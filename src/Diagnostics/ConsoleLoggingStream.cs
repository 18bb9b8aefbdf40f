/*
 * Writes validation messages to the console, prefixed with FileName and, where the overload
 * supplies one, a line or node index. Warnings, errors and suggestions are printed; Fatal is
 * printed as an error. Regular and Debug messages, markers, regions and quick fixes are dropped.
 */
using System;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Diagnostics
{
    public class ConsoleLoggingStream : IMetaTextLoggingStream
    {
        public string FileName { get; set; }
        public static ConsoleLoggingStream Instance
        {
            get { return FReporter; }
        }

        private static readonly ConsoleLoggingStream FReporter = new ConsoleLoggingStream();
        /// <summary>
        /// Markers have no console form and are ignored.
        /// </summary>
        public void RegisterMarker(int line, string message)
        {
        }
        /// <summary>
        /// Form without location: "file: warning text".
        /// </summary>
        public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix)
        {
            switch (s)
            {
                case Severity.Regular:
                    break;
                case Severity.Warning:
                    Console.WriteLine(FileName + ": warning " + error);
                    break;
                case Severity.Error:
                    Console.WriteLine(FileName + ": error " + error);
                    break;
                case Severity.Fatal:
                    Console.WriteLine(FileName + ": error " + error);
                    break;
                case Severity.Debug:
                    break;
                case Severity.Suggestion:
                    Console.WriteLine(FileName + ": style " + error);
                    break;
            }
        }
        /// <summary>
        /// Only line is printed; start and stop are not used in the output.
        /// </summary>
        public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix)
        {
            switch (s)
            {
                case Severity.Regular:
                    break;
                case Severity.Warning:
                    Console.WriteLine(FileName + " (" + line + "): warning " + error);
                    break;
                case Severity.Error:
                    Console.WriteLine(FileName + " (" + line + "): error " + error);
                    break;
                case Severity.Fatal:
                    Console.WriteLine(FileName + " (" + line + "): error " + error);
                    break;
                case Severity.Debug:
                    break;
                case Severity.Suggestion:
                    Console.WriteLine(FileName + " (" + line + "): style " + error);
                    break;
            }
        }

        /// <summary>
        /// The location printed is node.Index; mode does not change the output.
        /// </summary>
        public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
        {
            switch (s)
            {
                case Severity.Regular:
                    break;
                case Severity.Warning:
                    Console.WriteLine(FileName + " (" + node.Index + "): warning " + message);
                    break;
                case Severity.Error:
                    Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
                    break;
                case Severity.Fatal:
                    Console.WriteLine(FileName + " (" + node.Index + "): error " + message);
                    break;
                case Severity.Debug:
                    break;
                case Severity.Suggestion:
                    Console.WriteLine(FileName + " (" + node.Index + "): style " + message);
                    break;
            }
        }

        public void RegisterRegion(int line, string message)
        {
        }

        public string Source { get; set; }
    }
}
