/*
 * Recursive file-system helpers: they delete files matching a wildcard through a whole tree,
 * delete subfolders by name suffix, copy a folder tree and compare two files byte for byte.
 * FilesEqual reads both files in fixed-size blocks and hands each pair of blocks to ArraysEqual,
 * stopping at the first difference.
 */
using System.IO;

namespace Zalnovel.Platform {
    public static class FileSystem {
        /// <summary>
        /// Deletes matching files in folder, then recurses into each subfolder; folders themselves
        /// are kept.
        /// </summary>
        public static void CleanFiles(string folder, string mask) {
            foreach (var item in Directory.EnumerateFiles(folder, mask)) {
                File.Delete(item);
            }
            foreach (var item in Directory.GetDirectories(folder))
                CleanFiles(item, mask);
        }

        public static void CleanExecutable(string folder) {
            CleanFiles(folder, "*.exe");
            CleanFiles(folder, "*.dll");
        }

        /// <summary>
        /// EndsWith tests each subfolder's full path, so the mask "bin" also matches a folder named
        /// "mybin". A matched folder is deleted with its contents and not searched further, and
        /// root itself is never deleted.
        /// </summary>
        public static void CleanFolders(string root, string nameMask) {
            foreach (var item in Directory.GetDirectories(root)) {
                if (item.EndsWith(nameMask))
                    Directory.Delete(item, true);
                else CleanFolders(item, nameMask);
            }
        }

        /// <summary>
        /// Copies the files of sourceDirName into destDirName, creating it when needed. With
        /// copySubDirs, every subfolder is copied the same way under the same name.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs, bool overwrite = false) {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists) {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName)) {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files) {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, overwrite);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs) {
                foreach (DirectoryInfo subdir in dirs) {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, true, overwrite);
                }
            }
        }

        /// <summary>
        /// This method accepts two strings the represent two files to 
        /// compare. A return value of true indicates that the contents of the files
        /// are the same. A return value of false indicates that the 
        /// files are not the same.
        /// </summary>
        public static bool FilesEqual(string fileName1, string fileName2) {
            return FilesEqual(new FileInfo(fileName1), new FileInfo(fileName2));
        }

        /// <summary>
        /// Missing files compare as unequal. The files are read as bytes, whatever their encoding.
        /// </summary>
        public static bool FilesEqual(FileInfo file1, FileInfo file2, int bufferSize = 1024 * 8) {
            if (!file1.Exists || !file2.Exists)
                return false;

            byte[] buffer1 = new byte[bufferSize];
            byte[] buffer2 = new byte[bufferSize];

            using (BinaryReader reader1 = new BinaryReader(file1.Open(FileMode.Open, FileAccess.Read, FileShare.Read))) {
                using (BinaryReader reader2 = new BinaryReader(file2.Open(FileMode.Open, FileAccess.Read, FileShare.Read))) {
                    while (true) {
                        int count1 = reader1.Read(buffer1, 0, bufferSize);
                        int count2 = reader2.Read(buffer2, 0, bufferSize);

                        // Differing counts mean differing lengths; both counts being zero means
                        // both files ended with no difference.
                        if (count1 != count2) {
                            return false;
                        }

                        if (count1 == 0) {
                            return true;
                        }
                        // Only the first count1 bytes are fresh. count1 is never 0 here, which
                        // ArraysEqual would read as the whole array.
                        if (!ArraysEqual(buffer1, buffer2, count1)) {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares the first bytesToCompare bytes, or the whole array when it is 0: eight bytes at
        /// a time as Int64 values, then the remainder one by one. Example: length 13 gives rem 5,
        /// one Int64 comparison of bytes 0–7, then bytes 8–12 singly. Arrays of different length
        /// are unequal even when the compared prefix matches.
        /// </summary>
        public static bool ArraysEqual(byte[] array1, byte[] array2, int bytesToCompare = 0) {
            if (array1.Length != array2.Length) return false;

            int length = (bytesToCompare == 0) ? array1.Length : bytesToCompare;
            int rem = length % 8;
            for (int i = 0; i < length - rem; i += 8) {
                if (System.BitConverter.ToInt64(array1, i) != System.BitConverter.ToInt64(array2, i))
                    return false;
            }
            for (int i = length - rem; i < length; i++) {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }
    }
}
