/*
 * Keeps one in-memory log per file path for the whole process, through the shared Instance. A
 * cached log is cleared and flagged for revalidation when the file's last write time has changed,
 * or when the caller forces it.
 */
using System.IO;
using System.Collections.Generic;

using Zalnovel.Model;

namespace Zalnovel.Core
{
    public class ValidationResultCache
    {
        public static ValidationResultCache Instance
        {
            get
            {
                return FCache;
            }
        }

        private static readonly ValidationResultCache FCache = new ValidationResultCache();

        private readonly Dictionary<string, MemoryLoggingStream> FStreams = new Dictionary<string, MemoryLoggingStream>();

        public MemoryLoggingStream QueryStream(string file, bool revalidate = false)
        {
            var info = new FileInfo(file);
            MemoryLoggingStream result;
            if (FStreams.TryGetValue(file, out result))
            {
                // Any difference in the timestamp counts as a change, not just a newer one. The
                // same stream object is reused, so holders of earlier references see it cleared.
                if (revalidate || info.LastWriteTime != result.LastChangeTime)
                {
                    // файл был модифицирован, инвалидируем результат предыдущей проверки.
                    result.LastChangeTime = info.LastWriteTime;
                    result.ValidationRequired = true;
                    result.Clear();
                }
                return result;
            }
            // файл проверяется первый раз
            result = new MemoryLoggingStream();
            result.FileName = file;
            FStreams[file] = result;
            result.LastChangeTime = info.LastWriteTime;
            result.ValidationRequired = true;
            return result;
        }
    }
}
