/*
 * Runs an external program with no window, echoes its standard output to the console, and returns
 * only after the process exits; shell execution must be off for the output redirection to work.
 */
using System;
using System.Diagnostics;

namespace Zalnovel.Platform
{
    public static class Tool
    {
        public static void Execute(string executable, string arguments)
        {
            using var p = new Process();
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.Arguments = arguments;
            p.StartInfo.FileName = executable;

            if (p.Start()) { Console.Write(p.StandardOutput.ReadToEnd()); }
            p.WaitForExit();
        }
    }
}
