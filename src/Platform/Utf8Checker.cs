/*
 * Decides whether a file or stream holds nothing but well-formed UTF-8. Check opens the file
 * buffered and passes it to IsUtf8(Stream), which loads the whole stream into one array.
 * IsUtf8(byte[], int) then walks that array one encoded character at a time, asking IsValid for
 * the length of each sequence and stopping at the first invalid one. The stream must support Seek,
 * because every read attempt restarts at the beginning.
 */
using System;
using System.IO;

namespace Zalnovel.Platform
{
    public class Utf8Checker : IUtf8Checker
    {
        public bool Check(string fileName)
        {
            // Disposing the buffered stream also closes the underlying file, even if validation
            // throws.
            using (var f = new BufferedStream(File.OpenRead(fileName)))
            {
                return IsUtf8(f);
            }
        }

        public bool IsUtf8(Stream stream)
        {
            var len = 4096;
            byte[] buffer;
            int count;

            // Grows the buffer until one read leaves it partly empty. A 5000-byte stream fills
            // 4096 bytes, so len doubles to 8192, and the second read returns 5000 and stops. A
            // stream of exactly 4096 bytes also takes two reads, because count must be strictly
            // less than len.
            for (;;)
            {
                buffer = new byte[len];
                // Rewinding makes every attempt read from the first byte, so the final buffer
                // holds the whole stream and not just its tail.
                stream.Seek(0, SeekOrigin.Begin);
                count = stream.Read(buffer, 0, len);
                if (count < len) break;
                buffer = null;
                len *= 2;
            }

            return IsUtf8(buffer, count);
        }

        /// <summary>
        /// Empty input (length 0) is valid. While position is inside the buffer, IsValid reports at
        /// least one byte for every valid sequence, so position always advances and the loop ends.
        /// </summary>
        public static bool IsUtf8(byte[] buffer, int length)
        {
            var position = 0;
            var bytes = 0;
            while (position < length)
            {
                if (!IsValid(buffer, position, length, ref bytes))
                    return false;
                position += bytes;
            }
            return true;
        }

        /// <summary>
        /// Determines if given byte is valid UTF-8 sequence (excluding possible BOM)
        /// at the position.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="position">The position of the first byte to check.</param>
        /// <param name="length">The length of the buffer.</param>
        /// <param name="bytes">Bytes in the UTF-8 sequence</param>
        /// <returns>
        ///   <c>true</c> if the byte is part of valid UTF-8 sequence
        /// </returns>
        public static bool IsValid(byte[] buffer, int position, int length, ref int bytes)
        {
            if (length > buffer.Length)
                throw new ArgumentException("Invalid length");

            // A position past the last byte counts as valid with zero bytes consumed; IsUtf8 never
            // gets here, because it loops only while position < length.
            if (position > length - 1)
            {
                bytes = 0;
                return true;
            }

            var value = buffer[position];

            if (value <= 0x7F)
            {
                bytes = 1;
                return true;
            }

            // Lead bytes C2 to DF start two-byte sequences, and C0 and C1 are left out because
            // they could only form overlong encodings. The next byte must be a continuation byte
            // in 80..BF, and a sequence cut off by the end of the data is invalid.
            if (value >= 0xC2 && value <= 0xDF)
            {
                if (position > length - 2)
                {
                    bytes = 0;
                    return false;
                }
                if (buffer[position + 1] < 0x80 || buffer[position + 1] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 2;
                return true;
            }

            // After E0 the second byte is limited to A0..BF, which rejects overlong three-byte
            // forms.
            if (value == 0xE0)
            {
                if (position > length - 3)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 0xA0 || buffer[position + 1] > 0xBF || buffer[position + 2] < 0x80 || buffer[position + 2] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 3;
                return true;
            }

            // After ED the second byte may be at most 9F, which leaves out the surrogates D800..DFFF.
            if (value >= 0xE1 && value <= 0xEF)
            {
                if (position > length - 3)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 0x80 || buffer[position + 1] > (value == 0xED ? 0x9F : 0xBF) || buffer[position + 2] < 0x80 || buffer[position + 2] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 3;
                return true;
            }

            // After F0 the second byte must be at least 90 to rule out overlong four-byte forms.
            if (value == 0xF0)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 0x90 || buffer[position + 1] > 0xBF || buffer[position + 2] < 0x80 || buffer[position + 2] > 0xBF || buffer[position + 3] < 0x80 || buffer[position + 3] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            // After F4 the second byte may be at most 8F, which keeps the code point at or below
            // U+10FFFF.
            if (value == 0xF4)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 0x80 || buffer[position + 1] > 0x8F || buffer[position + 2] < 0x80 || buffer[position + 2] > 0xBF || buffer[position + 3] < 0x80 || buffer[position + 3] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            if (value >= 0xF1 && value <= 0xF3)
            {
                if (position > length - 4)
                {
                    bytes = 0;
                    return false;
                }

                if (buffer[position + 1] < 0x80 || buffer[position + 1] > 0xBF || buffer[position + 2] < 0x80 || buffer[position + 2] > 0xBF || buffer[position + 3] < 0x80 || buffer[position + 3] > 0xBF)
                {
                    bytes = 0;
                    return false;
                }

                bytes = 4;
                return true;
            }

            return false; // either too large or overlong encoding
        }
    }
}
