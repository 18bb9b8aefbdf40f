/*
 * Turns the assembly text of one function into a list of AsmInstruction records, rewrites that
 * list through a fixed series of peephole passes, and emits the result as bytecode. Load must run
 * first: it reads lines up to the next function header and records the instruction offset of each
 * label in FLabels. The first step of Optimize, RemoveLabels, then turns every jump's label into a
 * relative instruction offset (target index minus jump index). Every later pass works on that
 * offset form, and every deletion goes through RemoveInstruction so that jumps crossing or
 * targeting the removed slot stay correct. GenerateByteCode converts those offsets to byte
 * distances and maps each instruction name to its opcode and operands, resolving constants and
 * call targets through a FunctionTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.Lisp.Optimizer
{
    /// <summary>
    /// One function's instruction list, plus the label table that lives only between Load and the
    /// start of Optimize.
    /// </summary>
    class Function : Entity
    {
        /// <summary>
        /// The instructions in execution order. Most passes treat a jump argument as an offset
        /// relative to the jump's own position here, so the target is i + argument.
        /// </summary>
        public List<AsmInstruction> CodeSegment { get; set; }
        /// <summary>
        /// Maps each label name, without its colon, to the offset of the first kept instruction
        /// that follows it. It is filled by Load, read once by RemoveLabels, and cleared right
        /// after in Optimize.
        /// </summary>
        readonly Dictionary<string, int> FLabels = new Dictionary<string, int>();
        public bool IsPrivate { get; set; }
        public int CallsCount { get; set; }

        /// <summary>
        /// Reads one function starting at the header line at body[index] and stops at the next line
        /// that starts with "function" or "private function", or at the end of body. On return,
        /// index points at that next header, so a caller can call Load repeatedly to walk a whole
        /// listing.
        /// </summary>
        public void Load(IList<string> body, ref int index)
        {
            // A "function NAME" header marks a public function and a "private function NAME"
            // header marks a private one. The substring start values are the lengths of those two
            // prefixes, 8 and 16 characters.
            if (body[index].StartsWith("function"))
            {
                Name = body[index].Substring(8).Trim();
                IsPrivate = false;
            }
            else
            {
                Name = body[index].Substring(16).Trim();
                IsPrivate = true;
            }

            CodeSegment = new List<AsmInstruction>();
            index++;

            // Counts only the instructions kept so far. Each Index and each label's value
            // therefore equal a position in CodeSegment, which is what RemoveLabels relies on when
            // it subtracts positions.
            var offset = 0;
            while (index < body.Count && !body[index].StartsWith("function") && !body[index].StartsWith("private function"))
            {
                // Label lines produce no instruction. They only record where the next instruction
                // will land.
                if (!IsLabel(body[index]))
                {
                    var asmInstruction = new AsmInstruction { Index = offset };
                    asmInstruction.Parse(body[index].Trim());

                    // A "push true" immediately followed by "njump", with no label between them,
                    // is dropped as a pair, and neither instruction is kept. PredictJumps handles
                    // "lds True" followed by "njump" the same way. Requiring that the previous
                    // source line is not a label ensures that nothing can jump straight to the
                    // njump and skip the push.
                    if (
                        asmInstruction.Name == "njump" &&
                        !IsLabel(body[index - 1]) &&
                        CodeSegment[CodeSegment.Count - 1].Name == "push" &&
                        CodeSegment[CodeSegment.Count - 1].Argument == "true"
                    )
                    {
                        // The push was already counted when it was added, so offset steps back by
                        // one. Because the njump is not added either, the next instruction takes
                        // the push's slot, for example offset 7 again.
                        offset--;
                        CodeSegment.RemoveAt(CodeSegment.Count - 1);
                    }
                    else
                    {
                        CodeSegment.Add(asmInstruction);
                        offset++;
                    }
                }
                else
                {
                    // Dictionary.Add throws on a repeated name, so each label may appear only once
                    // within a function.
                    FLabels.Add(GetLabelName(body[index]), offset);
                }

                index++;
            }
        }

        /// <summary>
        /// Runs all rewriting passes in a fixed order on the loaded function. The order matters
        /// because later passes match patterns that earlier passes create. toInline maps call names
        /// to a single replacement instruction, and it is applied only at the very end.
        /// </summary>
        public void Optimize(IDictionary<string, AsmInstruction> toInline)
        {
            // Jumps must hold numeric offsets before any other pass runs. Every pass that calls
            // Int32.Parse on a jump argument would otherwise fail on a label name.
            RemoveLabels();
            FLabels.Clear();

            // Turning known system calls into dedicated instructions first gives the later stack
            // passes concrete names such as toarray and append to match.
            SystemCallsToAsm();
            RemoveZeroJumps();
            RemoveJumpsAfterReturn();
            RemoveJumpToJumps();

            // Each stack pass returns true when it changed something, and one rewrite can expose
            // another match. The loop therefore repeats until a full sweep finds nothing.
            while (RemoveRedundantStackOperations()) { } // should be first, also needs to run before merging operations!
            while (MergeOperations()) { }

            // "Not used further down the list" only means "never read again" when there are no
            // backward jumps. With a loop, an earlier instruction could read the register on the
            // next iteration.
            if (!HasCycles())
                ReplacePopWithThrow();

            while (MergeOperations()) { }

            // Get2Global, check and peek forms are introduced before the second stack cleanup,
            // whose patterns match peek instructions.
            IntroduceGet2Global();
            RemoveRedundantAllocations();
            RemoveRedundantComparisions();
            IntroduceCheck();
            IntroducePeek();
            while (RemoveRedundantStackOperations()) { }

            // Transmit, argcopy and jump prediction work on the reduced stream. PredictJumps can
            // then see "lds False/True" directly followed by "njump".
            IntroduceTransmit();
            IntroduceArgCopy();
            PredictJumps();

            // String concatenations are folded repeatedly, because folding one pair can leave the
            // merged literal beside another literal that feeds the same add.
            while (OptimizeAdd()) { }

            RemoveJumpToReturn();

            // The register-merging passes match "peek" pairs, which exist only after IntroducePeek
            // and the stack passes have run. A fresh IntroducePeek afterwards catches pop/push
            // pairs that the renaming created.
            TryUseGlobalRegisters();
            TryMergeLocalRegisters();
            IntroducePeek();

            while (RemoveRedundantStackOperations()) { }

            // RemoveRedundantAllocations runs again because the register renaming above can leave
            // register numbers unused.
            IntroduceArgSet();
            RemoveRedundantAllocations();
            RemoveDuplicateCode();

            // Each Introduce step creates the neqjump or eqjump instructions that the matching
            // Compress step folds with a preceding "lds True" or "lds False".
            IntroduceNeqJump();
            CompressNeqJump();

            IntroduceEqJump();
            CompressEqJump();

            OptimizeJumps();

            // mov runs late because its argument is the combined "destination,source" text.
            // IsRegister and IsGlobal do not recognise that text, so the register passes would no
            // longer see those operands.
            IntroduceMov();

            // Inlining is done last, so none of the patterns above ever sees the replacement
            // instructions.
            InlineFunctions(toInline);
        }

        /// <summary>
        /// Rewrites each "call NAME" whose name is a key in toInline into that instruction's name
        /// and argument, in place. The position does not change, so no jump offsets need updating.
        /// </summary>
        void InlineFunctions(IDictionary<string, AsmInstruction> toInline)
        {
            for (int i = 0; i < CodeSegment.Count; i++)
            {
                if (CodeSegment[i].Name == "call")
                {
                    AsmInstruction op;
                    if (toInline.TryGetValue(CodeSegment[i].Argument, out op))
                    {
                        CodeSegment[i].Name = op.Name;
                        CodeSegment[i].Argument = op.Argument;
                    }
                }
            }
        }

        /// <summary>
        /// Drops a plain jump that directly follows a return, when no jump targets it. Control
        /// cannot fall through a return, so that jump would only run if something jumped to it.
        /// </summary>
        void RemoveJumpsAfterReturn()
        {
            var i = 0;
            while (i < CodeSegment.Count - 2)
            {
                if (CodeSegment[i].Name == "return"
                    && CodeSegment[i + 1].Name == "jump")
                {
                    if (ThereIsNoJumpTo(i + 1))
                        RemoveInstruction(i + 1);
                }
                i++;
            }
        }

        /// <summary>
        /// Folds "push A" followed by "pop B", where each operand is a register ($n) or a global
        /// (#n), into one "mov B,A" instruction. The destination comes first in the argument, and
        /// GenerateByteCode relies on that order. The index only advances when nothing was folded,
        /// so a fold is checked again against the instruction that moves up.
        /// </summary>
        void IntroduceMov()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanChangeToMov(i))
                {
                    CodeSegment[i].Name = "mov";
                    // The argument is built before RemoveInstruction because the pop's argument is
                    // gone afterwards. For example, "push $01" then "pop #02" becomes "mov
                    // #02,$01".
                    var arg = CodeSegment[i + 1].Argument + "," + CodeSegment[i].Argument;
                    RemoveInstruction(i + 1);
                    CodeSegment[i].Argument = arg;
                }
                else i++;
        }

        /// <summary>
        /// The pop must not be a jump target. A jump to it would skip the push, and after merging
        /// there would be no separate pop left to land on.
        /// </summary>
        bool CanChangeToMov(int i)
        {
            return CodeSegment[i].Name == "push" &&
                   CodeSegment[i + 1].Name == "pop" && (IsRegister(CodeSegment[i].Argument) || IsGlobal(CodeSegment[i].Argument)) &&
                   (IsRegister(CodeSegment[i + 1].Argument) || IsGlobal(CodeSegment[i + 1].Argument)) &&
                   ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// Folds "eqjump 2" or "neqjump 2" followed by a plain jump into a single conditional jump
        /// with the opposite test. An offset of 2 skips exactly the next instruction, so "skip the
        /// jump if equal" means "jump if not equal". The second instruction keeps its target; only
        /// the first is removed.
        /// </summary>
        void OptimizeJumps()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanCompressEqjumpJump(i))
                {
                    // RemoveInstruction on the first instruction shifts the renamed jump down by
                    // one and adjusts its offset. A forward argument stays the same, and a
                    // backward argument grows by one.
                    CodeSegment[i + 1].Name = "neqjump";
                    RemoveInstruction(i);
                }
                else if (CanCompressNeqjumpJump(i))
                {
                    CodeSegment[i + 1].Name = "eqjump";
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// For "peek $A" followed by "peek $B", drops the first peek and reads $B wherever $A was
        /// read later. Both registers receive the same top-of-stack value, and
        /// CanMergeLocalRegisters has checked that neither is written again.
        /// </summary>
        void TryMergeLocalRegisters()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                if (CanMergeLocalRegisters(i))
                {
                    // The old name has to be read before the removal, because the next instruction
                    // then moves into slot i and its argument becomes the new name.
                    var oldName = CodeSegment[i].Argument;
                    RemoveInstruction(i);
                    var newName = CodeSegment[i].Argument;
                    RenameArgument(i, oldName, newName);
                }
                else i++;
            }
        }

        /// <summary>
        /// Folds a constant test into the jump: "lds True" followed by "neqjump" becomes "njump",
        /// and "lds False" followed by "neqjump" becomes "cjump". This uses the same True-to-njump
        /// and False-to-cjump mapping that CompressEqJump mirrors.
        /// </summary>
        void CompressNeqJump()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanCompressNeqjump1(i))
                {
                    CodeSegment[i + 1].Name = "njump";
                    RemoveInstruction(i);
                }
                else if (CanCompressNeqjump2(i))
                {
                    CodeSegment[i + 1].Name = "cjump";
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// The mirror of CompressNeqJump for equality: "lds True" followed by "eqjump" becomes
        /// "cjump", and "lds False" followed by "eqjump" becomes "njump".
        /// </summary>
        void CompressEqJump()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanCompressEqjump1(i))
                {
                    CodeSegment[i + 1].Name = "cjump";
                    RemoveInstruction(i);
                }
                else if (CanCompressEqjump2(i))
                {
                    CodeSegment[i + 1].Name = "njump";
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Matches only offset 2, meaning the conditional jump skips just the following plain jump.
        /// Neither instruction may be a jump target, because the pair becomes one instruction.
        /// </summary>
        bool CanCompressNeqjumpJump(int i)
        {
            return CodeSegment[i].Name == "neqjump" && CodeSegment[i].Argument == "2"
                   && CodeSegment[i + 1].Name == "jump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        bool CanCompressEqjumpJump(int i)
        {
            return CodeSegment[i].Name == "eqjump" && CodeSegment[i].Argument == "2"
                   && CodeSegment[i + 1].Name == "jump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// The four Compress checks below differ only in the constant ("True" or "False") and the
        /// jump kind. Each requires that neither instruction of the pair is a jump target.
        /// </summary>
        bool CanCompressNeqjump1(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "True"
                   && CodeSegment[i + 1].Name == "neqjump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        bool CanCompressNeqjump2(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "False"
                   && CodeSegment[i + 1].Name == "neqjump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        bool CanCompressEqjump1(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "True"
                   && CodeSegment[i + 1].Name == "eqjump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        bool CanCompressEqjump2(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "False"
                   && CodeSegment[i + 1].Name == "eqjump"
                   && ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// "eq 2" followed by "njump" becomes one "neqjump". This requires that no jump enters
        /// between the comparison and the jump.
        /// </summary>
        void IntroduceNeqJump()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanConvertToNeqJump(i) && !HaveJumpTo(i + 1))
                {
                    CodeSegment[i + 1].Name = "neqjump";
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// "eq 2" followed by "cjump" becomes one "eqjump", under the same rule that nothing jumps
        /// to the second instruction.
        /// </summary>
        void IntroduceEqJump()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanConvertToEqJump(i) && !HaveJumpTo(i + 1))
                {
                    CodeSegment[i + 1].Name = "eqjump";
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Replaces "call NAME" for a fixed set of built-in names with a dedicated instruction.
        /// Conversions get argument "1" and the BCD variants carry a digit count of 6, 8 or 10.
        /// Names not listed stay calls, and GenerateByteCode resolves them through the
        /// FunctionTable. Renaming in place keeps every jump offset valid.
        /// </summary>
        void SystemCallsToAsm()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                if (CodeSegment[i].Name == "call")
                {
                    var call = CodeSegment[i].Argument;
                    switch (call)
                    {
                        case "Now":
                            CodeSegment[i].Name = "now";
                            CodeSegment[i].Argument = "";
                            break;
                        case "Rand":
                            CodeSegment[i].Name = "rand";
                            CodeSegment[i].Argument = "";
                            break;
                        // Instructions given argument "1" are encoded with a one-byte operand in
                        // GenerateByteCode. Those given "" are encoded as a bare opcode.
                        case "ToString":
                            CodeSegment[i].Name = "tostring";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToHex":
                            CodeSegment[i].Name = "tohex";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "Crc16":
                            CodeSegment[i].Name = "crc16";
                            CodeSegment[i].Argument = "";
                            break;
                        case "Crc8":
                            CodeSegment[i].Name = "crc8";
                            CodeSegment[i].Argument = "";
                            break;
                        case "Sqrt":
                            CodeSegment[i].Name = "sqrt";
                            CodeSegment[i].Argument = "";
                            break;
                        case "ToInt32":
                        case "ToInt":
                            CodeSegment[i].Name = "toint32";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToUInt32":
                            CodeSegment[i].Name = "touint32";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToByte":
                            CodeSegment[i].Name = "touint8";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToInt8":
                            CodeSegment[i].Name = "toint8";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToInt16":
                            CodeSegment[i].Name = "toint16";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToInt64":
                            CodeSegment[i].Name = "toint64";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToUInt16":
                            CodeSegment[i].Name = "touint16";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToUInt64":
                            CodeSegment[i].Name = "touint64";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToFloat":
                            CodeSegment[i].Name = "tofloat";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToDouble":
                            CodeSegment[i].Name = "todouble";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToTime":
                            CodeSegment[i].Name = "totime";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToUtc":
                            CodeSegment[i].Name = "toutc";
                            CodeSegment[i].Argument = "1";
                            break;
                        // Two call names share the "append" instruction. Note that "append 1" is
                        // also in IsDualArgumentOperation's list, but only matches there when its
                        // argument is "2".
                        case "ToByteVector":
                        case "MakeByteVector":
                            CodeSegment[i].Name = "append";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ToArray":
                            CodeSegment[i].Name = "toarray";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "DateToBcd":
                            CodeSegment[i].Name = "dtb";
                            CodeSegment[i].Argument = "";
                            break;
                        case "TimeToBcd":
                            CodeSegment[i].Name = "ttb";
                            CodeSegment[i].Argument = "";
                            break;
                        case "DateTimeToBcd":
                            CodeSegment[i].Name = "dttb";
                            CodeSegment[i].Argument = "";
                            break;
                        case "DateTimeToString":
                            CodeSegment[i].Name = "dtts";
                            CodeSegment[i].Argument = "";
                            break;
                        case "GetState":
                            CodeSegment[i].Name = "vms";
                            CodeSegment[i].Argument = "";
                            break;
                        case "GetSystemRoot":
                            CodeSegment[i].Name = "vmroot";
                            CodeSegment[i].Argument = "";
                            break;
                        case "GetBytes":
                            CodeSegment[i].Name = "tobytes";
                            CodeSegment[i].Argument = "1";
                            break;
                        case "ReadRegistryKey":
                            CodeSegment[i].Name = "rrkey";
                            CodeSegment[i].Argument = "";
                            break;
                        case "makedictionary":
                            CodeSegment[i].Name = "md";
                            CodeSegment[i].Argument = "";
                            break;
                        case "insertpair":
                            CodeSegment[i].Name = "itd";
                            CodeSegment[i].Argument = "";
                            break;
                        case "find":
                            CodeSegment[i].Name = "fid";
                            CodeSegment[i].Argument = "";
                            break;
                        case "contains":
                            CodeSegment[i].Name = "eid";
                            CodeSegment[i].Argument = "";
                            break;
                        case "MakeForwardIterator":
                            CodeSegment[i].Name = "mfi";
                            CodeSegment[i].Argument = "";
                            break;
                        case "MakeRearwardIterator":
                            CodeSegment[i].Name = "mri";
                            CodeSegment[i].Argument = "";
                            break;
                        case "Dereference":
                            CodeSegment[i].Name = "deref";
                            CodeSegment[i].Argument = "";
                            break;
                        case "Write":
                            CodeSegment[i].Name = "writekey";
                            CodeSegment[i].Argument = "";
                            break;
                        case "WriteMetaTextFile":
                            CodeSegment[i].Name = "writemetatextfile";
                            CodeSegment[i].Argument = "";
                            break;
                        // All three BCD calls become the same "tobcd" instruction, told apart only
                        // by the byte operand that GenerateByteCode emits.
                        case "ToBcd":
                            CodeSegment[i].Name = "tobcd";
                            CodeSegment[i].Argument = "6";
                            break;
                        case "ToBcd8":
                            CodeSegment[i].Name = "tobcd";
                            CodeSegment[i].Argument = "8";
                            break;
                        case "ToBcd10":
                            CodeSegment[i].Name = "tobcd";
                            CodeSegment[i].Argument = "10";
                            break;
                        default:
                            break;
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// A negative jump argument means a backward jump, the only way this offset form expresses
        /// a loop. Any such jump counts as a cycle.
        /// </summary>
        bool HasCycles()
        {
            for (var i = 0; i < CodeSegment.Count; i++)
            {
                if (IsJump(CodeSegment[i]) && CodeSegment[i].Argument.StartsWith("-"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Scans for a block that ends with "end" and is immediately repeated. It removes the first
        /// copy and keeps the second, so jumps into the removed copy land on the same position,
        /// which is now the start of the surviving copy.
        /// </summary>
        void RemoveDuplicateCode()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                int count;

                if (CanRemoveDuplicateCode(i, out count))
                {
                    // remove duplicate code
                    while (count > 0)
                    {
                        RemoveInstruction(i);
                        count--;
                    }
                }

                i++;
            }
        }

        /// <summary>
        /// Returns true when the block from i through the next "end" is immediately repeated; x
        /// receives the block length, including the "end". For example, with i=3 and "end" at 5,
        /// x=3, and positions 6 to 8 must match 3 to 5 by name and argument. With no "end" ahead,
        /// the block would run past the list, so the check fails.
        /// </summary>
        bool CanRemoveDuplicateCode(int i, out int x)
        {
            var start = i;
            while (i < CodeSegment.Count && CodeSegment[i].Name != "end")
                i++;
            // Steps past the "end" so the block includes it, and i now points at the first
            // instruction of the candidate copy.
            i++;
            x = i - start;

            var count = x;
            // count only reaches zero if all x following instructions match, and the index bound
            // stops a copy that would run past the list.
            while (i < CodeSegment.Count && count > 0
                && CodeSegment[i].Name == CodeSegment[i - x].Name
                && CodeSegment[i].Argument == CodeSegment[i - x].Argument)
            {
                i++;
                count--;
            }
            return count == 0;
        }

        /// <summary>
        /// For "peek $R" followed by "pop #G" or "peek #G", drops the local register and reads the
        /// global wherever $R was read later. Both hold the same value and neither is written
        /// again.
        /// </summary>
        void TryUseGlobalRegisters()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanSwitchToGlobalRegister(i) || CanSwitchToGlobalRegister2(i))
                {
                    var oldName = CodeSegment[i].Argument;
                    RemoveInstruction(i);
                    var newName = CodeSegment[i].Argument;
                    RenameArgument(i, oldName, newName);
                }
                else i++;
        }

        /// <summary>
        /// Replaces exact matches of oldName from start onward. A combined "mov" argument or any
        /// other text containing the name is not changed.
        /// </summary>
        void RenameArgument(int start, string oldName, string newName)
        {
            for (var i = start; i < CodeSegment.Count - 1; i++)
            {
                if (CodeSegment[i].Argument == oldName)
                {
                    CodeSegment[i].Argument = newName;
                }
            }
        }

        /// <summary>
        /// Neither name may be written again (checked by IsReadOnlyUsage), and neither instruction
        /// may be a jump target. Otherwise $R and #G could diverge and the renaming would read the
        /// wrong value.
        /// </summary>
        bool CanSwitchToGlobalRegister(int i)
        {
            return CodeSegment[i].Name == "peek" && IsRegister(CodeSegment[i].Argument)
                && CodeSegment[i + 1].Name == "pop" && IsGlobal(CodeSegment[i + 1].Argument)
                && IsReadOnlyUsage(i + 2, CodeSegment[i].Argument)
                && IsReadOnlyUsage(i + 2, CodeSegment[i + 1].Argument)
                && ThereIsNoJumpTo(i + 1)
                && ThereIsNoJumpTo(i);
        }

        /// <summary>
        /// Same rule as CanSwitchToGlobalRegister, for a global that is set with peek rather than
        /// pop.
        /// </summary>
        bool CanSwitchToGlobalRegister2(int i)
        {
            return CodeSegment[i].Name == "peek" && IsRegister(CodeSegment[i].Argument)
                && CodeSegment[i + 1].Name == "peek" && IsGlobal(CodeSegment[i + 1].Argument)
                && IsReadOnlyUsage(i + 2, CodeSegment[i].Argument)
                && IsReadOnlyUsage(i + 2, CodeSegment[i + 1].Argument)
                && ThereIsNoJumpTo(i + 1)
                && ThereIsNoJumpTo(i);
        }

        /// <summary>
        /// Same rule again, with two local registers. The second register takes over all later
        /// reads.
        /// </summary>
        bool CanMergeLocalRegisters(int i)
        {
            return CodeSegment[i].Name == "peek" && IsRegister(CodeSegment[i].Argument)
                   && CodeSegment[i + 1].Name == "peek" && IsRegister(CodeSegment[i + 1].Argument)
                   && IsReadOnlyUsage(i + 2, CodeSegment[i].Argument)
                   && IsReadOnlyUsage(i + 2, CodeSegment[i + 1].Argument)
                   && ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i);
        }

        /// <summary>
        /// True when, from start to the end of the list, the name is never a get2g, pop or peek
        /// operand (the instructions here that store into it). Any backward jump makes it false,
        /// because a loop could reach earlier writes again.
        /// </summary>
        bool IsReadOnlyUsage(int start, string argument)
        {
            for (var i = start; i < CodeSegment.Count; i++)
            {
                // A loop makes "later in the list" unreliable, so the check gives up at the first
                // backward jump.
                if (IsJump(CodeSegment[i]) && CodeSegment[i].Argument.StartsWith("-")) return false;
                if (CodeSegment[i].Argument == argument)
                {
                    switch (CodeSegment[i].Name)
                    {
                        case "get2g":
                        case "pop":
                        case "peek":
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reports any later appearance of the name in an argument, whether read or written. This
        /// is stricter than IsReadOnlyUsage and is used where the register must be completely dead.
        /// </summary>
        bool IsRegisterUsed(int start, string argument)
        {
            for (var i = start; i < CodeSegment.Count; i++)
                if (CodeSegment[i].Argument == argument)
                    return true;
            return false;
        }

        /// <summary>
        /// Resolves njumps whose condition is a literal just loaded. "lds False" followed by
        /// "njump" always jumps, so it becomes a plain jump. "lds True" followed by "njump" never
        /// jumps, so both are removed. The njump must not be a jump target, because the lds would
        /// then be skipped on that path.
        /// </summary>
        void PredictJumps()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                // Renaming the njump and removing the lds keeps the jump's target, since
                // RemoveInstruction adjusts the offset for the shift.
                if (IsDirectJump(i))
                {
                    CodeSegment[i + 1].Name = "jump";
                    RemoveInstruction(i);
                }
                else if (IsNeverFiredJump(i))
                {
                    // Both instructions are removed right after, so the nop names are never
                    // encoded.
                    CodeSegment[i].Name = "nop";
                    CodeSegment[i + 1].Name = "nop";
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                }
                else i++;
            }
        }

        /// <summary>
        /// A constant True never fires the njump, as also assumed by Load's removal of "push true"
        /// followed by "njump".
        /// </summary>
        bool IsNeverFiredJump(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "True"
                                                && CodeSegment[i + 1].Name == "njump"
                                                && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// Returns false if any jump in the list targets position i, where jump x targets x +
        /// argument. For example, a jump at 10 with argument -4 targets 6. Every jump argument must
        /// already be a number, or Int32.Parse throws.
        /// </summary>
        bool ThereIsNoJumpTo(int i)
        {
            var x = CodeSegment.Count;
            while (x > 0)
            {
                x--;
                if (IsJump(CodeSegment[x]))
                {
                    var y = Int32.Parse(CodeSegment[x].Argument);
                    // Comparing the offset with i - x avoids computing x + y for every jump; it is
                    // the same test.
                    if (y == i - x) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A constant False always fires the njump, so the condition can be dropped.
        /// </summary>
        bool IsDirectJump(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "False"
                                                && CodeSegment[i + 1].Name == "njump"
                                                && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// Points a plain jump whose target is another plain jump straight at that second jump's
        /// target. For example, a jump at 10 with argument 3 hits a jump at 13 with argument -5, so
        /// it becomes -2 and targets 8. Each jump is visited once, so a chain is shortened by only
        /// one step per jump.
        /// </summary>
        void RemoveJumpToJumps()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                if (CodeSegment[i].Name == "jump")
                {
                    var count = Int32.Parse(CodeSegment[i].Argument);
                    if (CodeSegment[i + count].Name == "jump")
                    {
                        // Offsets add up because both are relative: 10 + 3 = 13, and 13 + (-5) =
                        // 8, which equals 10 + (-2).
                        CodeSegment[i].Argument = (count + Int32.Parse(CodeSegment[i + count].Argument)).ToString();
                    }
                }
                i++;
            }
        }

        /// <summary>
        /// Merges "message" immediately followed by "send" into one "transmit" that keeps the
        /// message's argument. GenerateByteCode encodes transmit with the same Int32 operand as
        /// message.
        /// </summary>
        void IntroduceTransmit()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanInsertTransmit(i))
                {
                    CodeSegment[i].Name = "transmit";
                    // i is moved to the send so that RemoveInstruction deletes the send, and the
                    // next check starts after the new transmit.
                    i++;
                    RemoveInstruction(i);
                }
                else i++;
        }

        bool CanInsertTransmit(int i)
        {
            return CodeSegment[i].Name == "message" && CodeSegment[i + 1].Name == "send";
        }

        /// <summary>
        /// Folds "lds S1", "lds S2", "add N" into "lds S1S2", "add N-1" when both literals are
        /// strings. For example, "add 2" becomes "add 1". Returns whether anything was folded, so
        /// Optimize repeats it until a sweep finds nothing.
        /// </summary>
        bool OptimizeAdd()
        {
            var result = false;

            var i = 0;
            while (i < CodeSegment.Count - 2)
                if (CanMergeConcat(i))
                {
                    // The merged literal replaces the first lds. i then moves on so the second lds
                    // is removed and the add moves into slot i.
                    CodeSegment[i].Argument = StaticConcat(CodeSegment[i].Argument, CodeSegment[i + 1].Argument);
                    i++;
                    RemoveInstruction(i);
                    // The add now has one fewer operand on the stack, so its count goes down by
                    // one.
                    CodeSegment[i].Argument = StaticDec(CodeSegment[i].Argument);
                    result = true;
                }
                else i++;

            return result;
        }

        /// <summary>
        /// Both operands must be string literals according to MetaText.IsString. Other constants
        /// are left alone, because add may mean something other than concatenation for them.
        /// </summary>
        bool CanMergeConcat(int i)
        {
            return CodeSegment[i].Name == "lds" && MetaText.IsString(CodeSegment[i].Argument)
                   && CodeSegment[i + 1].Name == "lds" && MetaText.IsString(CodeSegment[i + 1].Argument)
                   && CodeSegment[i + 2].Name == "add";
        }

        /// <summary>
        /// Each literal is passed through MetaText.UnwindString and the two results are joined
        /// inside a new pair of double quotes.
        /// </summary>
        static string StaticConcat(string s1, string s2)
        {
            return "\"" + MetaText.UnwindString(s1) + MetaText.UnwindString(s2) + "\"";
        }

        /// <summary>
        /// The argument must be a decimal integer; Int32.Parse throws otherwise.
        /// </summary>
        static string StaticDec(string argument)
        {
            return (Int32.Parse(argument) - 1).ToString();
        }

        /// <summary>
        /// Folds "get" (with no argument), "push X", "eq 2" into "check X", where X is a register
        /// or global. GenerateByteCode picks the check opcode from the kind of X.
        /// </summary>
        void IntroduceCheck()
        {
            var i = 0;
            while (i < CodeSegment.Count - 2)
                if (CanInsertCheck(i))
                {
                    // After the get is removed, the push is at i. It is renamed, and then i moves
                    // on so that the eq, now at i, is removed.
                    RemoveInstruction(i); // get
                    CodeSegment[i].Name = "check";
                    i++;
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// The get must have an empty argument and eq must compare exactly two values. Other
        /// arities do not match this shape.
        /// </summary>
        bool CanInsertCheck(int i)
        {
            return CodeSegment[i].Name == "get" && CodeSegment[i].Argument == ""
                && CodeSegment[i + 1].Name == "push" && (IsGlobal(CodeSegment[i + 1].Argument) || IsRegister(CodeSegment[i + 1].Argument))
                && CodeSegment[i + 2].Name == "eq" && CodeSegment[i + 2].Argument == "2";
        }

        /// <summary>
        /// Removes "lds True" directly followed by "eq 2", leaving the value that was being
        /// compared on the stack. Nothing checks for jumps into the eq.
        /// </summary>
        void RemoveRedundantComparisions()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanRemoveComparision(i))
                {
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                }
                else i++;
        }

        bool CanRemoveComparision(int i)
        {
            return CodeSegment[i].Name == "lds" && CodeSegment[i].Argument == "True"
                   && CodeSegment[i + 1].Name == "eq" && CodeSegment[i + 1].Argument == "2";
        }

        /// <summary>
        /// Folds "get" followed by "pop #G" into "get2g #G", when no jump targets the pop.
        /// </summary>
        void IntroduceGet2Global()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanConvertToGet2Global(i) && !HaveJumpTo(i + 1))
                {
                    CodeSegment[i].Name = "get2g";
                    // The pop's global name is copied before the pop is removed.
                    CodeSegment[i].Argument = CodeSegment[i + 1].Argument;
                    i++;
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Same test as ThereIsNoJumpTo but with the result inverted. It uses TryParse, so a jump
        /// whose argument is not a number is skipped instead of throwing.
        /// </summary>
        bool HaveJumpTo(int index)
        {
            for (var i = 0; i < CodeSegment.Count; i++)
            {
                if (IsJump(CodeSegment[i]))
                {
                    int n;
                    if (Int32.TryParse(CodeSegment[i].Argument, out n))
                    {
                        if (index == i + n) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// "pop X" followed by "push X" becomes "peek X": the value is stored in X and also left on
        /// the stack. "push A", "pop B", "push A" keeps the first push and turns the pop into "peek
        /// B", dropping the second push. Either way the stack and the stored value end up the same.
        /// </summary>
        void IntroducePeek()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (CanConvertToPeek(i) && !HaveJumpTo(i + 1))
                {
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                }
                else if (CanConvertToPeek2(i) && !HaveJumpTo(i + 1) && !HaveJumpTo(i + 2))
                {
                    // Skips the first push, renames the pop, then removes the duplicate push that
                    // has just moved up.
                    i++;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Checks the length explicitly because the loop condition only guarantees that i+1 exists.
        /// </summary>
        bool CanConvertToPeek2(int i)
        {
            return CodeSegment.Count > i + 2
                   && CodeSegment[i].Name == "push" && CodeSegment[i + 1].Name == "pop"
                   && CodeSegment[i + 2].Name == "push"
                   && CodeSegment[i].Argument == CodeSegment[i + 2].Argument;
        }

        /// <summary>
        /// Folds "lds K", "get", "lds K", "set", with the same constant K both times, into one
        /// "argcopy K". The first lds is renamed and the next three instructions are removed.
        /// </summary>
        void IntroduceArgCopy()
        {
            var i = 0;
            while (i < CodeSegment.Count - 3)
                if (CanConvertToArgCopy(i))
                {
                    CodeSegment[i].Name = "argcopy";
                    i++;
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Folds "lds K" followed by "set" into "argset K". GenerateByteCode stores K in the
        /// FunctionTable the same way it does for lds.
        /// </summary>
        void IntroduceArgSet()
        {
            var i = 0;
            while (i < CodeSegment.Count - 2)
                if (CanConvertToArgSet(i))
                {
                    CodeSegment[i].Name = "argset";
                    i++;
                    RemoveInstruction(i);
                }
                else i++;
        }

        /// <summary>
        /// Both loads must carry the same constant text. Otherwise the get and set would refer to
        /// different keys.
        /// </summary>
        bool CanConvertToArgCopy(int start)
        {
            return CodeSegment[start].Name == "lds"
                   && CodeSegment[start + 1].Name == "get"
                   && CodeSegment[start + 2].Name == "lds"
                   && CodeSegment[start + 3].Name == "set"
                   && CodeSegment[start].Argument == CodeSegment[start + 2].Argument;
        }

        bool CanConvertToArgSet(int start)
        {
            return CodeSegment[start].Name == "lds"
                   && CodeSegment[start + 1].Name == "set";
        }

        /// <summary>
        /// Only registers and globals qualify. For a constant, pop and push do not mean storing and
        /// reloading a variable.
        /// </summary>
        bool CanConvertToPeek(int start)
        {
            return CodeSegment[start].Name == "pop" && CodeSegment[start + 1].Name == "push"
                   && CodeSegment[start].Argument == CodeSegment[start + 1].Argument
                   && (IsGlobal(CodeSegment[start].Argument) || IsRegister(CodeSegment[start].Argument));
        }

        /// <summary>
        /// Only a two-operand comparison feeds the combined compare-and-jump.
        /// </summary>
        bool CanConvertToNeqJump(int start)
        {
            return CodeSegment[start].Name == "eq" && CodeSegment[start + 1].Name == "njump" &&
                   CodeSegment[start].Argument == "2";
        }

        bool CanConvertToEqJump(int start)
        {
            return CodeSegment[start].Name == "eq" && CodeSegment[start + 1].Name == "cjump" &&
                CodeSegment[start].Argument == "2";
        }

        /// <summary>
        /// The pop target must be a global, since get2g is encoded with a global's number.
        /// </summary>
        bool CanConvertToGet2Global(int start)
        {
            return CodeSegment[start].Name == "get" && CodeSegment[start + 1].Name == "pop" &&
                   IsGlobal(CodeSegment[start + 1].Argument);
        }

        /// <summary>
        /// Turns "pop $R" into "throw 1" when $R is never mentioned again.
        /// RemoveRedundantStackOperations then treats such a throw as the discard of a pushed value
        /// and can drop both.
        /// </summary>
        void ReplacePopWithThrow()
        {
            for (int i = 0; i < CodeSegment.Count; i++)
            {
                var item = CodeSegment[i];
                if (item.Name == "pop" && IsRegister(item.Argument) && NotUsedFurther(CodeSegment, item.Argument, i + 1))
                {
                    item.Argument = "1";
                    item.Name = "throw";
                }
            }
        }

        /// <summary>
        /// True when the pattern does not appear as any later argument and no backward jump lies
        /// ahead. Static, so it works on any list passed in.
        /// </summary>
        static bool NotUsedFurther(List<AsmInstruction> codeSegment, string pattern, int start)
        {
            for (int i = start; i < codeSegment.Count; i++)
            {
                if (codeSegment[i].Argument == pattern)
                    return false;

                // A backward jump could re-run earlier reads, so the answer cannot be decided from
                // the remaining list.
                if (IsJump(codeSegment[i]) && codeSegment[i].Argument.StartsWith("-"))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Joins adjacent "add"/"add" or "mul"/"mul" into one instruction with the combined operand
        /// count, and folds "not" followed by "njump" into "cjump". Returns whether anything
        /// changed, so Optimize repeats it.
        /// </summary>
        bool MergeOperations()
        {
            var result = false;

            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (DetectRedundantOperationSplit(i) && !HaveJumpTo(i + 1))
                {
                    var op1 = Int32.Parse(CodeSegment[i].Argument);
                    // Two n-ary operations in a row share one intermediate result, so the counts
                    // add up and lose one. For example, add 2 then add 2 becomes add 3.
                    CodeSegment[i + 1].Argument = (op1 + Int32.Parse(CodeSegment[i + 1].Argument) - 1).ToString();
                    RemoveInstruction(i);

                    result = true;
                }
                else if (CanInvertJumpType(i) && !HaveJumpTo(i + 1))
                {
                    // Dropping the negation reverses the jump's sense, so njump becomes cjump.
                    RemoveInstruction(i);
                    CodeSegment[i].Name = "cjump";
                    result = true;
                }
                else
                {
                    i++;
                }

            return result;
        }

        bool CanInvertJumpType(int i)
        {
            return CodeSegment[i].Name == "not" && CodeSegment[i + 1].Name == "njump";
        }

        /// <summary>
        /// Only same-kind pairs are merged. Either argument must be an integer for the addition in
        /// MergeOperations.
        /// </summary>
        bool DetectRedundantOperationSplit(int i)
        {
            if (CodeSegment[i].Name == "add" && CodeSegment[i + 1].Name == "add") return true;
            if (CodeSegment[i].Name == "mul" && CodeSegment[i + 1].Name == "mul") return true;
            return false;
        }

        /// <summary>
        /// Converts every jump argument from an instruction count into a byte distance measured
        /// from the end of the jump instruction. After this call the offsets are bytes, so the
        /// instruction-based passes above no longer apply.
        /// </summary>
        public void RecalcJumpsInBytes()
        {
            for (var i = 0; i < CodeSegment.Count; i++)
            {
                if (IsJump(CodeSegment[i]))
                {
                    var jmp = Int32.Parse(CodeSegment[i].Argument);
                    // Forward example: a jump at 4 with argument 3 targets 7. This sums the sizes
                    // of instructions 5 and 6, the bytes between the end of the jump and the
                    // target. Otherwise (including 0), the sum runs backwards from the jump itself
                    // down to the target and is returned as a negative number.
                    if (jmp > 0)
                        CodeSegment[i].Argument = MeasureInstructions(i + 1, jmp - 1).ToString();
                    else
                        CodeSegment[i].Argument = MeasureInstructions(i, jmp - 1).ToString();
                }
            }
        }

        /// <summary>
        /// A non-negative count sums count sizes upwards from start. A negative count sums from
        /// start down to start+count+1 and returns the negated total. For example, start 10 and
        /// count -4 sums positions 10, 9, 8 and 7.
        /// </summary>
        int MeasureInstructions(int start, int count)
        {
            var result = 0;
            if (count >= 0)
            {
                for (var i = start; i < start + count; i++)
                    result += CodeSegment[i].GetInstructionSize();
                return result;
            }

            // Includes the instruction at start, which is the jump itself, so a backward distance
            // also covers the jump's own bytes.
            for (var i = start; i > start + count; i--)
                result += CodeSegment[i].GetInstructionSize();
            return result * -1;
        }

        /// <summary>
        /// Replaces a plain jump whose target is a "return" or "end" with a copy of that
        /// instruction. This avoids the jump at run time, and the length of the list does not
        /// change.
        /// </summary>
        void RemoveJumpToReturn()
        {
            var i = 0;
            while (i < CodeSegment.Count - 1)
            {
                if (IsJumpToReturn(i))
                {
                    CodeSegment[i].Name = "return";
                    CodeSegment[i].Argument = "";
                }

                if (IsJumpToEnd(i))
                {
                    CodeSegment[i].Name = "end";
                    CodeSegment[i].Argument = "";
                }

                i++;
            }
        }

        /// <summary>
        /// Relies on the target index being inside the list; i + x is used directly as an index.
        /// </summary>
        bool IsJumpToReturn(int i)
        {
            if (CodeSegment[i].Name != "jump") return false;
            var x = Int32.Parse(CodeSegment[i].Argument);
            return CodeSegment[i + x].Name == "return";
        }

        bool IsJumpToEnd(int i)
        {
            if (CodeSegment[i].Name != "jump") return false;
            var x = Int32.Parse(CodeSegment[i].Argument);
            return CodeSegment[i + x].Name == "end";
        }

        /// <summary>
        /// Expects the function to start with "local N", which reserves N registers. If no register
        /// is referenced, the allocation is removed. If fewer than N are referenced, the allocation
        /// shrinks and the used registers are renumbered densely from $00. The list must not be
        /// empty, since element 0 is read.
        /// </summary>
        void RemoveRedundantAllocations()
        {
            if (CodeSegment[0].Name == "local")
            {
                var realSize = Int32.Parse(CodeSegment[0].Argument);
                // Collects the distinct register names that appear as arguments anywhere in the
                // function.
                var used = DetectUsedRegisters();
                if (used.Count == 0)
                {
                    RemoveInstruction(0);
                }
                else if (used.Count < realSize)
                {
                    // Example: "local 4" with only $01 and $03 in use becomes "local 2". The two
                    // names are then mapped to $00 and $01 in the HashSet's enumeration order.
                    CodeSegment[0].Argument = used.Count.ToString();
                    var dict = new Dictionary<string, string>();
                    var i = 0;
                    foreach (var item in used)
                    {
                        // Two-digit zero padding produces names like "$00" and "$07". IsRegister
                        // accepts these because the part after the $ parses as an integer.
                        dict[item] = "$" + i.ToString().PadLeft(2, '0');
                        i++;
                    }
                    foreach (var item in CodeSegment)
                    {
                        string newArgument;
                        if (dict.TryGetValue(item.Argument, out newArgument))
                        {
                            item.Argument = newArgument;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only whole-argument matches count. A register inside a combined "mov" argument is not
        /// seen, which is why Optimize runs mov folding later.
        /// </summary>
        HashSet<string> DetectUsedRegisters()
        {
            var result = new HashSet<string>();
            foreach (var instruction in CodeSegment)
            {
                if (IsRegister(instruction.Argument))
                {
                    result.Add(instruction.Argument);
                }
            }
            return result;
        }

        /// <summary>
        /// A register is "$" followed by an integer, such as "$03". "$x" or a bare "$" does not
        /// qualify.
        /// </summary>
        public static bool IsRegister(string p)
        {
            int x;
            return p.StartsWith("$") && Int32.TryParse(p.Substring(1), out x);
        }

        /// <summary>
        /// A global uses the same shape with "#", such as "#12".
        /// </summary>
        public static bool IsGlobal(string p)
        {
            int x;
            return p.StartsWith("#") && Int32.TryParse(p.Substring(1), out x);
        }

        /// <summary>
        /// Applies the first stack pattern that matches at each position, in the order listed, and
        /// rewrites it to an equivalent shorter sequence. Returns true if any rewrite happened, so
        /// callers repeat until no more matches are found.
        /// </summary>
        bool RemoveRedundantStackOperations()
        {
            var result = false;

            var i = 0;
            while (i < CodeSegment.Count - 1)
                if (DetectRedundantPushThrow(i))
                {
                    // A pushed value that is immediately discarded by throw leaves the stack
                    // unchanged, so both instructions go.
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantPushPop(i))
                {
                    // "pop R" followed by "push R" leaves the stack unchanged. The detector has
                    // checked that R is mentioned nowhere else, so the stored copy is never read.
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantPushPop2(i))
                {
                    // "pop A", "pop B", "push B", "push A" restores the stack exactly, and neither
                    // register is mentioned afterwards, so all four instructions go.
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantPeek(i) || DetectRedundantPeek2(i))
                {
                    // A peek into a register that is never read again does nothing visible, and
                    // the same is true of a second identical peek.
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType1(i))
                {
                    // Given stack [r, t, o], the pattern pops all three, pushes t and o, applies
                    // the two-operand operation, stores the result in s, and pushes r back. The
                    // shortened code keeps only the operation and the pop into s: applied directly
                    // to [r, t, o] it gives the same stack [r] and the same s.
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    // After the five removals, i is the operation and i+1 is the pop into s, so
                    // i+2 is the "push r" that is removed.
                    i += 2;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType2(i))
                {
                    // With [t, o] on the stack, the original code pops o and t, pushes one value
                    // X, stores it into p, and pushes t and o back. The rewrite leaves [t, o] in
                    // place, pushes and pops X, then peeks o so that the register o still ends up
                    // holding the top.
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    // After the two pops are removed, i+2 is "push t", which is removed, and the
                    // "push o" that moves into its slot becomes "peek o".
                    i += 2;
                    RemoveInstruction(i);
                    CodeSegment[i].Name = "peek";
                    result = true;
                }
                else if (DetectRedundantStackOperationType3(i))
                {
                    // "pop A", "push B", "pop C", "push A" becomes "peek A", "push B", "pop C". A
                    // keeps the top value on the stack instead of re-pushing it, which only works
                    // when C is a different name from A.
                    CodeSegment[i].Name = "peek";
                    i += 3;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType4(i))
                {
                    // "lds K", "pop P", "lds K" becomes "lds K", "peek P". P gets K and K stays on
                    // the stack.
                    i++;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType5(i))
                {
                    // Type5 to Type8 have the same shape with one to four peeks between the lds
                    // and the pop. Each time the pop becomes a peek and the repeated lds is
                    // removed.
                    i += 2;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType6(i))
                {
                    i += 3;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType7(i))
                {
                    i += 4;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType8(i))
                {
                    i += 5;
                    CodeSegment[i].Name = "peek";
                    i++;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType9(i))
                {
                    // "lds A", "pop P", "lds B", "pop Q", "lds A" is reordered to "lds B", "pop
                    // Q", "lds A", "peek P". Q gets B, P gets A, and A is left on the stack, using
                    // one instruction fewer.
                    CodeSegment[i].Argument = CodeSegment[i + 2].Argument;
                    var temp = CodeSegment[i + 1].Argument;
                    CodeSegment[i + 1].Argument = CodeSegment[i + 3].Argument;
                    CodeSegment[i + 2].Argument = CodeSegment[i + 4].Argument;
                    CodeSegment[i + 3].Name = "peek";
                    CodeSegment[i + 3].Argument = temp;
                    i += 4;
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantStackOperationType10(i))
                {
                    // In "pop/peek X", "push X", "pop Y", "pop Y", the first pop into Y is
                    // overwritten by the second. With the push gone, the remaining pop reads the
                    // value the second pop would have read.
                    i++;
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantLocalRegister2(i))
                {
                    // "peek $R", "push $R", "pop #G" becomes "peek #G". #G gets the same top
                    // value, and $R is not used again.
                    CodeSegment[i].Argument = CodeSegment[i + 2].Argument;
                    i++;
                    RemoveInstruction(i);
                    RemoveInstruction(i);
                    result = true;
                }
                else if (DetectRedundantLocalRegister(i))
                {
                    // The register and global hold the same value after "push $R" and "pop #G".
                    // Later reads of the register are redirected to the global, and the push/pop
                    // pair stays. This rewrite does not set result.
                    var toRemove = CodeSegment[i].Argument; // $00
                    var toStay = CodeSegment[i + 1].Argument; // $01
                    i++;

                    // Renames every later occurrence of the register by exact argument match. The
                    // detector has already checked that neither name is written again.
                    for (var y = i + 1; y < CodeSegment.Count; y++)
                    {
                        if (CodeSegment[y].Argument == toRemove)
                        {
                            CodeSegment[y].Argument = toStay;
                        }
                    }
                }
                else i++;

            return result;
        }

        /// <summary>
        /// Besides the pattern, the three instructions after the first must not be jump targets. A
        /// jump landing in the middle would see a different stack.
        /// </summary>
        bool DetectRedundantStackOperationType10(int i)
        {
            if (CodeSegment[i].Name == "peek" || CodeSegment[i].Name == "pop")
                if (CodeSegment[i + 1].Name == "push" && CodeSegment[i + 2].Name == "pop" && CodeSegment[i + 3].Name == "pop" &&
                    CodeSegment[i].Argument == CodeSegment[i + 1].Argument && CodeSegment[i + 2].Argument == CodeSegment[i + 3].Argument)
                    return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3);
            return false;
        }

        /// <summary>
        /// Only the first and last lds must carry the same constant. The pop targets are taken as
        /// they are.
        /// </summary>
        bool DetectRedundantStackOperationType9(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "pop" && CodeSegment[i + 2].Name == "lds" &&
                CodeSegment[i + 3].Name == "pop" && CodeSegment[i + 4].Name == "lds" && CodeSegment[i].Argument == CodeSegment[i + 4].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4);
            return false;
        }

        /// <summary>
        /// The constant must be identical at both ends. The peeks in between only copy the top
        /// value, so the constant is still on top when the pop runs.
        /// </summary>
        bool DetectRedundantStackOperationType8(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "peek" && CodeSegment[i + 2].Name == "peek" &&
                CodeSegment[i + 3].Name == "peek" && CodeSegment[i + 4].Name == "peek" && CodeSegment[i + 5].Name == "pop" &&
                CodeSegment[i + 6].Name == "lds" && CodeSegment[i].Argument == CodeSegment[i + 6].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4)
                    && ThereIsNoJumpTo(i + 5) && ThereIsNoJumpTo(i + 6);
            return false;
        }

        bool DetectRedundantStackOperationType7(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "peek" && CodeSegment[i + 2].Name == "peek" &&
                CodeSegment[i + 3].Name == "peek" && CodeSegment[i + 4].Name == "pop" && CodeSegment[i + 5].Name == "lds" &&
                CodeSegment[i].Argument == CodeSegment[i + 5].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4) && ThereIsNoJumpTo(i + 5);
            return false;
        }

        bool DetectRedundantStackOperationType6(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "peek" && CodeSegment[i + 2].Name == "peek" &&
                CodeSegment[i + 3].Name == "pop" && CodeSegment[i + 4].Name == "lds" &&
                CodeSegment[i].Argument == CodeSegment[i + 4].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4);
            return false;
        }

        /// <summary>
        /// The shortest of the lds/peek/pop/lds family. The reload is redundant because pop could
        /// have been a peek.
        /// </summary>
        bool DetectRedundantStackOperationType5(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "peek" && CodeSegment[i + 2].Name == "pop" &&
                CodeSegment[i + 3].Name == "lds" && CodeSegment[i].Argument == CodeSegment[i + 3].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3);
            return false;
        }

        /// <summary>
        /// Like Type5 without the intermediate peek.
        /// </summary>
        bool DetectRedundantStackOperationType4(int i)
        {
            if (CodeSegment[i].Name == "lds" && CodeSegment[i + 1].Name == "pop" && CodeSegment[i + 2].Name == "lds" &&
                CodeSegment[i].Argument == CodeSegment[i + 2].Argument)
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2);
            return false;
        }

        /// <summary>
        /// The last push must reload the register that the first pop wrote, and the middle pop must
        /// write a different name. Otherwise the original code would push a different value at the
        /// end.
        /// </summary>
        bool DetectRedundantStackOperationType3(int i)
        {
            if (CodeSegment[i].Name == "pop" && CodeSegment[i + 1].Name == "push" && CodeSegment[i + 2].Name == "pop" &&
                CodeSegment[i + 3].Name == "push")
                if (CodeSegment[i].Argument == CodeSegment[i + 3].Argument && CodeSegment[i].Argument != CodeSegment[i + 2].Argument)
                    return ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3);
            return false;
        }

        /// <summary>
        /// Requires register operands for both pops, a push-like instruction that does not read the
        /// stack, then pop, push t, push o. The register t must be dead afterwards.
        /// </summary>
        bool DetectRedundantStackOperationType2(int i)
        {
            if (CodeSegment[i].Name == "pop" && CodeSegment[i + 1].Name == "pop")
            {
                var oldTop = CodeSegment[i].Argument;
                var top = CodeSegment[i + 1].Argument;
                if (!IsRegister(oldTop) || !IsRegister(top)) return false;
                // The middle instruction must only add one value without consuming any. Otherwise
                // the restored [t, o] would be read by it.
                if (!IsNonReadingStackOperation(CodeSegment[i + 2])) return false;
                if (CodeSegment[i + 3].Name != "pop") return false;
                if (CodeSegment[i + 4].Name != "push") return false;
                if (CodeSegment[i + 5].Name != "push") return false;
                if (CodeSegment[i + 4].Argument != top || CodeSegment[i + 5].Argument != oldTop) return false;
                // t is dropped by the rewrite and o is kept through the final peek. So only t
                // needs to be unused afterwards.
                if (IsRegisterUsed(i + 6, top)) return false;

                return ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2)
                    && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4) && ThereIsNoJumpTo(i + 5);
            }
            return false;
        }

        /// <summary>
        /// A plain push, or "toarray 0", places a new value without reading any existing stack
        /// entries.
        /// </summary>
        static bool IsNonReadingStackOperation(AsmInstruction op)
        {
            switch (op.Name)
            {
                case "toarray":
                    return op.Argument == "0";
                case "push":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Matches the eight-instruction shape described where it is rewritten. All three registers
        /// must be dead afterwards, and none of the eight positions may be a jump target.
        /// </summary>
        bool DetectRedundantStackOperationType1(int i)
        {
            if (CodeSegment[i].Name == "pop" && CodeSegment[i + 1].Name == "pop" && CodeSegment[i + 2].Name == "pop")
            {
                var oldTop = CodeSegment[i].Argument;
                var top = CodeSegment[i + 1].Argument;
                var result = CodeSegment[i + 2].Argument;
                if (!IsRegister(oldTop) || !IsRegister(top) || !IsRegister(result)) return false;
                if (CodeSegment[i + 3].Name != "push") return false;
                if (CodeSegment[i + 4].Name != "push") return false;
                if (CodeSegment[i + 3].Argument != top || CodeSegment[i + 4].Argument != oldTop) return false;
                if (!IsDualArgumentOperation(CodeSegment[i + 5])) return false;
                if (CodeSegment[i + 6].Name != "pop") return false;
                // The result register must differ from the operation's destination, because it is
                // pushed back last.
                if (CodeSegment[i + 6].Argument == result) return false;
                if (CodeSegment[i + 7].Name != "push" || CodeSegment[i + 7].Argument != result) return false;
                // The rewrite removes the stores into o, t and r, so any later read of them would
                // see stale values.
                if (IsRegisterUsed(i + 8, oldTop)) return false;
                if (IsRegisterUsed(i + 8, top)) return false;
                if (IsRegisterUsed(i + 8, result)) return false;

                return ThereIsNoJumpTo(i) && ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2)
                    && ThereIsNoJumpTo(i + 3) && ThereIsNoJumpTo(i + 4) && ThereIsNoJumpTo(i + 5)
                    && ThereIsNoJumpTo(i + 6) && ThereIsNoJumpTo(i + 7);
            }
            return false;
        }

        /// <summary>
        /// Lists the operations that, with argument "2", take exactly two stack values and leave
        /// one. Type1 relies on that stack effect.
        /// </summary>
        static bool IsDualArgumentOperation(AsmInstruction op)
        {
            switch (op.Name)
            {
                case "add":
                case "sub":
                case "mul":
                case "div":
                case "mod":
                case "eq":
                case "and":
                case "append":
                case "xor":
                case "or":
                case "toarray":
                    return op.Argument == "2";
            }
            return false;
        }

        /// <summary>
        /// Matches "push $R" followed by "pop #G", where neither name is written later by pop or
        /// peek. It also requires no jump anywhere before i, so the register and global are known
        /// to be equal at every later point.
        /// </summary>
        bool DetectRedundantLocalRegister(int i)
        {
            if ((i + 1) < CodeSegment.Count)
            {
                if (CodeSegment[i].Name == "push"
                    && CodeSegment[i].Argument.StartsWith("$")
                    && CodeSegment[i + 1].Name == "pop"
                    && CodeSegment[i + 1].Argument.StartsWith("#"))
                {
                    for (var x = (i + 2); x < CodeSegment.Count; x++)
                    {
                        // A write to either name after this point would separate the two values,
                        // so the renaming cannot be done.
                        if (CodeSegment[x].Argument == CodeSegment[i].Argument && (CodeSegment[x].Name == "pop" || CodeSegment[x].Name == "peek")) return false;
                        if (CodeSegment[x].Argument == CodeSegment[i + 1].Argument && (CodeSegment[x].Name == "pop" || CodeSegment[x].Name == "peek")) return false;
                    }
                    // Any jump before this point could enter later code along a path where $R and
                    // #G differ.
                    for (var x = 0; x < i; x++) if (IsJump(CodeSegment[x])) return false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches "peek $R", "push $R", "pop #G", where $R is never mentioned again and no jump
        /// lands on the push or pop.
        /// </summary>
        bool DetectRedundantLocalRegister2(int i)
        {
            if ((i + 2) < CodeSegment.Count)
            {
                if (CodeSegment[i].Name == "peek"
                    && CodeSegment[i].Argument.StartsWith("$")
                    && CodeSegment[i + 1].Name == "push"
                    && CodeSegment[i + 1].Argument == CodeSegment[i].Argument
                    && CodeSegment[i + 2].Name == "pop"
                    && CodeSegment[i + 2].Argument.StartsWith("#")
                    && ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2))
                {
                    return NotUsedFurther(CodeSegment, CodeSegment[i].Argument, i + 3);
                }
            }

            return false;
        }

        /// <summary>
        /// The first case only needs the register to be unread for the rest of the list (with no
        /// loop). The second case drops a repeated peek into the same name, unless a jump lands on
        /// the second one.
        /// </summary>
        bool DetectRedundantPeek(int i)
        {
            if (CodeSegment[i].Name == "peek" && CodeSegment[i].Argument.StartsWith("$"))
            {
                return NotUsedFurther(CodeSegment, CodeSegment[i].Argument, i + 1);
            }
            // Reached only for peeks into globals, or into registers that are used again.
            if (CodeSegment[i].Name == "peek" && CodeSegment[i + 1].Name == "peek" &&
                CodeSegment[i].Argument == CodeSegment[i + 1].Argument)
                return ThereIsNoJumpTo(i + 1);
            return false;
        }

        /// <summary>
        /// A peek into a local register right before return is not visible to anything after the
        /// function returns.
        /// </summary>
        bool DetectRedundantPeek2(int i)
        {
            return CodeSegment[i].Name == "peek" && CodeSegment[i].Argument.StartsWith("$")
                && CodeSegment[i + 1].Name == "return";
        }

        /// <summary>
        /// The throw must not be a jump target. Code arriving there directly would need its own
        /// value discarded.
        /// </summary>
        bool DetectRedundantPushThrow(int i)
        {
            return CodeSegment[i].Name == "push" && CodeSegment[i + 1].Name == "throw" && ThereIsNoJumpTo(i + 1);
        }

        /// <summary>
        /// Requires the register to appear nowhere else in the function and no backward plain jump
        /// to follow. Globals are excluded because they can be read outside this function.
        /// </summary>
        bool DetectRedundantPushPop(int i)
        {
            if (CodeSegment[i].Name == "pop" && CodeSegment[i + 1].Name == "push" &&
                CodeSegment[i].Argument == CodeSegment[i + 1].Argument && !IsGlobal(CodeSegment[i].Argument))
            {
                for (var x = (i + 2); x < CodeSegment.Count; x++)
                {
                    if (CodeSegment[x].Argument == CodeSegment[i].Argument) return false;
                    if (CodeSegment[x].Name == "jump" && CodeSegment[x].Argument.StartsWith("-")) return false;
                }
                // Any earlier mention could also be read through a loop, so the whole list before
                // i is checked too.
                for (var x = 0; x < i; x++)
                {
                    if (CodeSegment[x].Argument == CodeSegment[i].Argument) return false;
                }
                return ThereIsNoJumpTo(i + 1);
            }
            return false;
        }

        /// <summary>
        /// The four instructions reproduce the original stack order, and neither register may be
        /// used after them.
        /// </summary>
        bool DetectRedundantPushPop2(int i)
        {
            if (
                (i + 3) < CodeSegment.Count &&
                CodeSegment[i].Name == "pop" &&
                CodeSegment[i + 1].Name == "pop" &&
                CodeSegment[i + 2].Name == "push" &&
                CodeSegment[i + 3].Name == "push" &&
                CodeSegment[i].Argument == CodeSegment[i + 3].Argument &&
                CodeSegment[i + 1].Argument == CodeSegment[i + 2].Argument)
            {
                for (var x = (i + 4); x < CodeSegment.Count; x++)
                {
                    if (CodeSegment[x].Argument == CodeSegment[i].Argument) return false;
                    if (CodeSegment[x].Argument == CodeSegment[i + 1].Argument) return false;
                }
                return ThereIsNoJumpTo(i + 1) && ThereIsNoJumpTo(i + 2) && ThereIsNoJumpTo(i + 3);
            }
            return false;
        }

        /// <summary>
        /// Builds a text listing headed by "function: NAME", with one line per instruction showing
        /// its Index padded to four digits, a tab, the name and, if present, the argument. For
        /// example, "0005:\tpush\t$01".
        /// </summary>
        public string PrettyPrintMicroCode()
        {
            var result = "function: " + Name + "\n";

            foreach (var instr in CodeSegment)
            {
                result += instr.Index.ToString().PadLeft(4, '0') + ":\t";
                if (!String.IsNullOrEmpty(instr.Argument))
                    result += instr.Name + "\t" + instr.Argument;
                else result += instr.Name;
                result += "\n";
            }
            return result;
        }

        /// <summary>
        /// A plain jump with offset 1 targets the next instruction and has no effect. The index
        /// only advances when nothing is removed, so consecutive ones are all removed.
        /// </summary>
        void RemoveZeroJumps()
        {
            int i = 0;
            while (i < CodeSegment.Count)
                if (CodeSegment[i].Name == "jump" && CodeSegment[i].Argument == "1")
                    RemoveInstruction(i);
                else i++;
        }

        /// <summary>
        /// Every deletion has to go through here. Offsets are corrected against the old positions
        /// first, and only then is the slot removed.
        /// </summary>
        void RemoveInstruction(int i)
        {
            // Must come before the removal, because both loops compare positions in the list
            // before anything moves.
            UpdateJumpIndexes(i);
            RemoveFromCodeSegment(i);
        }

        /// <summary>
        /// Shifts later instructions down by one and refreshes their Index, so Index keeps matching
        /// the list position.
        /// </summary>
        void RemoveFromCodeSegment(int i)
        {
            for (var ci = i; ci < CodeSegment.Count - 1; ci++)
            {
                CodeSegment[ci] = CodeSegment[ci + 1];
                // Keeps Index equal to position, which PrettyPrintMicroCode prints. RemoveLabels
                // relies on the same equality when it subtracts positions.
                CodeSegment[ci].Index = ci;
            }
            CodeSegment.RemoveAt(CodeSegment.Count - 1); // decrease size
        }

        /// <summary>
        /// Adjusts offsets for the removal of position i. For example, a jump at 2 with argument 5
        /// (target 7) becomes 4, because 7 moves to 6. A jump at 6 with argument -4 (target 2)
        /// moves to 5 and becomes -3. Jumps that targeted i itself end up on the instruction that
        /// moves into i.
        /// </summary>
        void UpdateJumpIndexes(int i)
        {
            for (var ci = 0; ci < i; ci++)
            {
                if (IsJump(CodeSegment[ci]))
                {
                    var jmp = Int32.Parse(CodeSegment[ci].Argument);
                    // Only forward targets beyond i shift down. A target exactly at i keeps its
                    // offset and lands on the successor that takes slot i.
                    if (ci + jmp > i)
                    {
                        jmp--;
                        CodeSegment[ci].Argument = jmp.ToString();
                    }
                }
            }
            for (var ci = i; ci < CodeSegment.Count; ci++)
            {
                if (IsJump(CodeSegment[ci]))
                {
                    var jmp = Int32.Parse(CodeSegment[ci].Argument);
                    // The jump itself moves down one, so a backward offset to a target at or
                    // before i grows by one to keep the same target. Forward targets behind it
                    // move with it.
                    if (ci + jmp <= i)
                    {
                        jmp++;
                        CodeSegment[ci].Argument = jmp.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Replaces each jump's label name with label offset minus the jump's Index. For example, a
        /// jump at 5 to a label at 9 becomes "4". Every jump label must exist in FLabels, or the
        /// dictionary lookup throws.
        /// </summary>
        public void RemoveLabels()
        {
            foreach (var instr in CodeSegment)
            {
                if (IsJump(instr))
                {
                    // Index equals the load-time offset here because no instruction has been
                    // removed yet.
                    instr.Argument = (FLabels[instr.Argument] - instr.Index).ToString();
                }
            }
        }

        /// <summary>
        /// The five jump kinds whose argument is an offset. Every pass that adjusts or checks jump
        /// targets uses this same set.
        /// </summary>
        static bool IsJump(AsmInstruction i)
        {
            return i.Name == "jump" || i.Name == "cjump" || i.Name == "njump" || i.Name == "neqjump" || i.Name == "eqjump";
        }

        /// <summary>
        /// Removes every colon after trimming, so a label line "l12:" becomes the key "l12".
        /// </summary>
        static string GetLabelName(string p)
        {
            return p.Trim().Replace(":", "");
        }

        /// <summary>
        /// A label is any trimmed line that starts with "l" and ends with ":". Other lines are
        /// parsed as instructions.
        /// </summary>
        static bool IsLabel(string p)
        {
            return p.Trim().StartsWith("l") && p.Trim().EndsWith(":");
        }

        /// <summary>
        /// Total encoded size in bytes, summed from each instruction's GetInstructionSize. It
        /// should agree with what GenerateByteCode emits.
        /// </summary>
        internal int CodeSegmentSize()
        {
            var result = 0;
            foreach (var instruction in CodeSegment)
                result += instruction.GetInstructionSize();
            return result;
        }

        /// <summary>
        /// Encodes each instruction as one opcode byte followed by its operands. Constants and call
        /// targets are registered in or looked up through ftb. An unknown name throws, and a
        /// malformed mov prints a message and returns an empty array.
        /// </summary>
        internal byte[] GenerateByteCode(FunctionTable ftb)
        {
            // Jump arguments must become byte distances before they are written as Int16 values.
            // After this call the instruction-index offsets are gone.
            RecalcJumpsInBytes();

            List<byte> result = new List<byte>();

            foreach (var instruction in CodeSegment)
            {
                switch (instruction.Name)
                {
                    case "return": result.Add(0); break;
                    case "local":
                        result.Add(1);
                        result.Add(byte.Parse(instruction.Argument));
                        break;
                    case "pop":
                        // Anything that is not a register is encoded as a global. The character
                        // after the prefix is dropped and the number must fit in a byte (0 to 255)
                        // for byte.Parse.
                        if (IsRegister(instruction.Argument))
                        {
                            result.Add(2);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        else // is global
                        {
                            result.Add(17);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        break;
                    case "peek":
                        // peek uses its own pair of opcodes for register and global operands, with
                        // the same one-byte number.
                        if (IsRegister(instruction.Argument))
                        {
                            result.Add(23);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        else // is global
                        {
                            result.Add(24);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        break;
                    case "push":
                        if (IsRegister(instruction.Argument))
                        {
                            result.Add(3);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        else if (IsGlobal(instruction.Argument))
                        {
                            result.Add(18);
                            result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        }
                        else
                        {
                            // A constant is stored through ftb.Add, and the value it returns is
                            // appended as the operand.
                            result.Add(5);
                            ByteCode.Append(result, ftb.Add(instruction.Argument));
                        }
                        break;
                    case "throw": result.Add(4); result.Add(byte.Parse(instruction.Argument)); break;
                    // The argument is "destination,source", as built by IntroduceMov. The opcode
                    // encodes whether each side is a global or a register, followed by the
                    // destination number and then the source number.
                    case "mov":
                        try
                        {
                            var args = instruction.Argument.Split(',');
                            var arg1 = args[0];
                            var arg2 = args[1];
                            // The outer test is on the source and the inner test on the
                            // destination. 6 is global to global, 53 global to register, 54
                            // register to global, and 55 register to register.
                            if (IsGlobal(arg2))
                            {
                                if (IsGlobal(arg1)) result.Add(6);
                                else result.Add(53);
                            }
                            else
                            {
                                if (IsGlobal(arg1)) result.Add(54);
                                else result.Add(55);
                            }
                            result.Add(byte.Parse(arg1.Substring(1)));
                            result.Add(byte.Parse(arg2.Substring(1)));
                        }
                        catch (Exception)
                        {
                            // Any parse failure, such as a missing comma or a number above 255,
                            // ends encoding for the whole function with an empty result rather
                            // than an exception.
                            Console.WriteLine("[FATAL] Error assembling mov " + instruction.Argument);
                            return new byte[0];
                        }
                        break;
                    case "message":
                        result.Add(7);
                        ByteCode.Append(result, Int32.Parse(instruction.Argument));
                        break;
                    case "get": result.Add(8); break;
                    case "set": result.Add(9); break;
                    // Calls to functions that ftb knows as user functions use opcode 10 with an
                    // address from ftb. Other calls use opcode 16 with a system address.
                    case "call":
                        if (ftb.IsUserFunction(instruction.Argument))
                        {
                            result.Add(10);
                            ByteCode.Append(result, ftb.RequestAddress(instruction.Argument));
                        }
                        else
                        {
                            result.Add(16);
                            ByteCode.Append(result, ftb.DetectSysAddress(instruction.Argument));
                        }
                        break;
                    case "send": result.Add(11); break;
                    // Jump distances are written as Int16, so each must lie within -32768 to 32767
                    // bytes. Int16.Parse throws otherwise.
                    case "jump": result.Add(12); ByteCode.Append(result, Int16.Parse(instruction.Argument)); break;
                    case "njump": result.Add(13); ByteCode.Append(result, Int16.Parse(instruction.Argument)); break;
                    case "eq": result.Add(14); result.Add(byte.Parse(instruction.Argument)); break;
                    case "length": result.Add(15); break;
                    case "scall":
                        result.Add(16);
                        ByteCode.Append(result, ftb.RequestSysAddress(instruction.Argument));
                        break;
                    case "load": result.Add(19); break;
                    case "lds":
                        result.Add(5);
                        ByteCode.Append(result, ftb.Add(instruction.Argument));
                        break;
                    case "car": result.Add(5); break;
                    case "cdr": result.Add(6); break;
                    case "cons": result.Add(7); result.Add(byte.Parse(instruction.Argument)); break;
                    case "atomp": result.Add(12); break;
                    case "end": result.Add(20); break;
                    case "resend":
                        if (IsGlobal(instruction.Argument))
                        {
                            result.Add(50);
                        }
                        else result.Add(21);
                        result.Add(byte.Parse(instruction.Argument.Substring(1)));
                        break;
                    case "get2g": result.Add(22); result.Add(byte.Parse(instruction.Argument.Substring(1))); break;
                    case "add": result.Add(25); result.Add(byte.Parse(instruction.Argument)); break;
                    case "check":
                        if (IsGlobal(instruction.Argument))
                        {
                            result.Add(26);
                        }
                        else result.Add(27);
                        ByteCode.Append(result, byte.Parse(instruction.Argument.Substring(1)));
                        break;
                    case "transmit":
                        result.Add(28);
                        ByteCode.Append(result, Int32.Parse(instruction.Argument));
                        break;
                    case "ge": result.Add(29); break;
                    case "gr": result.Add(30); break;
                    case "le": result.Add(31); break;
                    case "ls": result.Add(32); break;
                    case "tobytes": result.Add(33); result.Add(byte.Parse(instruction.Argument)); break;
                    case "toint": result.Add(34); break;
                    case "mul": result.Add(35); result.Add(byte.Parse(instruction.Argument)); break;
                    case "lhs": result.Add(36); result.Add(byte.Parse(instruction.Argument)); break;
                    case "rhs": result.Add(37); result.Add(byte.Parse(instruction.Argument)); break;
                    case "tobcd": result.Add(38); result.Add(byte.Parse(instruction.Argument)); break;
                    case "not": result.Add(39); break;
                    case "convert": result.Add(40); result.Add(byte.Parse(instruction.Argument)); break;
                    case "tostring": result.Add(41); result.Add(byte.Parse(instruction.Argument)); break;
                    case "cjump": result.Add(42); ByteCode.Append(result, Int16.Parse(instruction.Argument)); break;
                    case "sub": result.Add(43); result.Add(byte.Parse(instruction.Argument)); break;
                    case "div": result.Add(44); result.Add(byte.Parse(instruction.Argument)); break;
                    case "mod": result.Add(45); result.Add(byte.Parse(instruction.Argument)); break;
                    case "and": result.Add(46); result.Add(byte.Parse(instruction.Argument)); break;
                    case "or": result.Add(47); result.Add(byte.Parse(instruction.Argument)); break;
                    case "append": result.Add(48); result.Add(byte.Parse(instruction.Argument)); break;
                    case "argcopy": result.Add(49); ByteCode.Append(result, ftb.Add(instruction.Argument)); break;
                    case "tohex": result.Add(51); result.Add(byte.Parse(instruction.Argument)); break;
                    // inc and dec have no opcode of their own. Each is expanded into a pushed
                    // constant (1 or -1) followed by the two-operand add.
                    case "inc":
                        result.Add(5);
                        ByteCode.Append(result, ftb.Add("1"));
                        result.Add(25);
                        result.Add(2);
                        break;
                    case "dec":
                        result.Add(5);
                        ByteCode.Append(result, ftb.Add("-1"));
                        result.Add(25);
                        result.Add(2);
                        break;
                    case "event": result.Add(56); break;
                    case "crc16": result.Add(57); break;
                    case "toarray": result.Add(58); result.Add(byte.Parse(instruction.Argument)); break;
                    case "toint32": result.Add(59); result.Add(byte.Parse(instruction.Argument)); break;
                    case "argset": result.Add(60); ByteCode.Append(result, ftb.Add(instruction.Argument)); break;
                    case "neqjump": result.Add(61); ByteCode.Append(result, Int16.Parse(instruction.Argument)); break;
                    case "bcdtostring": result.Add(62); break;
                    case "startswith": result.Add(63); break;
                    case "endswith": result.Add(64); break;
                    case "toint8": result.Add(65); result.Add(byte.Parse(instruction.Argument)); break;
                    case "toint16": result.Add(66); result.Add(byte.Parse(instruction.Argument)); break;
                    case "toint64": result.Add(67); result.Add(byte.Parse(instruction.Argument)); break;
                    case "touint8": result.Add(68); result.Add(byte.Parse(instruction.Argument)); break;
                    case "touint16": result.Add(69); result.Add(byte.Parse(instruction.Argument)); break;
                    case "touint32": result.Add(70); result.Add(byte.Parse(instruction.Argument)); break;
                    case "touint64": result.Add(71); result.Add(byte.Parse(instruction.Argument)); break;
                    case "rand": result.Add(72); break;
                    case "now": result.Add(73); break;
                    case "format": result.Add(74); result.Add(byte.Parse(instruction.Argument)); break;
                    case "trace": result.Add(75); result.Add(byte.Parse(instruction.Argument)); break;
                    case "crc8": result.Add(76); break;
                    case "sqrt": result.Add(77); break;
                    case "xor": result.Add(78); result.Add(byte.Parse(instruction.Argument)); break;
                    case "eqjump": result.Add(79); ByteCode.Append(result, Int16.Parse(instruction.Argument)); break;
                    case "transform": result.Add(80); result.Add(byte.Parse(instruction.Argument)); break;
                    case "recognize": result.Add(81); result.Add(byte.Parse(instruction.Argument)); break;
                    case "invert": result.Add(82); result.Add(byte.Parse(instruction.Argument)); break;
                    case "stt": result.Add(83); break;
                    case "crypt": result.Add(84); break;
                    case "dtb": result.Add(85); break;
                    case "ttb": result.Add(86); break;
                    case "dttb": result.Add(87); break;
                    case "dtts": result.Add(88); break;
                    case "vms": result.Add(90); break;
                    case "vmroot": result.Add(91); break;
                    case "toupper": result.Add(92); result.Add(byte.Parse(instruction.Argument)); break;
                    case "tolower": result.Add(93); result.Add(byte.Parse(instruction.Argument)); break;
                    case "tomemstream": result.Add(94); result.Add(byte.Parse(instruction.Argument)); break;
                    case "loadfile": result.Add(95); break;
                    case "read": result.Add(96); break;
                    case "write": result.Add(97); break;
                    case "store": result.Add(98); break;
                    case "rewind": result.Add(99); break;
                    case "move": result.Add(100); break;
                    case "eof": result.Add(101); break;
                    case "parsemetatext": result.Add(102); break;
                    case "readkey": result.Add(103); break;
                    case "rrkey": result.Add(104); break;
                    case "findfirstnotof": result.Add(105); break;
                    case "findlastnotof": result.Add(106); break;
                    case "findfirstof": result.Add(107); break;
                    case "findlastof": result.Add(108); break;
                    case "ltrim": result.Add(109); break;
                    case "rtrim": result.Add(110); break;
                    case "trim": result.Add(111); break;
                    case "sleep": result.Add(112); break;
                    case "md": result.Add(113); break;
                    case "itd": result.Add(114); break;
                    case "fid": result.Add(115); break;
                    case "eid": result.Add(116); break;
                    case "tobool": result.Add(117); result.Add(byte.Parse(instruction.Argument)); break;
                    case "mfi": result.Add(118); break;
                    case "mri": result.Add(119); break;
                    case "deref": result.Add(120); break;
                    case "loadmetatextfile": result.Add(121); break;
                    case "writemetatextfile": result.Add(122); break;
                    case "writekey": result.Add(123); break;
                    case "tofloat": result.Add(124); result.Add(byte.Parse(instruction.Argument)); break;
                    case "todouble": result.Add(125); result.Add(byte.Parse(instruction.Argument)); break;
                    case "totime": result.Add(126); result.Add(byte.Parse(instruction.Argument)); break;
                    case "toutc": result.Add(127); result.Add(byte.Parse(instruction.Argument)); break;
                    // Every instruction name that the passes or Load can produce must appear in
                    // this switch. Otherwise encoding stops with this exception.
                    default:
                        throw new Exception("unknown instruction: " + instruction.Name);
                }
            }
            return result.ToArray();
        }
    }
}
