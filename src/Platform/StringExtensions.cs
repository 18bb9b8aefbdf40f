/*
 * FindFirstOf returns the index of the first character of s found in args, or -1, through
 * IndexOfAny.
 */
using System.Security.Cryptography;

namespace Zalnovel.Platform
{
    public static class StringExtensions
    {
        public static int FindFirstOf(this string s, params char[] args)
        {
            return s.IndexOfAny(args);
        }
    }
}
