/*
 * Reports host-dependent path and executable conventions. The separator and the executable suffix
 * are computed once, when the class is first used, from IsLinux. IsLinux casts
 * Environment.OSVersion.Platform to int and compares it with three ids.
 */
using System;

namespace Zalnovel.Platform
{
    public static class Os
    {
        private static readonly string FSeparator = QuerySeparator();
        private static readonly string FExtension = QueryExecutable();

        private static string QuerySeparator()
        {
            return IsLinux ? "/" : "\\";
        }

        public static bool IsLinux
        {
            get
            {
                var pid = (int)Environment.OSVersion.Platform;
                return (pid == 4) || (pid == 6) || (pid == 128);
            }
        }

        private static string QueryExecutable()
        {
            return IsLinux ? "a" : "exe";
        }

        public static string Executable
        {
            get { return FExtension; }
        }

        public static string Separator
        {
            get { return FSeparator; }
        }
    }
}
