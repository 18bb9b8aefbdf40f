/*
 * Appends timestamped log lines to a file, one severity tag letter per line, and flushes after
 * each message. The writer stays open until Dispose.
 */
using System.IO;
using System.Text;
using System;
using Zalnovel.Meta;

namespace Zalnovel.Diagnostics
{
    public class FileLoggingStream : ILoggingStream, IDisposable
    {
        private readonly StreamWriter FOutput;

        public FileLoggingStream(string source)
        {
            // Append mode keeps earlier content, FileShare.Read lets other processes read the log
            // while it is open, and the text is encoded with code page 1251.
            FOutput = new StreamWriter(File.Open(source, FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.GetEncoding(1251));
        }

        public void Dispose()
        {
            FOutput.Dispose();
        }

        public void RegisterMessage(Severity s, string message)
        {
            switch (s)
            {
                case Severity.Regular:
                    // The timestamp has six fractional-second digits, followed by a bracketed
                    // one-letter severity tag.
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [M] {message}\n");
                    break;
                case Severity.Warning:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [W] {message}\n");
                    break;
                case Severity.Error:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [E] {message}\n");
                    break;
                case Severity.Fatal:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [F] {message}\n");
                    break;
                case Severity.Debug:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [D] {message}\n");
                    break;
                case Severity.Suggestion:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [S] {message}\n");
                    break;
                default:
                    FOutput.Write($"{DateTime.Now:yyyy.MM.dd HH:mm:ss.ffffff} [?] {message}\n");
                    break;
            }
            // Flushing after every message makes each line visible in the file at once, at the
            // cost of one write per call.
            FOutput.Flush();
        }
    }
}
