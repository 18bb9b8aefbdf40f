/*
 * Recognises the bracket forms of script values and converts literals. The forms are <...>
 * expressions (lambdas contain ':', plain variables contain no ':' or '.'), [...] links, quoted
 * strings and {...} arrays. The Unwind helpers strip one bracket pair only when the matching Is
 * test holds, and leave other input untouched.
 */
using System;
using System.Collections.Generic;

using Zalnovel.Model;
using Zalnovel.Platform;

namespace Zalnovel.Core
{
    public static class MetaText
    {
        public static bool IsLambda(string x)
        {
            return x.StartsWith("<") && x.EndsWith(">") && x.IndexOf(":", StringComparison.InvariantCulture) > 0;
        }

        ///<summary>
        /// Является ли x контекстной переменной.
        ///</summary>
        public static bool IsVariable(string x)
        {
            // "<x>" is a variable; "<a.b>" and "<f:x>" are not.
            return x.StartsWith("<", StringComparison.InvariantCulture) && x.EndsWith(">", StringComparison.InvariantCulture) && !x.Contains(":") && !x.Contains(".");
        }

        public static bool IsExpression(string x)
        {
            return x.StartsWith("<") && x.EndsWith(">");
        }
        public static bool IsLink(string x)
        {
            return x.StartsWith("[") && x.EndsWith("]");
        }
        public static bool IsString(string x)
        {
            return x.StartsWith("\"") && x.EndsWith("\"");
        }
        public static string UnwindString(string x)
        {
            if ( IsString( x ) )
                return x.Substring( 1, x.Length - 2 );
            return x;
        }
        public static string UnwindExpression(string x)
        {
            if ( IsExpression( x ) )
                return x.Substring( 1, x.Length - 2 );
            return x;
        }
        public static string UnwindLink(string x)
        {
            if ( IsLink( x ) )
                return x.Substring( 1, x.Length - 2 );
            return x;
        }

        public static long ToInt64(string val)
        {
            // "0x1F" is read as hex, 31; any other text goes through decimal conversion, which
            // throws on invalid input.
            if (val.StartsWith("0x"))
            {
                return Convert.ToInt64(val, 16);
            }
            return Convert.ToInt64(val);
        }

        public static string ConvertArrayToHexString(string data)
        {
            // Spaces, line breaks and semicolons are removed and the text is upper-cased first. As
            // a result a hex prefix reads "0X" in the fallback below.
            data = data.Trim().Replace(" ", "").Replace("\r", "").Replace("\n", "").Replace(";", "").Trim().ToUpper();
            // конвертированим в hex-строку
            if (data.StartsWith("{") && data.EndsWith("}"))
            {
                data = data.Substring(1, data.Length - 2);
                var items = data.Split(',');
                // A one-element array is never converted byte by byte, even when valid.
                var fail = items.Length <= 1; // число элементов < ДЛИНА_СООБЩЕНИЯ
                if (!fail)
                {
                    var tmp = new byte[items.Length];
                    var i = 0;
                    foreach (var item in items)
                    {
                        int val;
                        if (!int.TryParse(item, out val))
                        {
                            fail = true;
                            break;
                        }
                        if ( val<0 || val > 255 )
                        {
                            fail = true;
                            break;
                        }
                        tmp[i] = Convert.ToByte(val);
                        i++;
                    }
                    if (!fail)
                    {
                        data = HexString.FromByteArray(tmp);
                    }
                }
                // On failure the braces are already gone, so "{0x01, 0x02}" becomes "0102". An
                // unbraced input is returned cleaned and upper-cased.
                if ( fail )
                {
                    data = data.Replace( "0X", "" ).Replace( ",", "" );
                }
            }
            return data.Trim();
        }

        public static bool IsByteVector(string x)
        {
            if (!IsArray(x))
                return false;
            // Each comma item must start with "0x" or parse as an int; byte range is not checked,
            // and "{}" gives a single empty item, which fails.
            var data = x.Substring(1, x.Length - 2);
            var items = data.Split(',');
            foreach (var item in items)
            {
                if (!MetaText.IsIntegerOrHex(item.Trim()))
                    return false;
            }
            return true;
        }

        static bool IsIntegerOrHex(string s)
        {
            int r;
            return s.StartsWith("0x") || int.TryParse(s, out r);
        }

        public static bool IsArray(string x)
        {
            return x.StartsWith("{") && x.EndsWith("}");
        }
        public static IList<string> ParseArray(string array)
        {
            // "{a, b}" yields "a" and "b". Empty braces yield an empty list, not one empty item.
            if (array.StartsWith("{") && array.EndsWith("}"))
                array = array.Substring(1, array.Length - 2).Trim();
            var r = new List<string>();
            if (!string.IsNullOrEmpty(array))
            {
                var s = array.Split(',');
                foreach (var item in s)
                {
                    r.Add(item.Trim());
                }
            }
            return r;
        }

        public static bool IsBool(string s)
        {
            return s == "True" || s == "False";
        }

        public static IEnumerable<string> ParseList(string lst)
        {
            var r = new List<string>();
            if (!string.IsNullOrEmpty(lst))
            {
                var s = lst.Split(',');
                foreach (var item in s)
                {
                    r.Add(item.Trim());
                }
            }
            return r;
        }
    }
}
