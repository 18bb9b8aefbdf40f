/*
 * Guesses a file's text encoding after reading the whole file into memory. Bytes that form valid
 * UTF-8 sequences, or start with the UTF-8 byte order mark, give UTF-8; a few other leading byte
 * patterns select UTF-16, UTF-32 or UTF-7; anything else falls back to code page 1251. The path
 * overload opens the stream, and the stream overload closes it through its reader.
 */
using System.Text;
using System.IO;

namespace Zalnovel.Platform {
    public class EncodingType {
        public static Encoding GetType(string fileName) {
            using (var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                return EncodingType.GetType(fs);
            }
        }

        public static Encoding GetType(FileStream fs) {
            Encoding result = Encoding.GetEncoding(1251);

            var reader = new BinaryReader(fs, Encoding.Default);
            int.TryParse(fs.Length.ToString(), out int length);
            var bytes = reader.ReadBytes(length);

            if (IsUtf8Bytes(bytes) || (bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF))
            {
                result = Encoding.UTF8;
            }
            else if (bytes.Length > 2 && bytes[0] == 0xfe && bytes[1] == 0xff && bytes[2] == 0)
            {
                result = Encoding.BigEndianUnicode;//UTF-16BE
            }
            else if (bytes.Length > 2 && bytes[0] == 0xff && bytes[1] == 0xfe && bytes[2] == 0x41)
            {
                result = Encoding.Unicode;//UTF-16LE
            }
            else if (bytes.Length > 3 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0xfe && bytes[3] == 0xff)
                result = new UTF32Encoding(true, true);
            else if (bytes[0] == 0x2b && bytes[1] == 0x2f && bytes[2] == 0x76)
                result = Encoding.UTF7;
            reader.Close();
            return result;
        }

        /// <summary>
        /// Every byte of 0x80 or more must start a sequence whose count of leading one bits (2 to
        /// 6) is its length, and each following byte must match 10xxxxxx. Example: C3 A9 is a
        /// two-byte lead plus one continuation, so it passes, while a lone A9 has one leading bit
        /// and fails. Pure ASCII passes, and data ending inside a sequence throws instead of
        /// returning false.
        /// </summary>
        private static bool IsUtf8Bytes(byte[] data) {
            int charByteCounter = 1;
            for (int i = 0; i < data.Length; i++) {
                byte curByte = data[i];
                if (charByteCounter == 1) {
                    if (curByte >= 0x80) {
                        while (((curByte <<= 1) & 0x80) != 0) {
                            charByteCounter++;
                        }
                        if (charByteCounter == 1 || charByteCounter > 6) {
                            return false;
                        }
                    }
                } else {
                    if ((curByte & 0xC0) != 0x80) {
                        return false;
                    }
                    charByteCounter--;
                }
            }
            if (charByteCounter > 1) {
                throw new System.Exception("Error byte format");
            }
            return true;
        }
    }
}
