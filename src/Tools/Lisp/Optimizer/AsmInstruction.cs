/*
 * Represents one line of textual assembly for the optimizer. Parse splits the line into a
 * mnemonic, stored in the inherited Name, and an argument. GetInstructionSize then maps that
 * mnemonic to its encoded length in bytes, and any mnemonic missing from the switch counts as one
 * byte.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    class AsmInstruction : Entity
    {
        public string Argument { get; set; }
        public int Index { get; set; }

        public AsmInstruction()
        {
        }

        /// <summary>
        /// Splits at the first tab only when that tab is past index 0, so "push\tr1" gives Name
        /// "push" and Argument "r1". A line with no tab, or one starting with a tab, keeps the
        /// whole untrimmed text as Name and gets an empty Argument.
        /// </summary>
        internal void Parse(string p)
        {
            int t = p.IndexOf("\t", StringComparison.Ordinal);
            if (t > 0)
            {
                Name = p.Substring(0, t).Trim();
                Argument = p.Substring(t + 1).Trim();
            }
            else
            {
                Name = p;
                Argument = "";
            }
        }

        /// <summary>
        /// Returns the number of bytes the instruction occupies once encoded. Any mnemonic not
        /// listed, including an empty Name, falls through to 1.
        /// </summary>
        internal int GetInstructionSize()
        {
            switch (Name)
            {
                case "local":
                    return 2;
                case "push":
                    // A register or global argument makes push 2 bytes in total; any other
                    // argument takes the longer 5-byte form.
                    bool b = Function.IsRegister(Argument) || Function.IsGlobal(Argument);
                    return b ? 2 : 5;
                case "pop":
                case "eq":
                case "cons":
                case "or":
                case "xor":
                case "and":
                case "add":
                case "format":
                case "lhs":
                case "rhs":
                case "sub":
                case "mul":
                case "div":
                case "mod":
                case "throw":
                case "resend":
                case "get2g":
                    // 2-byte op: inst f
                    return 2;
                case "mov":
                    // 3-byte, SOURCE, TARGET
                    return 3;
                // peek and check fall through to share the 2-byte size of the conversion group
                // below.
                case "peek":
                case "check":
                // region conversions
                case "tobytes":
                case "tostring":
                case "tobcd":
                case "tobool":
                case "tohex":
                case "convert":
                case "transform":
                case "recognize":
                case "invert":
                case "append":
                case "toarray":
                case "toint8":
                case "toint16":
                case "toint32":
                case "toint64":
                case "touint8":
                case "touint16":
                case "touint32":
                case "touint64":
                case "toupper":
                case "tolower":
                case "tomemstream":
                case "trace":
                case "totime":
                case "toutc":
                case "tofloat":
                case "todouble":
                    // 2-byte Nxxx index
                    return 2;
                case "njump":
                case "neqjump":
                case "eqjump":
                case "cjump":
                case "jump":
                    // 3-byte jump relative next opcode
                    return 3;
                case "call":
                case "scall":
                case "lds":
                case "message":
                case "transmit":
                case "argcopy":
                case "argset":
                    // 5-byte long int MVALIAS
                    return 5;
                case "inc":
                case "dec":
                    // 7-byte [global|local|@arg index] int Amount
                    return 7;
            }
            return 1;
        }
    }
}
