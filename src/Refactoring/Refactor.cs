/*
 * Text and tree helpers for script refactoring. UpdateValue resolves each argument and substitutes
 * it through Replace. UpdateProcedureBody and CountChanges walk a line tree with that same
 * substitution, one editing the tree and one only counting. The other helpers compute step labels
 * and short names, or find editor places (the end of a subtree, the start of the next block)
 * through the Parent, Nodes and Index links between lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// "x" becomes "&lt;x&gt;", while "&lt;x&gt;" and "?x" come back unchanged.
        /// </summary>
        public static string MakeVariableName(string var)
        {
            if (var.StartsWith("<") && var.EndsWith(">"))
                return var;
            if (var.StartsWith("?"))
                return var;
            return "<" + var + ">";
        }

        /// <summary>
        /// Arguments are applied in dictionary order, so one replacement can change what later ones
        /// see. A value of the form &lt;alias&gt; is resolved one level through the same
        /// dictionary: with {a: "&lt;b&gt;", b: "5"}, "x &lt;a&gt;" becomes "x 5".
        /// </summary>
        public static string UpdateValue(string s, IDictionary<string, string> arguments)
        {
            var result = s;
            foreach (var item in arguments) {
                var variableName = item.Key.StartsWith("?") ? item.Key : "<" + item.Key + ">";
                string variableValue = item.Value;
                if (variableValue.Length > 1) {
                    if (variableValue[0] == '<' &&
                        variableValue[variableValue.Length - 1] == '>') {
                        var variableAlias = variableValue.Substring(1, variableValue.Length - 2);
                        if (arguments.ContainsKey(variableAlias)) variableValue = arguments[variableAlias];
                    }
                }
                result = Replace(result, variableName, variableValue);
            }
            return result;
        }

        /// <summary>
        /// A match counts only at the end of the text or when followed by a space, comma, '&gt;',
        /// '[' or '.'; otherwise the search moves on by one. Replace("&lt;a&gt;b &lt;a&gt;",
        /// "&lt;a&gt;", "1") skips index 0 and returns "&lt;a&gt;b 1". The search resumes after the
        /// inserted text, so a newval that contains var is not replaced again.
        /// </summary>
        public static string Replace(string result, string var, string newval)
        {
            var pos = 0;
            while (pos >= 0) {
                pos = result.IndexOf(var, pos, StringComparison.Ordinal);
                if (pos == -1) return result;
                else {
                    if (result.Length > pos + var.Length) {
                        if (result[pos + var.Length] != ' ' && result[pos + var.Length] != ',' &&
                            result[pos + var.Length] != '>' && result[pos + var.Length] != '[' &&
                            result[pos + var.Length] != '.') {
                            pos++;
                            continue;
                        }
                    }

                    var s = result.Substring(0, pos);
                    s += newval;
                    s += result.Substring(pos + var.Length);
                    result = s;
                    pos += newval.Length;
                }
            }
            return result;
        }

        /// <summary>
        /// Trims, then removes one enclosing pair of angle brackets; UnwindVariableName does the
        /// same without trimming.
        /// </summary>
        public static string GetVariableName(string s)
        {
            var result = s.Trim();
            if (result.StartsWith("<", StringComparison.InvariantCulture) && result.EndsWith(">", StringComparison.InvariantCulture))
                result = result.Substring(1, result.Length - 2);
            return result;
        }

        /// <summary>
        /// A known name returns its mapped value in angle brackets; an unknown name comes back
        /// unchanged.
        /// </summary>
        public static string Eval(string p, IDictionary<string, string> variables)
        {
            string value;
            return variables.TryGetValue(p, out value) ? "<" + value + ">" : p;
        }

        /// <summary>
        /// Numeric steps are incremented and zero-padded to at least the old width: "09" gives "10"
        /// and "99" gives "100". Otherwise the last character is advanced while it stays at or
        /// below 122 ('z'): "1a" gives "1b", but "az" gives "aza". An empty step throws, since
        /// step[l - 1] is out of range.
        /// </summary>
        public static string IncreaseStep(string step)
        {
            int n;
            if (int.TryParse(step, out n)) {
                n++;
                return n.ToString(CultureInfo.InvariantCulture).PadLeft(step.Length, '0');
            }
            var l = step.Length;
            var prefLast = step[l - 1] + 1;
            return prefLast <= 122 ? step.Substring(0, l - 1) + (char)prefLast : step + 'a';
        }

        /// <summary>
        /// The first section is "00"; each later one follows the key of the last existing child.
        /// </summary>
        public static string QueryNextSectionIndex(MetaTextLine root)
        {
            var nc = root.Nodes.Count;
            if (nc == 0) return "00";
            else return IncreaseStep(root.Nodes[nc - 1].Key);
        }

        /// <summary>
        /// Works like IncreaseStep, except that a step starting with "*" or "-", alone or followed
        /// by a space, keeps just that bullet: "* " gives "*". Only the first two characters are
        /// compared, so "*x" takes the letter path and gives "*y".
        /// </summary>
        public static string IncreaseScenarioStep(string step)
        {
            int n;
            if (int.TryParse(step, out n)) {
                n++;
                return n.ToString(CultureInfo.InvariantCulture).PadLeft(step.Length, '0');
            }
            var prefix = step;
            if (prefix.Length > 2) prefix = prefix.Substring(0, 2);

            switch (prefix) {
                case "* ":
                case "*":
                    return "*";
                case "- ":
                case "-":
                    return "-";
                default:
                {
                    var l = step.Length;
                    var prefLast = step[l - 1] + 1;
                    if (prefLast <= 122) return step.Substring(0, l - 1) + (char)prefLast;
                    break;
                }
            }
            return step + 'a';
        }

        public static string DecapitalizeFirstLetter(string p)
        {
            return p.Length > 1 ? (p.Substring(0, 1).ToLower() + p.Substring(1)) : p;
        }

        /// <summary>
        /// Follows the last child down to a leaf and returns a place built from that leaf's Length
        /// and Index, which is the end of the subtree's last line.
        /// </summary>
        public static Place SelectLastLine(MetaTextLine l)
        {
            for (;;)
            {
                var nc = l.Nodes.Count;
                if (l.Nodes.Count == 0) return new Place(l.Length, l.Index);
                l = l.Nodes[nc - 1];
            }
        }

        /// <summary>
        /// Recursive form of the same descent, returning the deepest last descendant, or s itself
        /// when it has no children.
        /// </summary>
        public static MetaTextLine FindLatestChildrenLine(MetaTextLine s)
        {
            var count = s.Nodes.Count;
            if (count > 0)
            {
                count--;
                return FindLatestChildrenLine(s.Nodes[count]);
            }
            return s;
        }

        public static string MakeSpace(int p)
        {
            return "".PadRight(p, ' ');
        }

        public static Place SelectBlocks(IList<string> lines, MetaTextLine start, int count)
        {
            var parent = start.Parent;
            var i = 0; var max = parent.Nodes.Count;
            while (i < max) { if (parent.Nodes[i] == start) break; i++; }
            if (i + count < max)
            {
                var p = parent.Nodes[i + count].Index;

                while (p > 0)
                {
                    if (lines[p - 1].Trim().StartsWith(";") || lines[p - 1].Trim().StartsWith("|")) p--;
                    else break;
                }

                return new Place(0, p);
            }
            return SelectLastLine(parent.Nodes[max - 1]);
        }

        /// <summary>
        /// Matches start with MetaTextLine.IsEqual and ends at the subtree end of sibling i + count
        /// - 1: with i = 1 and count = 2, that is sibling 2.
        /// </summary>
        public static Place SelectBlocks(MetaTextLine start, int count)
        {
            var parent = start.Parent;
            var i = 0;
            int max = parent.Nodes.Count;
            while (i < max) { if (MetaTextLine.IsEqual(parent.Nodes[i], start)) break; i++; }
            if (i + count - 1 < max)
            {
                return SelectLastLine(parent.Nodes[i + count - 1]);
            }
            return SelectLastLine(parent.Nodes[max - 1]);
        }

        /// <summary>
        /// Walks up to the nearest line whose Key parses as an integer; the self-parent check stops
        /// the walk at a root that points to itself.
        /// </summary>
        public static MetaTextLine FindStep(MetaTextLine l)
        {
            while (l != null)
            {
                int tmp;
                if (int.TryParse(l.Key, out tmp)) return l;
                if (l == l.Parent) return null;
                l = l.Parent;
            }
            return null;
        }

        /// <summary>
        /// If s has a next sibling, returns the end of the line just before that sibling. If s is
        /// the last child, returns the end of its deepest last descendant. With no parent, or when
        /// s is not found by reference, returns the end of s.
        /// </summary>
        public static Place FindPlaceToInsertAfterBlock(IList<MetaTextLine> lines, MetaTextLine s)
        {
            if (s.Parent != null)
            {
                var count = s.Parent.Nodes.Count;
                for (var k = 0; k < count; k++)
                {
                    if (s.Parent.Nodes[k] == s)
                    {
                        k++;
                        if (k < count)
                        {
                            var firstLine = s.Parent.Nodes[k].Index;
                            firstLine--;
                            var firstCol = lines[firstLine].Length;
                            return new Place(firstCol, firstLine);
                        }
                        if (k == count)
                        {
                            var endChild = FindLatestChildrenLine(s.Parent.Nodes[k - 1]);
                            var firstLine = endChild.Index;
                            var firstCol = lines[firstLine].Length;
                            return new Place(firstCol, firstLine);
                        }
                        break;
                    }
                }
            }
            return new Place(s.Length, s.Index);
        }

        /// <summary>
        /// Takes the part after the first dot (a dot at index 0 is ignored), then shortens names
        /// that have two or more capitals: "proto.GetUserInfo" gives "Gui".
        /// </summary>
        public static string NameOf(string protocol)
        {
            var n = protocol.IndexOf(".", StringComparison.Ordinal);
            return CheckNameComplexity(n > 0 ? protocol.Substring(n + 1) : protocol);
        }

        /// <summary>
        /// Keeps the first capital as it is and lower-cases the others; with zero or one capital
        /// the name is returned whole.
        /// </summary>
        private static string CheckNameComplexity(string p)
        {
            var chars = GetCamelCaseLetters(p);
            if (chars.Length <= 1) return p;
            var r = chars[0];
            for (var i = 1; i < chars.Length; i++) r += chars[i].ToLower();
            return r;
        }

        private static string[] GetCamelCaseLetters(string p)
        {
            var chars = new List<string>();
            foreach (var c in p) if (char.IsUpper(c)) chars.Add(new string(c, 1));
            return chars.ToArray();
        }

        public static string SimplifyString(string pattern)
        {
            return pattern.StartsWith("\"") && pattern.EndsWith("\"") ? pattern.Substring(1, pattern.Length - 2) : pattern;
        }

        /// <summary>
        /// Children are handled first: each value is substituted and its subtree is processed
        /// recursively. Keys are collected so that nodes are removed and re-added only after the
        /// loop over body.Nodes ends. A key that changes is re-added with the new key, its old
        /// value and its children. Under a body whose value is "Set", an unchanged key that is
        /// itself an argument name is replaced by that argument: key "x" with {x: "count"} becomes
        /// "count".
        /// </summary>
        public static void UpdateProcedureBody(MetaTextLine body, Dictionary<string, string> arguments)
        {
            var keys = new List<string>();
            foreach (var node in body.Nodes)
            {
                keys.Add(node.Key);
                var updatedVal = UpdateValue(node.KeyValue, arguments);
                node.KeyValue = updatedVal;
                UpdateProcedureBody(node, arguments);
            }

            var isSetValue = body.KeyValue == "Set";
            foreach (var nodeKey in keys)
            {
                var updatedKey = UpdateValue(nodeKey, arguments);
                if (updatedKey != nodeKey)
                {
                    // update node key
                    var removed = body.QueryNode(nodeKey);
                    body.RemoveNode(removed);
                    body.AddChildren(updatedKey, removed.KeyValue).SetChildren(removed.Nodes);
                }
                else
                {
                    if (isSetValue && arguments.ContainsKey(nodeKey))
                    {
                        // update set value
                        var removed = body.QueryNode(nodeKey);
                        body.RemoveNode(removed);
                        body.AddChildren(arguments[nodeKey], removed.KeyValue).SetChildren(removed.Nodes);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors UpdateProcedureBody without editing, counting each changed value, changed key
        /// and Set rename; the two methods must be kept in step.
        /// </summary>
        public static int CountChanges(MetaTextLine body, Dictionary<string, string> arguments)
        {
            var result = 0;
            var keys = new List<string>();
            foreach (var node in body.Nodes)
            {
                keys.Add(node.Key);
                var updatedVal = UpdateValue(node.KeyValue, arguments);
                if (node.KeyValue != updatedVal) result++;
                result += CountChanges(node, arguments);
            }

            var isSetValue = body.KeyValue == "Set";
            foreach (var nodeKey in keys)
            {
                var updatedKey = UpdateValue(nodeKey, arguments);
                if (updatedKey != nodeKey)
                {
                    result++;
                }
                else
                {
                    if (isSetValue && arguments.ContainsKey(nodeKey))
                    {
                        result++;
                    }
                }
            }
            return result;
        }

        public static string UnwindVariableName(string @var)
        {
            if (@var.StartsWith("<") && @var.EndsWith(">"))
                return @var.Substring(1, @var.Length - 2);
            return @var;
        }

        public static string CapitalizeFirstLetter(string p)
        {
            return p.Length > 1 ? (p.Substring(0, 1).ToUpper() + p.Substring(1)) : p;
        }
    }
}
