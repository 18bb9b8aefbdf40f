/*
 * Serializes numbers, strings and textual literals into a growing byte list for a bytecode image.
 * The typed Append overloads write raw values with no tag. AppendVariant reads one literal's text,
 * writes a one-byte type tag, then writes the value with those overloads. It calls itself for each
 * element of a non-byte array literal, so nested arrays are written depth-first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Zalnovel.Platform;
using System.Globalization;

namespace Zalnovel.Core
{
    public static class ByteCode
    {
        public static void Append(List<byte> result, byte p)
        {
            result.Add(p);
        }

        public static void Append(List<byte> result, short p)
        {
            // Numeric overloads write BitConverter's fixed-width bytes in the machine's byte
            // order, with no tag or length.
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, int p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, uint p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, ulong p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, float p)
        {
            result.AddRange(BitConverter.GetBytes(p));
        }

        public static void Append(List<byte> result, string p)
        {
            // Code page 1251 has one byte per character with no terminator; the code-pages
            // provider must be registered first, as the optimizer's Main does.
            result.AddRange(Encoding.GetEncoding(1251).GetBytes(p));
        }

        public static void AppendVariant(List<byte> data, string value)
        {
            // Keywords are matched before any numeric parsing, so these exact spellings never
            // become numbers or strings; other casings such as "TRUE" fall through to later
            // checks.
            switch (value)
            {
                case "<platform:separator>":
                case "\"<platform:separator>\"":
                    data.Add(0x0B);
                    return;
                case "null":
                    data.Add((byte)PackageType.Null);
                    return;
                case "true":
                case "True":
                    data.Add((byte)PackageType.True);
                    return;
                case "false":
                case "False":
                    data.Add((byte)PackageType.Bool);
                    return;
            }

            int v;

            // Decimal Int32 is tried before float, so "7" gets the integer tag and four int bytes,
            // never a float.
            if (Int32.TryParse(value, out v))
            {
                data.Add(0x02);

                Append(data, v);

                return;
            }

            float x;

            // Only a sign and a decimal point are allowed, so "1.5" or an integer too large for
            // Int32, such as "3000000000", is stored as a float, while exponent forms fall
            // through.
            if (Single.TryParse(value, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out x))
            {
                data.Add(0x0C);

                Append(data, x);

                return;
            }

            int i;

            if (HexString.TryConvertToInt(value, out i))
            {
                // A negative result gets its own tag and is written as its unsigned bit pattern; a
                // non-negative one reuses the decimal integer tag.
                if (i < 0)
                {
                    data.Add(0xE);
                    Append(data, (uint)i);
                }
                else
                {
                    data.Add(0x02);
                    Append(data, i);
                }
                
                return;
            }

            ulong l;

            if (HexString.TryConvertToInt64(value, out l))
            {
                data.Add(0x0D);
                Append(data, l);
                return;
            }

            // For "#A1B2" the output is the tag, the int 2 (hex characters divided by two) and
            // then the two decoded bytes.
            if (value.StartsWith("#") && HexString.IsHexString(value.Substring(1)))
            {
                data.Add(0x08);

                string s = value.Substring(1);

                Append(data, s.Length / 2);

                data.AddRange(HexString.ToByteArray(s));

                return;
            }
            else if (MetaText.IsArray(value))
            {
                if (MetaText.IsByteVector(value))
                {
                    data.Add(0x08);

                    string hexString = MetaText.ConvertArrayToHexString(value);

                    Append(data, hexString.Length / 2);

                    data.AddRange(HexString.ToByteArray(hexString));
                }
                else
                {
                    // Each element is encoded by a recursive call after the tag and a four-byte
                    // element count.
                    var items = MetaText.ParseArray(value);

                    data.Add(0x09);

                    Append(data, items.Count);

                    foreach (var item in items)
                    {
                        AppendVariant(data, item);
                    }
                }
            }
            else if (MetaText.IsExpression(value) && value.Contains("."))
            {
                // An expression is recognised only if it contains a dot, and is written as a
                // tagged, zero-terminated string.
                string expression = MetaText.UnwindExpression(value);

                data.Add(0x0A);

                Append(data, expression);

                data.Add(0x00);
            }
            else
            {
                // Anything unmatched falls back to a tagged, zero-terminated string.
                Append(data, (byte)0x01);
                string str = MetaText.UnwindString(value);
                // Turns the literal escape texts for carriage return, line feed and double quote
                // into the real characters before encoding.
                str = str.Replace("\\x0D", "\x0D").Replace("\\x0A", "\x0A").Replace("\\x22", "\"");
                Append(data, str);
                data.Add(0x00);
            }
        }
    }
}
