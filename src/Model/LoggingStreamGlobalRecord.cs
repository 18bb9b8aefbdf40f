/*
 * Holds one buffered message tied to no line or position, together with the file name that was
 * current when it was registered.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    internal class LoggingStreamGlobalRecord
    {
        public LoggingStreamGlobalRecord(string fname, Severity s,  string message,
            params IQuickFixAction[] quickFix)
        {
            FileName = fname;
            Severity = s;
            Message = message;
            QuickFix = quickFix;
        }

        public Severity Severity { get; set; }
        public string Message { get; set; }
        public IQuickFixAction[] QuickFix { get; set; }
        public string FileName { get; set; }
    }
}
