/*
 * Holds one buffered message attached to a tree line. It keeps the line object itself, which part
 * of it to highlight, and the file name current at registration, so the message can be replayed
 * later.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    internal class LoggingStreamMetaTextRecord
    {
        public LoggingStreamMetaTextRecord( string fname,Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message,
            params IQuickFixAction[] quickFix)
        {
            FileName = fname;
            Severity = s;
            Mode = mode;
            Node = node;
            Message = message;
            QuickFix = quickFix;
        }

        public Severity Severity { get; set; }
        public MetaTextSelectionMode Mode { get; set; }
        public MetaTextLine Node { get; set; }
        public string Message { get; set; }
        public IQuickFixAction[] QuickFix { get; set; }
        public string FileName { get; set; }
    }
}
