/*
 * Builds one regex that matches any of the given keys as a whole word, or returns null when there
 * are no keys; both overloads build the same pattern.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Platform
{
    public static class RegexConstructor
    {
        public static Regex Create<T>(Dictionary<string, T>.KeyCollection keys)
        {
            if (keys.Count == 0) return null;
            var s = "\\b(";
            foreach (var item in keys) {
                // Only spaces and hyphens are rewritten: keys "go to" and "x-ray" give
                // \b(go\sto|x\-ray)\b once the trailing bar is cut below.
                var sItem = item.Replace(" ", "\\s").Replace("-", "\\-");
                s += sItem + "|";
            }
            s = s.Substring(0, s.Length - 1);
            s += ")\\b";
            return new Regex(s);
        }

        public static Regex Create(IList<string> keys)
        {
            if (keys.Count == 0) return null;
            var s = "\\b(";
            foreach (var item in keys) {
                var sItem = item.Replace(" ", "\\s").Replace("-", "\\-");
                s += sItem + "|";
            }
            s = s.Substring(0, s.Length - 1);
            s += ")\\b";
            return new Regex(s);
        }
    }
}
