/*
 * Collects diagnostics, each of which can carry quick fixes. A message can be tied to a node with
 * a selection mode, to an explicit line and column range, or to no place at all. Markers and
 * regions attach text to a line number.
 */
using Zalnovel.Meta;

namespace Zalnovel.Model
{
    public interface IMetaTextLoggingStream
    {
        void RegisterMessage(Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix);
        void RegisterMessage(Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix);
        void RegisterMessage(Severity s, string error, params IQuickFixAction[] quickFix);
        void RegisterMarker(int line, string message);
        void RegisterRegion(int line, string message);

        string FileName { get; set; }
    }
}
