/*
 * Derives names from file paths and dotted message and module names. ContextOf walks up a path to
 * the first segment whose name starts with "t0" or "t1"; GoalOf returns just that segment's name.
 * The other methods split names at the last dot, or remove fixed namespace prefixes.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnovel.Core
{
    public static class ProjectInfrastructure
    {
        /// <summary>
        /// Ищет имя контекста goal в указанном пути
        /// </summary>
        public static string ContextOf(string x)
        {
            // Each pass drops the last segment. For example "root\t1Main\sub\f.txt" returns
            // "root\t1Main", and a path with no such segment returns "".
            while (!string.IsNullOrEmpty(x))
            {
                var fileName = Path.GetFileName(x);
                if (fileName.StartsWith("t0") || fileName.StartsWith("t1"))
                    return x;
                var dirPath = Path.GetDirectoryName(x);
                if (string.IsNullOrEmpty(dirPath))
                    return "";
                x = dirPath;
            }
            return "";
        }

        public static string ProtocolOf(string message)
        {
            // "A.B.Msg" gives "A.B"; no dot, or a dot only at index 0, gives "".
            var idx = message.LastIndexOf(".", StringComparison.Ordinal);
            if (idx > 0)
                return message.Substring(0, idx);
            return "";
        }

        public static string ProtocolOfModule(string module)
        {
            // Replace removes the prefixes wherever they occur, not only at the start; the longer
            // prefix goes first so its tail is not left behind.
            module = module.Replace("Eldavel.Framework.", "");
            module = module.Replace("Eldavel.", "");
            return module;
        }

        public static string MessageNameOf(string message)
        {
            // ищем имя сообщения: последняя точка
            var idx = message.LastIndexOf(".", StringComparison.Ordinal);
            if (idx > 0)
                return message.Substring(idx + 1);
            return message;
        }

        public static string ComponentNameOf(string x)
        {
            if (x.StartsWith("Eldavel."))
                return x;
            return "Eldavel.InterchangeFormats." + x;
        }

        public static string UnitNameOf(string p)
        {
            var idx = p.LastIndexOf(".", StringComparison.Ordinal);
            // Without a dot idx is -1, so the whole string is returned.
            return p.Substring(idx+1);
        }

        public static string GoalOf(string x)
        {
            var name = ContextOf(x);
            if (string.IsNullOrEmpty(name))
                return "";
            return Path.GetFileName(name);
        }

        public static int ToGeneration(string p, int byDefault = 0)
        {
            if (int.TryParse(p, out var result))
                return result;
            return byDefault;
        }

        public static string MakeStringList(IList<string> list)
        {
            var r = "";
            var count = list.Count;
            if (count > 0)
            {
                r += "\"" + list[0] + "\"";
                for (var i = 1; i < count; i++)
                {
                    r += ", \"" + list[i] + "\"";
                }
                return r;
            }
            return "";
        }

        public static void GetComponentNameAndTarget(string root, string path, out string name, out string goal)
        {
            // Only backslash separators are recognised. With root "root" (rootLen 5) and path
            // "root\A\B\goal", ofs is 8: goal is "goal" and name is "A.B". For "root\A", ofs 4 is
            // not past rootLen, so goal is "" and name is "A".
            var ofs = path.LastIndexOf("\\", StringComparison.Ordinal);
            var rootLen = root.Length + 1;
            if (ofs > rootLen)
            {
                goal = path.Substring(ofs + 1);
                name = path.Substring(rootLen, ofs - rootLen).Replace("\\", ".");
            }
            else
            {
                goal = "";
                name = path.Substring(ofs + 1);
            }
        }
    }
}
