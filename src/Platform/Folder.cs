/*
 * Deletes the folder with everything in it when it exists, then creates it empty.
 */
using System.IO;

namespace Zalnovel.Platform {
    public static class Folder {
        public static void Clear(string temp) {
            if (Directory.Exists(temp)) {
                Directory.Delete(temp, true);
            }
            Directory.CreateDirectory(temp);

        }
    }
}
