/*
 * Assigns addresses to compiled functions and constants and serializes them into binary segments.
 * Add(Function) lays functions out back to back by CodeSegmentSize, while Add(string) interns
 * constants into a data segment whose first slots are preset for null and the booleans. Lookups
 * try a bare name first, then each namespace prefix collected from both user and system names.
 * GenerateCodeSegment emits bytecode in the order of the list it receives, so it matches the
 * assigned addresses only when that list follows registration order.
 */
using Zalnovel.Core;
using System;
using System.Collections.Generic;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    internal class FunctionTable
    {
        private readonly Dictionary<string, int> FTable = new Dictionary<string, int>();
        /// <summary>
        /// Maps constant text to its slot index, which counts entries and is not a byte offset into
        /// FData.
        /// </summary>
        private readonly Dictionary<string, int> FDataSegment = new Dictionary<string, int>();
        /// <summary>
        /// Holds name prefixes up to and including the last dot. A name without a dot contributes
        /// the empty prefix, so the namespace loops also retry the bare name.
        /// </summary>
        private readonly HashSet<string> FNamespaces = new HashSet<string>();
        private int FPointer = 0;
        private int FDataPointer = 0;
        private readonly List<byte> FData = new List<byte>();
        private readonly Dictionary<string, int> FSystemFunctions = new Dictionary<string, int>();

        /// <summary>
        /// Preloads slots 0, 1 and 2 so that null, false/False and true/True resolve without Add,
        /// and user constants start at slot 3.
        /// </summary>
        public FunctionTable()
        {
            FDataSegment["null"] = FDataPointer;
            FData.Add((byte)PackageType.Null);
            FDataPointer++;
            FDataSegment["false"] = FDataPointer;
            FDataSegment["False"] = FDataPointer;
            FDataPointer++;
            FDataSegment["true"] = FDataPointer;
            FDataSegment["True"] = FDataPointer;
            FDataPointer++;
            FData.Add((byte)PackageType.Bool);
            FData.Add((byte)PackageType.True);
        }

        public int RequestAddress(string name)
        {
            // Tries the exact name first, then each known prefix. An unresolved name returns 0,
            // which is also the address of the first registered function.
            if (FTable.TryGetValue(name, out int codebase))
                return codebase;
            foreach (string ns in FNamespaces)
            {
                if (FTable.TryGetValue(ns + name, out int address))
                    return address;
            }
            return 0;
        }

        /// <summary>
        /// Checks in this order: exact user name, exact system name, any prefixed system name, any
        /// prefixed user name. A system match under one namespace therefore wins over a user match
        /// under another.
        /// </summary>
        public bool IsUserFunction(string name)
        {
            if (FTable.ContainsKey(name))
                return true;
            else if(FSystemFunctions.ContainsKey(name))
                    return false;

            foreach (string ns in FNamespaces)
            {
                if (FSystemFunctions.ContainsKey(ns + name))
                    return false;
            }
            foreach (string ns in FNamespaces)
            {
                if (FTable.ContainsKey(ns + name))
                    return true;
            }
            return false;
        }

        internal void Add(Function f)
        {
            Console.WriteLine($"[registering] {f.Name}");
            // The address is the running total of earlier functions' sizes. Re-adding a name
            // overwrites its entry but still advances FPointer.
            FTable[f.Name] = FPointer;
            FNamespaces.Add(GetNamespace(f.Name));
            FPointer += f.CodeSegmentSize();
        }

        internal int Add(string value)
        {
            // A duplicate value reuses its first slot, so each distinct string is stored once.
            if (!FDataSegment.ContainsKey(value))
            {
                FDataSegment[value] = FDataPointer;
                FDataPointer++;
                ByteCode.AppendVariant(FData, value);
            }
            return FDataSegment[value];
        }

        internal byte[] GenerateFunctionTable()
        {
            List<byte> result = new List<byte>();
            result.Add(86); // V
            result.Add(77); // M
            result.Add(73); // I
            result.Add(48); // 0
            result.Add(49); // 1
            foreach (KeyValuePair<string, int> kp in FTable)
            {
                ByteCode.Append(result, kp.Key.Length); // length
                ByteCode.Append(result, kp.Key); // string
                ByteCode.Append(result, kp.Value); // integer
            }
            return result.ToArray();
        }

        internal string GenerateDefFile()
        {
            string result = "";
            foreach (KeyValuePair<string, int> kp in FTable)
            {
                result += $"{kp.Key} : {kp.Value}\n";
            }
            return result;
        }

        internal byte[] GenerateCodeSegment(List<Function> functions)
        {
            var result = new List<byte>();
            foreach (Function fn in functions)
            {
                // Private functions are emitted only when they have calls; public ones are always
                // emitted.
                if (!fn.IsPrivate || fn.CallsCount > 0)
                {
                    int size = result.Count;
                    byte[] code = fn.GenerateByteCode(this);
                    result.AddRange(code);
                    // Compares the actual bytecode length with the precomputed size used for
                    // addresses. A mismatch is only printed; the bytes are kept as produced.
                    if (result.Count != size + fn.CodeSegmentSize())
                    {
                        Console.WriteLine("[FATAL] Ошибка вычисления размера сегмента кода {0}", fn.Name);
                    }
                }
                else
                    Console.WriteLine($"[DEBUG] {fn.Name} code generation skipped");
            }
            return result.ToArray();
        }

        public byte[] GenerateDataSegment()
        {
            var result = new List<byte>();
            result.AddRange(FData);
            result.Add((byte)PackageType.End);
            return result.ToArray();
        }

        private static string GetNamespace(string name)
        {
            // "a.b.f" gives "a.b.". With no dot, LastIndexOf returns -1 and the result is an empty
            // string.
            int end = name.LastIndexOf(".");
            return name.Substring(0, end + 1);
        }

        public void AddSystemFunction(string name, int codebase)
        {
            Console.WriteLine($"[system][ref] [{name}] : {codebase}");
            FNamespaces.Add(GetNamespace(name));
            FSystemFunctions.Add(name, codebase);
        }

        /// <summary>
        /// Only exact names are tried, the system table before the user table. When both miss, the
        /// final indexer throws KeyNotFoundException.
        /// </summary>
        public int RequestSysAddress(string name)
        {
            Console.WriteLine("[request] " + name);
            if (FSystemFunctions.TryGetValue(name, out int result))
                return result;

            if (FTable.TryGetValue(name, out result))
                return result;

            Console.WriteLine("[request failed] " + name);
            return FSystemFunctions[name];
        }

        public int DetectSysAddress(string name)
        {
            Console.WriteLine("[detect] " + name);
            if (FSystemFunctions.TryGetValue(name, out int result))
                return result;

            // Tries every known prefix against system functions only; user functions are never
            // consulted, and a total miss throws from the final indexer.
            foreach (string ns in FNamespaces)
            {
                Console.WriteLine("[detect] " + ns + name);
                if (FSystemFunctions.TryGetValue(ns + name, out result))
                    return result;
            }

            Console.WriteLine("[request failed] " + name);
            return FSystemFunctions[name];
        }
    }
}
