/*
 * Further shortcuts for reporting errors: a plain error on one part of a line, an error when a
 * line has no children, and errors on every child or on the children from a given position onward.
 */
using System.Runtime.CompilerServices;
using Zalnovel.Meta;
using Zalnovel.Model;

// ReSharper disable once CheckNamespace
namespace Zalnovel.Model
{
    public static class MetaTextLoggingStreamExtansions
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Error(this IMetaTextLoggingStream stream, MetaTextSelectionMode mode, MetaTextLine node,
            string message,
            params IQuickFixAction[] quickFix)
        {
            stream.RegisterMessage(Severity.Error, mode, node, message, quickFix);
        }

        /// <summary>
        /// Same check as Assert.HasNodes, but with the decoder passed in. A null action arrives as
        /// a one-element array holding null.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void AssertHaveNodes(this IMetaTextLoggingStream reporter, MetaTextLine l,
            IMessageDecoder decoder, string error, IQuickFixAction action = null)
        {
            if (l.Nodes.Count == 0)
                reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, l,
                    decoder.FormatMessage("Error", error), action
                    );
        }

        public static void ReportErrorOnAllNodes(this IMetaTextLoggingStream reporter, MetaTextLine l,
            MetaTextSelectionMode mode, string error, IQuickFixActionFactory action = null)
        {
            if (action == null)
                foreach (var p in l.Nodes)
                    reporter.RegisterMessage(Severity.Error, mode, p, error);
            else
                foreach (var p in l.Nodes)
                    reporter.RegisterMessage(Severity.Error, mode, p, error, action.Create(p));
        }

        /// <summary>
        /// Highlights the whole text of each child from index start to the end. With five children
        /// and start 3, children 3 and 4 are reported; a start at or past the count reports
        /// nothing.
        /// </summary>
        public static void ReportErrorOnNodesFrom(this IMetaTextLoggingStream reporter, MetaTextLine l, int start,
            string error)
        {
            if (l.Nodes.Count > start)
                for (var i = start; i < l.Nodes.Count; i++)
                    reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.AllText, l.Nodes[i],
                        error);
        }
    }
}
