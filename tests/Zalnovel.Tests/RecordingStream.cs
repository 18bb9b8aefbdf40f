/*
 * Flattens everything a logging stream receives into strings in Records and gathers the quick
 * fixes passed with messages into Fixes, so tests can assert on what was reported. Markers and
 * regions carry no fixes. Neither list is ever cleared, so one instance builds up entries from
 * every call, in call order.
 */
using System.Collections.Generic;
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Tests
{
    // Keeps every message as one line of text, "<severity> <line> ... <message>", with its quick fixes.
    internal class RecordingStream : IMetaTextLoggingStream
    {
        public readonly List<string> Records = new List<string>();
        public readonly List<IQuickFixAction> Fixes = new List<IQuickFixAction>();

        /// <summary>
        /// Index and mode are read off the node, so this overload needs a non-null node.
        /// </summary>
        public void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
        {
            Records.Add($"{s} {node.Index} {mode} {message}");
            // When a caller passes no fixes, the params array is empty and nothing is added.
            Fixes.AddRange(quickFix);
        }

        public void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix)
        {
            Records.Add($"{s} {line} {start} {stop} {error}");
            Fixes.AddRange(quickFix);
        }

        public void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix)
        {
            Records.Add($"{s} {error}");
            Fixes.AddRange(quickFix);
        }

        public void RegisterMarker(int line, string message)
        {
            // Markers and regions get a fixed word where messages put a severity, which keeps them
            // apart in Records.
            Records.Add($"Marker {line} {message}");
        }

        public void RegisterRegion(int line, string message)
        {
            Records.Add($"Region {line} {message}");
        }

        public string FileName { get; set; }
    }
}
