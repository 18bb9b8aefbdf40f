/*
 * Reads system function definitions and function listings, optimizes every function, and writes
 * the code, index, data and def files into the directory named by the first argument. Functions
 * made of just a message and a return become idioms that every function's Optimize gets. Call
 * counts are taken after optimization, and a private function is registered in the table only if
 * some call names it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // Must run before anything encodes text as code page 1251.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            string path = args[0];

            FunctionTable table = new FunctionTable();
            List<Function> functions = new List<Function>();

            // Arguments after the first are inputs; a ".def" file gives name and number pairs, any
            // other file holds function listings.
            for (int i = 1; i < args.Length; i++)
            {
                string[] lines = File.ReadAllLines(args[i]);

                var isDef = args[i].EndsWith(".def");

                if (isDef)
                {
                    for (int j = 0; j < lines.Length; j++)
                    {
                        var l = new MetaTextLine(0, lines[j]);

                        table.AddSystemFunction(l.Key, Int32.Parse(l.KeyValue));
                    }
                }
                else
                {
                    // There is no increment here; Function.Load must move j past the lines it
                    // consumes, or the loop never ends.
                    for (int j = 0; j < lines.Length;)
                    {
                        Function fun = new Function();

                        fun.Load(lines, ref j);

                        functions.Add(fun);
                    }
                }
            }

            Dictionary<string, AsmInstruction> idioms = new Dictionary<string, AsmInstruction>();

            foreach (var function in functions)
            {
                if (function.CodeSegment.Count == 2)
                {
                    if (function.CodeSegment[0].Name == "message" && function.CodeSegment[1].Name == "return")
                    {
                        // Dictionary.Add throws if two such functions share a name.
                        idioms.Add(function.Name, function.CodeSegment[0]);
                    }
                }
            }

            foreach (var function in functions)
            {
                try
                {
                    // A failing function is reported and skipped, so one bad function does not
                    // stop the rest from being written.
                    function.Optimize(idioms);
                }
                catch(Exception ex)
                {
                    Console.WriteLine("[FATAL] Ошибка ассемблирования " + function.Name + " " + ex.ToString());
                }
            }

            // Runs after Optimize, so counts reflect the call instructions left after
            // optimization.
            DetectUnusedCode(functions);

            foreach (var function in functions)
            {
                // A private function that only calls itself still has a count above zero and is
                // kept.
                if (!function.IsPrivate || function.CallsCount > 0)
                    table.Add(function);
            }

            foreach (var function in functions)
            {
                // A listing is written for every function, including private ones left out of the
                // table.
                System.IO.File.WriteAllText(path + Path.DirectorySeparatorChar + function.Name + ".hasm", function.PrettyPrintMicroCode());
            }

            File.WriteAllBytes(path + string.Format("{0}code.segment", Path.DirectorySeparatorChar), table.GenerateCodeSegment(functions));
            File.WriteAllBytes(path + string.Format("{0}code.index", Path.DirectorySeparatorChar), table.GenerateFunctionTable());
            File.WriteAllBytes(path + string.Format("{0}data.segment", Path.DirectorySeparatorChar), table.GenerateDataSegment());
            File.WriteAllText(path + string.Format("{0}code.def", Path.DirectorySeparatorChar), table.GenerateDefFile());
        }

        static void DetectUnusedCode(List<Function> functions)
        {
            foreach(var fun in functions)
            {
                foreach(var instr in fun.CodeSegment)
                {
                    // Each call instruction adds one to the target's count, so repeated calls are
                    // counted each time.
                    if(instr.Name == "call")
                    {
                        var test = FindFunction(functions, instr.Argument);

                        if (test != null)
                            test.CallsCount++;
                    }
                }
            }
        }

        static Function FindFunction(List<Function> functions, string name)
        {
            // An exact name match wins; otherwise the first function in list order whose name ends
            // with a dot and the name is used, so "f" can match "lib.f".
            var item = functions.Find(f => f.Name == name);

            if (item != null)
                return item;

            item = functions.Find(f => f.Name.EndsWith("." + name));

            return item;
        }
    }
}
