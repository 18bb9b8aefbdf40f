/*
 * Loads a template definition from a parsed meta-text file. The "DSL" node's value is a pattern
 * string, and the "Template" node holds the replacement tree. Loading derives flags from markers
 * in the pattern: "...", numbered "..1."/"?1" style markers, "$", a leading "@" and a trailing
 * "*". IsApplicable tests a tree line against the pattern, building a regex with named groups on
 * first use. Transform clones the template and fills its [[Section]] placeholders from the matched
 * line, its children and the siblings after a given line, then applies argument values. It
 * replaces markers with captured text and splices the result back into the matched line's parent,
 * folding "Send" and "Set" nodes through Merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Zalnovel.Core;
using Zalnovel.Model;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Core
{
    public class DslTemplate
    {
        /// <summary>
        /// Cached result of IsVariableContent; null until the property is first read.
        /// </summary>
        private bool? FIsVariableContent = null;

        public DslTemplate()
        {
        }

        /// <summary>
        /// Pattern text from the DSL node's value; for closures LoadFromFile strips the trailing
        /// "*", so the stored text is the bare pattern.
        /// </summary>
        private string FDslString;
        private bool FIsMethod;
        private bool FIsOperator;
        /// <summary>
        /// Set by any of "..1.", "..2.", "..3.", "?1", "?2", "?3"; each pair shares one capture
        /// group, var1 to var3.
        /// </summary>
        private bool FIsMultiVariardic;
        /// <summary>
        /// Read from the "Format" node only for closure patterns; ParseArguments turns it into a
        /// regex for the first closure parameter.
        /// </summary>
        private string FItemFormat;
        /// <summary>
        /// Built from FDslString on first use by the DslRegex property and reused afterwards.
        /// </summary>
        private Regex FDslRegex;
        private bool FIsVariardic;
        private bool FIsClosure;
        /// <summary>
        /// Parsed file root; stays null if MetaTextParser.ParseFile returned null, in which case
        /// LoadFromFile sets no flags.
        /// </summary>
        private MetaTextLine FBody;



	    /// <summary>
	    /// Returns the new template even when parsing yielded nothing, leaving every flag at its
	    /// default.
	    /// </summary>
	    public static DslTemplate Load(string file){
            DslTemplate tpl = new DslTemplate();
            tpl.LoadFromFile(file);
            return tpl;
        }

        /// <summary>
        /// Pattern without its trailing marker, e.g. "print ..." yields "print".
        /// </summary>
        public string DslString
        {
            get
            {
                if (this.FDslString.EndsWith("..."))
                {
                    return this.FDslString.Substring(0, this.FDslString.Length - 3).Trim();
                }
                else if (this.FDslString.EndsWith("*"))
                {
                    return this.FDslString.Substring(0, this.FDslString.Length - 1).Trim();
                }
                return this.FDslString;
            }
        }
        public MetaTextLine Template
        {
            // Returns the node from the loaded file itself; Transform clones it before editing so
            // the loaded definition is not changed.
            get { return this.FBody.QueryNode("Template"); }
        }
        public IEnumerable<string> Arguments
        {
            get
            {
                // The DSL node's child keys are the declared argument and section names that
                // Transform reads.
                MetaTextLine dsl = this.FBody.QueryNode("DSL");
                return dsl.GetChildKeyNames();
            }
        }

        private void LoadFromFile(string file)
        {
            this.FBody = MetaTextParser.ParseFile(file);
            if (this.FBody != null)
            {
                this.FDslString = this.FBody.QueryNode("DSL").KeyValue;
                // The numbered markers hold no run of three dots, so "..1." alone does not set
                // this flag.
                this.FIsVariardic = this.FDslString.Contains("...");
                this.FIsMultiVariardic = this.FDslString.Contains("..1.") ||
                                         this.FDslString.Contains("..2.") ||
                                         this.FDslString.Contains("..3.") ||
                                         this.FDslString.Contains("?1") ||
                                         this.FDslString.Contains("?2") ||
                                         this.FDslString.Contains("?3");
                // "$" marks the object placeholder, captured as group "obj" and used by the Where
                // constraint.
                this.FIsMethod = this.FDslString.Contains("$");
                this.FIsOperator = this.FDslString.StartsWith("@");
                // A trailing "*" marks a closure; removing it here lets the regex and Transform's
                // prefix Substring work on the bare pattern.
                if (this.FDslString.EndsWith("*"))
                {
                    this.FIsClosure = true;
                    this.FDslString = this.FDslString.Substring(0, this.FDslString.Length - 1).Trim();
                    this.FItemFormat = this.FBody.QueryNode("Format").KeyValue;
                }
            }
        }
        /// <summary>
        /// Prefix test only: true when the pattern begins with the given text; the type map is not
        /// consulted.
        /// </summary>
        public bool IsApplicable(string text, Dictionary<string, IList<string>> objectTypes)
        {
            return this.FDslString.StartsWith(text);
        }
        public bool IsApplicable(MetaTextLine key, Dictionary<string, IList<string>> objectTypes)
        {
            // Lines directly under a "Call ..." or "Set" node are never treated as template uses.
            if (key.Parent != null && (key.Parent.Key.StartsWith("Call ") || key.Parent.Key == "Set"))
                return false;
            // A plain pattern matches only by exact key equality.
            if (key.Key == this.FDslString)
                return true;
            // Only patterns with placeholders or operator/closure markers are tried against the
            // regex, using the line's trimmed Value.
            if (this.FIsVariardic || this.FIsClosure || this.FIsMethod || this.FIsMultiVariardic || this.FIsOperator)
            {
                Match m = DslRegex.Match(key.Value.Trim());
                if (m.Success)
                {
                    // Method patterns with a "Where" node must also pass the type constraint
                    // before they count as a match.
                    if (this.FIsMethod && this.FBody.QueryNode("Where") != null)
                    {
                        string constraint = this.FBody.QueryNode("Where").KeyValue.Trim();
                        return CheckConstraint(constraint, m, objectTypes);
                    }
                    return true;
                }
            }
            // Multi-variardic patterns get a second try against the Key when the Value did not
            // match.
            if (this.FIsMultiVariardic)
            {
                Match m = DslRegex.Match(key.Key);
                return m.Success;
            }
            return false;
        }

        /// <summary>
        /// Checks a constraint of the form "&lt;group&gt; is &lt;type&gt;". Example: "$ is List"
        /// splits into left "$", which is read as group "obj", and right "List". The captured obj
        /// text goes through Refactor.MakeVariableName, and the result is true only if objectTypes
        /// lists "List" for that name. A constraint with no "is" after its first character fails.
        /// </summary>
        private static bool CheckConstraint(string constraint, Match m,
            IReadOnlyDictionary<string, IList<string>> objectTypes)
        {
            int index = constraint.IndexOf("is", StringComparison.Ordinal);
            if (index > 0)
            {
                string left = constraint.Substring(0, index).Trim();
                string right = constraint.Substring(index+2).Trim();
                if (left == "$")
                    left = "obj";
                // A group name the regex lacks yields an unsuccessful group whose Value is empty,
                // so the lookup runs on that empty text.
                left = Refactor.MakeVariableName(m.Groups[left].Value);
                IList<string> types;
                if (objectTypes.TryGetValue(left, out types) && types.Contains(right))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Lazily built and cached; FDslString does not change after loading, so the cache stays
        /// valid.
        /// </summary>
        private Regex DslRegex
        {
            get
            {
                return this.FDslRegex ?? (this.FDslRegex = MakeDslRegex(this.FDslString));
            }
        }

        /// <summary>
        /// For operator patterns, the leading "@" is the first character of the built string, so
        /// Substring(1) drops it and everything before the operator is captured as "variable".
        /// Example: "@ is empty" gives "(?&lt;variable&gt;.*)\sis\sempty".
        /// </summary>
        private static Regex MakeDslRegex(string x)
        {
            if (x.StartsWith("@"))
                return new Regex("(?<variable>.*)" + MakeDslRegexStr(x).Substring(1));
            var str = MakeDslRegexStr(x);
            // Non-operator patterns may match at a word boundary or at the start. Example: "print
            // ..." yields "\bprint\s(?<var>.*)|^print\s(?<var>.*)".
            return new Regex("\\b" + str + "|^" + str);
        }

        /// <summary>
        /// Finds one marker, checked in the order "$", "[", "]", "...", "..1.", "?1", "..2.", "?2",
        /// "..3.", "?3". It escapes the text before it through MakeRegexStr, emits the marker's
        /// group and recurses on the rest. Repeated markers therefore produce repeated groups with
        /// the same name.
        /// </summary>
        private static string MakeDslRegexStr(string x)
        {
            int index = x.IndexOf("$", StringComparison.Ordinal);
            if (index >= 0)
                return MakeRegexStr(x.Substring(0, index)) + "(?<obj>.*)" + MakeDslRegexStr(x.Substring(index + 1));
            else
            {
                index = x.IndexOf("[", StringComparison.Ordinal);
                // Brackets after the first character become literal "\[" and "\]", and the text on
                // both sides is recursed so markers there still become groups.
                if (index > 0)
                    return MakeDslRegexStr(x.Substring(0, index)) + "\\[" + MakeDslRegexStr(x.Substring(index + 1));
                else
                {
                    index = x.IndexOf("]", StringComparison.Ordinal);
                    if (index > 0)
                        return MakeDslRegexStr(x.Substring(0, index)) + "\\]" + MakeDslRegexStr(x.Substring(index + 1));
                    else
                    {
                        index = x.IndexOf("...", StringComparison.Ordinal);
                        if (index >= 0)
                            return MakeRegexStr(x.Substring(0, index)) + "(?<var>.*)" + MakeDslRegexStr(x.Substring(index + 3));
                        else
                        {
                            index = x.IndexOf("..1.", StringComparison.Ordinal);
                            if (index >= 0)
                                return MakeRegexStr(x.Substring(0, index)) + "(?<var1>.*)" + MakeDslRegexStr(x.Substring(index + 4));
                            else
                            {
                                index = x.IndexOf("?1", StringComparison.Ordinal);
                                if (index >= 0)
                                    return MakeRegexStr(x.Substring(0, index)) + "(?<var1>.*)" + MakeDslRegexStr(x.Substring(index + 2));
                                else
                                {
                                    index = x.IndexOf("..2.", StringComparison.Ordinal);
                                    if (index >= 0)
                                        return MakeRegexStr(x.Substring(0, index)) + "(?<var2>.*)" + MakeDslRegexStr(x.Substring(index + 4));
                                    else
                                    {
                                        index = x.IndexOf("?2", StringComparison.Ordinal);
                                        if (index >= 0)
                                            return MakeRegexStr(x.Substring(0, index)) + "(?<var2>.*)" + MakeDslRegexStr(x.Substring(index + 2));
                                        else
                                        {
                                            index = x.IndexOf("..3.", StringComparison.Ordinal);
                                            if (index >= 0)
                                                return MakeRegexStr(x.Substring(0, index)) + "(?<var3>.*)" + MakeDslRegexStr(x.Substring(index + 4));
                                            else
                                            {
                                                index = x.IndexOf("?3", StringComparison.Ordinal);
                                                if (index >= 0)
                                                    return MakeRegexStr(x.Substring(0, index)) + "(?<var3>.*)" +
                                                           MakeDslRegexStr(x.Substring(index + 2));
                                            }

                                            // No marker remains, so the text is only escaped as a
                                            // literal.
                                            return MakeRegexStr(x);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rewrites the matched line key using this template. next, when given, is the first of the
        /// sibling lines that a [[Next]] placeholder or a "next" argument may consume. The return
        /// value is true when such lines were consumed and removed from key's parent.
        /// </summary>
        public bool Transform(MetaTextLine key, MetaTextLine next)
        {
            // Working copy, so repeated transforms do not alter the loaded template.
            MetaTextLine template = this.FBody.QueryNode("Template").Clone();
            Dictionary<string, string> arguments = new Dictionary<string, string>();
            string param = "";
            if (this.FIsClosure)
            {
                // Assumes key's trimmed Value begins with the pattern; the remainder holds the
                // closure parameters. The first parameter fills arguments, and the rest is kept in
                // param.
                string args = key.Value.Trim().Substring(this.FDslString.Length);
                param = ParseClosureParameters(args, arguments);
            }
            // A "generate" template is rebuilt from what key actually has. Each grouped child
            // becomes a block holding only those of its children that key supplies, and is dropped
            // if key supplies none. A leaf child becomes its own block when key has a child of
            // that name. Missing leaves vanish, except "[[Next]]", which is kept as an empty
            // placeholder.
            if (template.KeyValue == "generate")
            {
                MetaTextLine newTemplate = new MetaTextLine("Template");
                MetaTextLine block = new MetaTextLine(0, this.FDslString);
                foreach (MetaTextLine n in template.Nodes)
                {
                    if (n.NodesCount > 0)
                    {
                        string p = block.Key + n.Key;
                        bool anyFound = n.Nodes.Any(arg => key.QueryNode(arg.Key) != null);
                        if (anyFound)
                        {
                            MetaTextLine pBlock = newTemplate.AddChildren(p, block.KeyValue);
                            foreach (MetaTextLine pn in n.Nodes)
                            {
                                if (key.QueryNode(pn.Key) != null)
                                    pBlock.AddChildren(pn.Key, key.QueryNode(pn.Key).KeyValue);
                            }
                        }
    
                        continue;
                        
                    }

                    if (key.QueryNode(n.Key) != null)
                    {
                        string p = block.Key + n.Key;
                        MetaTextLine pBlock = newTemplate.AddChildren(p, block.KeyValue);
                        pBlock.AddChildren(n.Key, key.QueryNode(n.Key).KeyValue);
                    }
                    else
                    {
                        if (n.Key == "[[Next]]")
                        {
                            newTemplate.AddChildren(n.Key, "");
                        }
                    }
                }
                template = newTemplate;
            }

            bool hasNext = false;
            List<Injection> injections = new List<Injection>();
            // Key's own children become the [[Content]] body.
            if (key.Nodes.Count > 0)
                InjectSection("Content", template, key, injections);
            // Each DSL declaration's value sets its role: "closure", "section" or "next" inject a
            // body, and any other value is a named argument's default.
            foreach (MetaTextLine n in this.FBody.QueryNode("DSL").Nodes)
            {
                switch (n.KeyValue)
                {
                    case "closure":
                        if (string.IsNullOrEmpty(param))
                        {
                            InjectSection(n.Key, template, key.QueryNode(n.Key), injections);
                        }
                        else
                        {
                            // When parameters remain after the first closure item, a copy of key
                            // carrying the leftover text as its Value is wrapped in an empty
                            // holder and injected in place of the child section.
                            MetaTextLine v = key.Clone();
                            v.Value = param.Trim();
                            MetaTextLine newContent = new MetaTextLine(0, "");
                                newContent.AddChildren(v);
                            InjectSection(n.Key, template, newContent, injections);
                        }
                        continue;
                    case "section":
                        InjectSection(n.Key, template, key.QueryNode(n.Key), injections);
                        continue;
                    case "next":
                        InjectSection(n.Key, template, next, injections);
                        hasNext = true;
                        continue;
                    // Default from the declaration, overridden by key's child of the same name.
                    // Example: declared "Count" with value "1" and key child "Count" with value
                    // "5" gives arguments["Count"] = "5".
                    default:
                        arguments[n.Key] = n.KeyValue;
                        MetaTextLine cn = key.QueryNode(n.Key);
                        if (cn != null)
                            arguments[n.Key] = cn.KeyValue;
                        break;
                }
            }
            if(arguments.Count > 0)
                Refactor.UpdateProcedureBody(template, arguments);
            // Declared children are removed from key once their values are taken; "next" entries
            // are left in place.
            foreach (MetaTextLine n in this.FBody.QueryNode("DSL").Nodes)
            {
                if(n.KeyValue != "next")
                    key.RemoveNode(n.Key);
            }
            List<MetaTextLine> uninject = new List<MetaTextLine>();
            // Collects next and every sibling after it in its parent into a holder list for
            // [[Next]].
            if (next != null)
            {
                int c = injections.Count;
                MetaTextLine list = new MetaTextLine(0, "");
                MetaTextLine nparent = next.Parent;
                bool record = false;
                foreach (MetaTextLine n in nparent.Nodes)
                {
                    if (record)
                    {
                        list.AddChild(n);
                    }
                    else if (n == next)
                    {
                        record = true;
                        list.AddChild(next);
                    }
                }
                InjectSection("Next", template, list, injections);
                // If a [[Next]] placeholder was found, the count of injections grows, which marks
                // those siblings for removal below.
                if (!hasNext) hasNext = (c != injections.Count);
                if(hasNext)
                {
                    uninject.AddRange(list.Nodes);
                }
            }
            else
                RemoveSection("Next", template);
            // [[Chain]] receives key itself; at apply time, the siblings that follow key are
            // cloned in.
            InjectSection("Chain",template, key, injections);
            // Injections are applied in recording order: Content, DSL sections, Next, Chain. Each
            // first removes its placeholder node.
            foreach (var inj in injections)
            {
                MetaTextLine q = inj.Parent.QueryNode("[[" + inj.Section + "]]");
                inj.Parent.RemoveNode(q);
                if (inj.Section == "Chain") 
                {
                    // Finds key among its parent's children by reference and clones every later
                    // sibling into the placeholder's parent; if key is not found, nothing is
                    // added.
                    MetaTextLine cparent = inj.Body.Parent;
                    int n = 0;
                    while (n < cparent.Nodes.Count && cparent.Nodes[n] != inj.Body) n++;
                    n++;
                    while (n < cparent.Nodes.Count)
                    {
                        inj.Parent.AddChildren(cparent.Nodes[n].Clone());
                        n++;
                    }
                }
                else
                {
                    // A body with children is merged by clone; a childless body adds its KeyValue
                    // as one node, and an empty one adds nothing.
                    if (inj.Body.Nodes.Count > 0)
                    {
                        Merge(inj.Parent, inj.Body.Nodes);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(inj.Body.KeyValue))
                        {
                            inj.Parent.AddNode(inj.Body.KeyValue);
                        }
                    }
                }
            }
            key.Clear();
            // Replaces markers in template values with captured text. Example: pattern "print ..."
            // on "print a, b" turns every "..." into "a, b". Closure-only patterns are not handled
            // here.
            if (this.FIsVariardic || this.FIsMethod  || this.FIsOperator || this.FIsMultiVariardic)
            {
                Match m = DslRegex.Match(key.Value.Trim());
                if (m.Success)
                {
                    if (this.FIsVariardic)
                    {
                        string args = m.Groups["var"].Value;
                        UpdateVariardic("...", template, args);
                    }
                    if (this.FIsMultiVariardic)
                    {
                        // Each numbered group fills both spellings of its marker, e.g. var1 fills
                        // "..1." and "?1".
                        string args = m.Groups["var1"].Value;
                        UpdateVariardic("..1.", template, args);
                        UpdateVariardic("?1", template, args);
                        args = m.Groups["var2"].Value;
                        UpdateVariardic("..2.", template, args);
                        UpdateVariardic("?2", template, args);
                        args = m.Groups["var3"].Value;
                        UpdateVariardic("..3.", template, args);
                        UpdateVariardic("?3", template, args);
                    }
                    if (this.FIsMethod)
                    {
                        string args = Refactor.MakeVariableName(m.Groups["obj"].Value);
                        UpdateVariardic("$", template, args);
                    }
                    if(this.FIsOperator)
                    {
                        string args = m.Groups["variable"].Value;
                        UpdateVariardic("@", template, args);
                    }
                }
            }
            if (hasNext)
            {
                // Removes the consumed lines from key's parent, which assumes next was a sibling
                // of key.
                foreach (var p in uninject)
                    key.Parent.RemoveNode(p);
                hasNext = false;
            }
            var parent = key.Parent;
            if (parent != null)
            {
                // A single-node result replaces key in place; a multi-node result removes key and
                // merges every node into the parent.
                if (template.Nodes.Count == 1)
                {
                    MetaTextLine send = parent.QueryNode("Send");
                    // When the result is a "Send" and the parent already has one, key is moved
                    // into that existing Send instead of creating a second one.
                    if (template.Nodes[0].Key == "Send" && send != null)
                    {
                        // A Send that has a value is first normalised. Its value moves into a new
                        // child "00" that takes over its single existing child, and the value is
                        // cleared. Any other child count throws.
                        if (send.KeyValue != string.Empty)
                        {
                            if (send.NodesCount != 1)
                                throw new Exception("Invalid Syntax Construction");
                            List<MetaTextLine> ns = new List<MetaTextLine>();
                            ns.AddRange(send.Nodes);
                            send.Nodes.Clear();
                            MetaTextLine np = send.AddChildren("00", send.KeyValue);
                            np.AddRange(ns);
                            send.KeyValue = "";
                        }
                        parent.RemoveNode(key);
                        key.Parent = null;
                        // Key is detached and renamed to the next free section index of the
                        // existing Send.
                        key.Key = Refactor.QueryNextSectionIndex(send);
                        if (string.IsNullOrEmpty(template.Nodes[0].KeyValue))
                        {
                            key.KeyValue = template.Nodes[0].KeyValue;
                            send.AddChildren(key);
                            key.SetChildren(template.Nodes[0].Nodes);
                        }
                        else
                        {
                            key.KeyValue = template.Nodes[0].KeyValue;
                            send.AddChildren(key);
                            key.Clear();
                            // Children accepted by H.IsKeyword go to the Send itself; the rest
                            // stay under key.
                            foreach (MetaTextLine n in template.Nodes[0].Nodes)
                            {
                                if (!H.IsKeyword(n.Key))
                                    key.AddChildren(n);
                                else
                                {
                                    send.AddChildren(n);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Otherwise key keeps its place and takes the single node's Value and
                        // children.
                        key.Value = template.Nodes[0].Value;
                        key.SetChildren(template.Nodes[0].Nodes);
                    }
                    
                }
                else
                {
                    parent.RemoveNode(key);
                    Merge(parent, template.Nodes);
                }
                return hasNext;
            }
            return hasNext;
        }

        /// <summary>
        /// Removes the first [[p]] child at each level, then recurses into every remaining child.
        /// </summary>
        private static void RemoveSection(string p, MetaTextLine template)
        {
            MetaTextLine s = template.QueryNode("[[" + p + "]]");
            if(s != null)
                template.RemoveNode(s);
            foreach (MetaTextLine n in template.Nodes)
                RemoveSection(p, n);
        }

        private static void Merge(MetaTextLine p, IEnumerable<MetaTextLine> list)
        {
            // Each node is cloned, so the source tree is left intact.
            foreach (MetaTextLine n in list)
                Merge(p, n.Clone());
        }

        /// <summary>
        /// Adds a node to parent under two folding rules. A "Set" joins an existing Set: it fills
        /// the Set's value only when that value is empty and merges children through
        /// AddOrMergeChildren. A "Send" joins an existing Send as a newly indexed entry. Any other
        /// node is simply appended.
        /// </summary>
        public static void Merge(MetaTextLine parent, MetaTextLine inserted)
        {
            if (inserted.Key != "Send")
            {
                if (inserted.Key == "Set")
                {
                    MetaTextLine set = parent.QueryNode("Set");
                    if (set != null)
                    {
                        if (string.IsNullOrEmpty(set.KeyValue) && !string.IsNullOrEmpty(inserted.KeyValue))
                            set.KeyValue = inserted.KeyValue;
                        foreach (MetaTextLine n in inserted.Nodes)
                            set.AddOrMergeChildren(n);
                    }
                    else
                        parent.AddChildren(inserted);
                }
                else
                    parent.AddChildren(inserted);
                return;
            }
            
            
            MetaTextLine send = parent.QueryNode("Send");
            if (send == null)
            {

                parent.AddChildren(inserted);
            }
            else
            {
                // Same normalisation as in Transform: the Send's value becomes child "00", which
                // holds its single existing child.
                if (send.KeyValue != string.Empty)
                {
                    if (send.NodesCount != 1)
                        throw new Exception("Invalid Syntax Construction");
                    List<MetaTextLine> ns = new List<MetaTextLine>();
                    ns.AddRange(send.Nodes);
                    send.Nodes.Clear();
                    MetaTextLine np = send.AddChildren("00", send.KeyValue);
                    np.AddRange(ns);
                    send.KeyValue = "";
                }
                inserted.Key = Refactor.QueryNextSectionIndex(send);
                // A valued Send is added as one indexed entry after its keyword children are
                // lifted up to the Send itself.
                if (!string.IsNullOrEmpty(inserted.KeyValue))
                {
                    // Removal is deferred until after the loop so the collection being enumerated
                    // is not shrunk during iteration.
                    List<MetaTextLine> remove = new List<MetaTextLine>();
                    foreach (var n in inserted.Nodes)
                    {
                        if (H.IsKeyword(n.Key))
                        {
                            send.AddChildren(n);
                            remove.Add(n);
                        }
                    }
                    inserted.RemoveNodes(remove);
                    send.AddChildren(inserted);
                }
                else
                {
                    List<MetaTextLine> remove = new List<MetaTextLine>();
                    foreach (MetaTextLine n in inserted.Nodes)
                    {
                        if (H.IsKeyword(n.Key))
                        {
                            send.AddChildren(n);
                            remove.Add(n);
                        }
                    }
                    inserted.RemoveNodes(remove);
                    // Without a value, each remaining child becomes its own indexed entry under
                    // the existing Send, with its Parent cleared first.
                    foreach (MetaTextLine n in inserted.Nodes)
                    {
                        n.Parent = null;
                        n.Key = Refactor.QueryNextSectionIndex(send);
                        send.AddChildren(n);
                    }
                }
            }
        }
        /// <summary>
        /// Splits off the first closure parameter at the first comma that sits outside (), &lt;&gt;
        /// and {}. Example: " a(1,2), b" skips the comma inside the parentheses and parses
        /// "a(1,2)". It returns " b". Closing brackets never drive a depth below zero.
        /// </summary>
        private string ParseClosureParameters(string args, Dictionary<string, string> arguments)
        {
            int open = 1;
            int r = 0;
            int a = 0;
            int b = 0;
            int n = 0;
            while (n < args.Length && open > 0)
            {
                switch (args[n])
                {
                    case ',':
                        if (r == 0 && a == 0 && b == 0)
                            open--;
                        break;
                    case '(':
                        r++;
                        break;
                    case ')':
                        if (r > 0) r--;
                        break;
                    case '<':
                        a++;
                        break;
                    case '>':
                        if (a > 0) a--;
                        break;
                    case '{':
                        b++;
                        break;
                    case '}':
                        if (b > 0) b--;
                        break;
                }
                n++;
            }

            // n ends just past the splitting comma, or at the end of args when none is found.
            string item = args.Substring(0, n).Trim();
            if (item.EndsWith(","))
                item = item.Substring(0, item.Length - 1);
            ParseArguments(item, arguments);
            return args.Substring(n);
        }

        /// <summary>
        /// Every group name of the Format regex, including "0" for the whole match, is written into
        /// arguments; nothing is written when the match fails.
        /// </summary>
        private void ParseArguments(string item, Dictionary<string, string> arguments)
        {
            Regex r = MakeRegex(this.FItemFormat);
            Match m = r.Match(item);
            if (m.Success)
            {
                foreach (string n in r.GetGroupNames())
                {
                    arguments[n] = m.Groups[n].Value;
                }
            }
        }
        /// <summary>
        /// Escapes a literal for use in a regex. Space becomes "\s", and "(", ")", "-", "&lt;" and
        /// "&gt;" are escaped. A balanced "&lt;name&gt;" becomes a named group. Example: "&lt;a&gt;
        /// - &lt;b&gt;" gives "(?&lt;a&gt;.*)\s\-\s(?&lt;b&gt;.*)". Other characters are copied
        /// unchanged, keeping any regex meaning they have.
        /// </summary>
        private static string MakeRegexStr(string format)
        {
            string s = "";
            for (int n = 0; n < format.Length; n++)
            {
                switch (format[n])
                {
                    case ' ':
                        s += "\\s";
                        break;
                    case '(':
                        s += "\\(";
                        break;
                    case ')':
                        s += "\\)";
                        break;
                    case '-':
                        s += "\\-";
                        break;
                    case '<':
                        int t = n;
                        int p = 1;
                        n++;
                        while (p != 0 && n < format.Length)
                        {
                            switch (format[n])
                            {
                                case '>':
                                    p--;
                                    break;
                                case '<':
                                    p++;
                                    break;
                            }
                            n++;
                        }
                        // An unbalanced "<" is emitted as a literal, and scanning resumes right
                        // after it.
                        if (p > 0)
                        {
                            n = t;
                            s += "\\<";
                        }
                        else
                        {
                            // l is the whole "<...>" run; n is stepped back because the outer loop
                            // increments it again.
                            string l = format.Substring(t, n - t);
                            n--;
                            s += "(?" + l + ".*)";
                        }
                        break;
                    case '>':
                        s += "\\>";
                        break;
                    default:
                        s += format[n];
                        break;
                }
            }
            return s;
        }

        private static Regex MakeRegex(string format)
        {
            return new Regex(MakeRegexStr(format));
        }

        /// <summary>
        /// One pending fill: the template node that owns the [[Section]] child, the section name,
        /// and the body to put there.
        /// </summary>
        private class Injection
        {
            public string Section { get; set; }
            public MetaTextLine Parent { get; set; }
            public MetaTextLine Body { get; set; }
        }
        /// <summary>
        /// Depth-first search that stops descending at a node owning the placeholder, so it records
        /// one injection per such node. Placeholders nested deeper inside that node are not
        /// recorded.
        /// </summary>
        private static void InjectSection(string section, MetaTextLine template, MetaTextLine body, List<Injection> injections)
        {
            MetaTextLine n = template.QueryNode("[[" + section + "]]");
            if (n != null)
            {
                injections.Add(new Injection() { Section = section, Parent = template, Body = body });
            }
            else
            {
                foreach (MetaTextLine c in template.Nodes)
                    InjectSection(section, c, body, injections);
            }
        }

        /// <summary>
        /// Replaces every occurrence in each node's Value throughout the subtree; keys are not
        /// touched.
        /// </summary>
        private static void UpdateVariardic(string pattern, MetaTextLine template, string args)
        {
            template.Value = template.Value.Replace(pattern, args);
            foreach (MetaTextLine n in template.Nodes)
            {
                UpdateVariardic(pattern, n, args);
            }
        }

        public bool IsChain
        {
            get
            {
                MetaTextLine t = this.FBody.QueryNode("Template");
                // True when FindNodeWithKey finds a "[[Next]]" key under the Template node.
                return t != null && MetaTextLine.FindNodeWithKey(t, "[[Next]]") != null;
            }
        }

        public bool IsVariableContent
        {
            get
            {
                if (this.FIsVariableContent.HasValue)
                    return this.FIsVariableContent.GetValueOrDefault() == true;
                // Searches the whole file body, not only the Template, for a "[[Content]]" key.
                this.FIsVariableContent = MetaTextLine.FindNodeWithKey(this.FBody, "[[Content]]") != null;
                return this.FIsVariableContent.GetValueOrDefault() == true;
            }
        }

        public bool IsVariardic
        {
            get { return this.FIsVariardic; }
        }

        public bool IsClosure
        {
            get { return this.FIsClosure; }
        }

        /// <summary>
        /// The DSL node itself, whose children are the declared arguments and sections.
        /// </summary>
        public MetaTextLine Header { get { return this.FBody.QueryNode("DSL"); } }
    }
}
