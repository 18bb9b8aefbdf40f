/*
 * Copies source to target through LongFile.Copy, passing true as its last argument.
 */
namespace Zalnovel.Platform {
    public static class Document {
        public static void Copy(string source,string target) {
            LongFile.Copy(source, target, true);
        }
    }
}
