/*
 * Reports host-dependent path and executable conventions. The separator and the executable suffix
 * are computed once, when the class is first used, from IsLinux. IsLinux compares
 * Environment.OSVersion.Platform with Unix, MacOSX and 128, an id that has no PlatformID name.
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
                var pid = Environment.OSVersion.Platform;
                return (pid == PlatformID.Unix) || (pid == PlatformID.MacOSX) || ((int)pid == 128);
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
