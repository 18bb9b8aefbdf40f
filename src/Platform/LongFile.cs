/*
 * Copies a file; with overwrite true an existing target is replaced.
 */
using System.IO;

namespace Zalnovel.Platform {
    public static class LongFile {
        public static void Copy(string source, string target, bool overwrite) {
            File.Copy(source, target, overwrite);
        }
    }
}
