/*
 * Holds one buffered message located by a line number and a start and stop position, with its
 * quick fixes and the file name current at registration. The constructor takes line before start
 * and stop.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    internal class LoggingStreamRecord
    {
        public LoggingStreamRecord(string fname, Severity s, int line, int start, int stop, string message,
            params IQuickFixAction[] quickFix)
        {
            FileName = fname;
            Severity = s;
            Start = start;
            Stop = stop;
            Line = line;
            Message = message;
            QuickFix = quickFix;
        }

        public Severity Severity { get; set; }
        public int Line { get; set; }
        public int Start { get; set; }
        public int Stop { get; set; }
        public string Message { get; set; }
        public IQuickFixAction[] QuickFix { get; set; }
        public string FileName { get; set; }
    }
}
