/*
 * Converts between hexadecimal text and bytes or integers. ToByteArray turns each pair of digits
 * into a byte through GetHexVal, and FromByteArray returns uppercase text. The integer and check
 * methods strip a lowercase "0x" prefix first.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Zalnovel.Platform {
    public static class HexString {
        public static byte[] ToByteArray(string hex) {
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            hex = hex.ToUpper();
            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i) {
                // Byte i comes from characters 2i (high nibble) and 2i+1 (low nibble): "A7" gives
                // (10 << 4) + 7 = 167.
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        /// <summary>
        /// Subtracts 48 for '0'–'9' and 55 for letters, so 'A' (65) gives 10; the mapping assumes
        /// uppercase, which is why ToByteArray uppercases first.
        /// </summary>
        public static int GetHexVal(char hex) {
            int val = hex;
            return val - (val < 58 ? 48 : 55);
        }

        public static string FromByteArray(byte[] ba) {
            // A null array gives an empty string rather than an exception.
            if (ba == null) return "";
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString().ToUpper();
        }

        public static int ToInt(string value) {
            if (value.StartsWith("0x")) value = value.Substring(2);
            return int.Parse(value, NumberStyles.HexNumber);
        }

        public static bool TryConvertToInt(string value, out int result) {
            if (value.StartsWith("0x")) value = value.Substring(2);
            // Only a whole string of hex digits reaches int.Parse; an empty string or other
            // characters return false without throwing. Eight digits wrap into the sign bit
            // ("FFFFFFFF" gives -1), and longer values overflow and return false.
            if (Regex.IsMatch(value, @"\A\b[0-9a-fA-F]+\b\Z")) {
                try {
                    result = int.Parse(value, NumberStyles.HexNumber);
                    return true;
                } catch (OverflowException) {
                    // The number is too big for an int.
                }
            }
            result = 0;
            return false;
        }

        public static bool TryConvertToInt64(string value, out ulong result) {
            if (value.StartsWith("0x")) value = value.Substring(2);
            if (Regex.IsMatch(value, @"\A\b[0-9a-fA-F]+\b\Z")) {
                try {
                    result = ulong.Parse(value, NumberStyles.HexNumber);
                    return true;
                } catch (OverflowException) {
                    // The number is too big for a ulong.
                }
            }
            result = 0;
            return false;
        }

        /// <summary>
        /// Needs at least one whole pair of digits: "0x1A2B" passes, while "ABC" fails because of
        /// its odd length.
        /// </summary>
        public static bool IsHexString(string value) {
            if (value.StartsWith("0x")) value = value.Substring(2);
            return Regex.IsMatch(value, @"\A\b([0-9a-fA-F][0-9a-fA-F])+\b\Z");
        }
    }
}
