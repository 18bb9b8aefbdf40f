/*
 * IsOdd is true for negative odd values too, since -3 % 2 is -1. IsNumber accepts only ASCII
 * digits and returns true for an empty string.
 */
using System.Security.Cryptography;

namespace Zalnovel.Platform
{
    public static class Math
    {
        public static bool IsOdd(int value)
        {
            return value % 2 != 0;
        }

        public static bool IsNumber(string s)
        {
            var len = s.Length;
            for (var i = 0; i < len; i++)
            {
                var c = s[i];
                if (c < '0' || c > '9') return false;
            }
            return true;
        }
    }
}
