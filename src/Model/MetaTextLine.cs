/*
 * Models one line of an indented key/value text as a tree node. It keeps the raw text and parses
 * the key, value and documentation from it on demand. The key ends at the first ':', ';' or '|'
 * outside double quotes and angle brackets. The value runs from there to the next ';' or '|'.
 * Documentation follows a '|'. Children live in FNodes and are also indexed by key in NodesIndex,
 * which the Value setter keeps current through the parent.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalnovel;
using Zalnovel.Meta;
using Zalnovel.Platform;

#endregion

namespace Zalnovel.Model
{
    public class MetaTextLine : Node<string, MetaTextLine>, IComparable<MetaTextLine>
    {
        /// <summary>
        /// Raw line text; FKeyName and FKeyValue cache the parsed parts, and an empty cache means
        /// parse again.
        /// </summary>
        private string FValue;
        private string FKeyName;
        private string FKeyValue;

        public override string  Value
        {
            get => FValue;
            set
            {
                // The old key is read before the text changes. Both caches are then emptied so the
                // new text is reparsed, and the parent moves its index entry from the old key to
                // the new one.
                var oldKey = Key;
                FValue = value;
                FKeyName = string.Empty;
                FKeyValue = string.Empty;
                Parent?.RenameKey(oldKey, Key, this);
            }
        }

        private void RenameKey(string oldKey, string newKey, MetaTextLine l)
        {
            NodesIndex.Remove(oldKey);
            NodesIndex[newKey] = l;
        }

        #region Ctors

        public MetaTextLine(int index, string data)
        {
            Index = index;
            FValue = data;
        }

        public MetaTextLine(string key)
        {
            Index = 0;
            FKeyName = key;
            FKeyValue = "";
            FValue = key;
        }

        /// <summary>
        /// (3, "size", "10") gives the text "size : 10", with both caches already filled.
        /// </summary>
        public MetaTextLine(int index, string key, string value)
        {
            Index = index;
            FValue = key + " : " + value;
            FKeyName = key;
            FKeyValue = value;
        }

        public MetaTextLine(int index, string key, string value, string documentation)
        {
            Index = index;
            FValue = key + " : " + value + " | " + documentation;
            FKeyName = key;
            FKeyValue = value;
        }

        /// <summary>
        /// The text is set before AddChild so that the parent indexes this line under the right
        /// key.
        /// </summary>
        public MetaTextLine(string key, string value, MetaTextLine parent)
        {
            Index = 0;
            FValue = key + " : " + value;
            FKeyName = key;
            FKeyValue = value;
            parent.AddChild(this);
            Parent = parent;
        }

        public MetaTextLine(int index, string data, MetaTextLine parent)
        {
            Index = index;
            FValue = data;
            parent.AddChild(this);
            Parent = parent;
        }

        public MetaTextLine(string data, MetaTextLine parent)
        {
            Index = 0;
            FValue = data;
            parent.AddChild(this);
            Parent = parent;
        }

        #endregion
        
        /// <summary>
        /// Returns the following sibling, or null for the last one; Parent must not be null.
        /// </summary>
        public MetaTextLine GetNext()
        {
            int ind = Parent.FNodes.IndexOf(this);
            ind = ind + 1;
            if (Parent.FNodes.Count <= ind)
                return null;
            return Parent.FNodes[ind];
        }

        /// <summary>
        /// NonUtx lines keep children only in the list. When two children share a key, the list
        /// keeps both but the index points to the later one.
        /// </summary>
        public void AddChild(MetaTextLine l)
        {
            if (!NonUtx)
                NodesIndex[l.Key] = l;
            FNodes.Add(l);
        }

        public int DividerPosition => FindDivider(FValue);

        public int CommentPosition
        {
            get
            {
                string v = FValue;
                int startPos = FindDivider(v);
                return FindComment(v, startPos);
            }
        }

        /// <summary>
        /// Toggles a quoted state on each '"' and counts '&lt;' '&gt;' nesting. It returns the
        /// first ';' or '|' outside quotes at nesting zero, or the length if there is none. A
        /// '&gt;' right after '-', or at position 0 or 1, does not lower the nesting. For "a : b |
        /// doc" started at 2, the result is 6.
        /// </summary>
        private static int FindComment(string v, int startPos)
        {
            bool state = false;
            int nested = 0;
            int l = v.Length;
            while (startPos < l)
            {
                switch (v[startPos])
                {
                    case '"':
                        state = !state;
                        break;
                    case ';':
                    case '|':
                        if (!state && nested == 0)
                        {
                            return startPos;
                        }
                        break;
                    case '<':
                        nested++;
                        break;
                    case '>':
                        if (startPos > 1 && v[startPos - 1] != '-')
                            nested--;
                        break;
                }
                startPos++;
            }
            return l;
        }

        /// <summary>
        /// Unlike FindComment, every '&gt;' lowers the nesting here. In "k&lt;a:b&gt; : c" the
        /// bracketed ':' is skipped and 7 is returned; with no divider the text length is returned.
        /// </summary>
        private static int FindDivider(string v)
        {
            bool state = false;
            int nested = 0;
            int i = 0;
            int l = v.Length;
            while (i < l)
            {
                char ch = v[i];
                switch (ch)
                {
                    case '"':
                        state = !state;
                        break;
                    case '<':
                        nested++;
                        break;
                    case '>':
                        nested--;
                        break;
                    default:
                        if ((ch == ';') || (ch == ':') || (ch == '|'))
                        {
                            if (!state && nested == 0)
                            {
                                return i;
                            }
                        }
                        break;
                }
                i++;
            }
            return l;
        }
        private static int FindDivider(string v, int start)
        {
            bool state = false;
            int nested = 0;
            int l = v.Length;
            while (start < l)
            {
                char ch = v[start];
                switch (ch)
                {
                    case '"':
                        state = !state;
                        break;
                    case '<':
                        nested++;
                        break;
                    case '>':
                        nested--;
                        break;
                    default:
                        if ((ch == ';') || (ch == ':') || (ch == '|'))
                        {
                            if (!state && nested == 0)
                            {
                                return start;
                            }
                        }
                        break;
                }
                start++;
            }
            return l;
        }


        /// <summary>
        /// Counts leading characters with a code up to a space, so each tab or control character
        /// counts as one.
        /// </summary>
        public int IdentSize
        {
            get
            {
                int i = 0;
                int l = FValue.Length;
                while ((i < l) && (FValue[i] <= ' '))
                    i++;
                return i;
            }
        }

        public override string Name
        {
            get => Key;
            set
            {
            }
        }

        public string Key
        {
            get
            {
                // For "  size : 10" the divider is at 7, and trimming gives "size". A key that
                // parses as empty is reparsed on every call.
                if (string.IsNullOrEmpty(FKeyName))
                {
                    string v = FValue;
                    if (string.IsNullOrEmpty(v)) return "";
                    int pos = FindDivider(v);
                    FKeyName = v.Substring(0, pos).Trim();
                }
                return FKeyName;
            }
            // The text from the divider on is kept and the new key is put in front of it. So "old
            // : 5" renamed to "new" becomes "new: 5", and the space before the divider is lost.
            // Text with no divider, or text starting with one, is replaced by the key alone. Going
            // through Value keeps the parent index in step.
            set
            {
                string v = FValue;
                if (string.IsNullOrEmpty(v))
                {
                    Value = value;
                    FKeyName = value.Trim();
                    return;
                }

                int pos = FindDivider(v);
                if (pos > 0)
                {
                    var s = v.Substring(pos);
                    Value = value +s;
                }
                else  Value = value;
                FKeyName = value;
            }
        }

        public string KeyValue
        {
            get
            {
                // Otherwise the value is the trimmed text between the divider and the comment. For
                // "a : b | doc" that is positions 3 to 6, giving "b". For "name ; note" the
                // divider is the ';' and the comment starts at that same spot, so the result is
                // "".
                if (!string.IsNullOrEmpty(FKeyValue)) return FKeyValue;
                string v = FValue;
                int divider = FindDivider(v);
                int comment = FindComment(v, divider);
                if (comment > divider)
                {
                    divider++;
                    FKeyValue = v.Substring(divider, comment - divider).Trim();
                    return FKeyValue;
                }
                return "";
            }
            set
            {
                // The text is rebuilt as the trimmed key part plus " : " plus the value, which
                // drops any comment or documentation. "a : b | doc" set to "c" becomes "a : c",
                // and "key" set to "5" becomes "key : 5". An empty value cuts the text just before
                // the divider.
                FKeyValue = value;
                string v = FValue;
                int divider = FindDivider(v);
                if (string.IsNullOrEmpty(value))
                {
                    FValue = divider > 0 ? v.Substring(0, divider) : FValue.TrimEnd();
                    return;
                }
                FValue = (divider > 0 ? v.Substring(0, divider).TrimEnd() : FValue.TrimEnd()) + " : " + value;
            }
        }


        /// <summary>
        /// Strips a trailing comment from raw text. With no ':' it cuts at the first ';' or '|'.
        /// Otherwise it skips the blanks after the first ':', which is found by a plain search even
        /// inside quotes. It then skips directly following quoted strings and '&lt;' '&gt;' blocks,
        /// honouring backslash escapes and nesting, and cuts at the next ';' or '|'. For k : "a;b"
        /// ; c the cut falls at 10, so the trailing space stays.
        /// </summary>
        public static string RemoveComments(string s)
        {
            int p = s.IndexOf(":", StringComparison.Ordinal);

            if (p < 0)
            {
                int l1 = s.IndexOf(";", StringComparison.Ordinal);
                if (l1 < 0) l1 = s.Length;
                int l2 = s.IndexOf("|", StringComparison.Ordinal);
                if (l2 < 0) l2 = s.Length;
                int l3 = System.Math.Min(l1, l2);
                return s.Substring(0, l3);
            }
            p++;
            while (p < s.Length)
                if (s[p] <= ' ')
                    p++;
                else
                    break;

            while (p < s.Length)
            {
                if (s[p] == '"')
                {
                    p++;
                    int v = 1;
                    while ((p < s.Length) && (v > 0))
                    {
                        if ((s[p - 1] != '\\') && (s[p] == '"'))
                            v--;
                        p++;
                    }
                    continue;
                }
                break;
            }

            while (p < s.Length)
            {
                if (s[p] == '<')
                {
                    p++;
                    int v = 1;
                    while ((p < s.Length) && (v > 0))
                    {
                        if ((s[p - 1] != '\\') && (s[p] == '>'))
                            v--;
                        if ((s[p - 1] != '\\') && (s[p] == '<'))
                            v++;
                        int a = p;
                        while ((p < s.Length) && (s[p] == '\"'))
                        {
                            p++;
                            int w;
                            for (w = 1; (p < s.Length) && (w > 0); p++)
                                if ((s[p - 1] != '\\') && (s[p] == '\"'))
                                    w--;
                        }
                        if (a == p)
                            p++;
                    }
                    continue;
                }
                break;
            }


            int l11 = s.IndexOf(";", p, StringComparison.Ordinal);
            if (l11 < 0) l11 = s.Length;
            int l21 = s.IndexOf("|", p, StringComparison.Ordinal);
            if (l21 < 0) l21 = s.Length;
            int l = System.Math.Min(l11, l21);
            var r = s.Substring(0, l);
            return r;
        }

        public string Serialize(string ident = "")
        {
            // Writes the key alone when the value is empty, otherwise "Key : KeyValue"; comments
            // and documentation are not written back. Children go two spaces deeper, except under
            // "<root>" or a line with empty text.
            string result = ident;
            string newIdent;

            if (!string.IsNullOrEmpty(FValue))
            {
                if (string.IsNullOrEmpty( KeyValue))
                    result += Key;
                else result = result + Key + " : " + KeyValue;
                newIdent = Key != "<root>" ? "  " : "";
                result += Environment.NewLine;
            }
            else newIdent = "";
            // Children's raw text is written verbatim, each ended by "\n" rather than the platform
            // newline, and their own children are not written.
            if (KeyValue == "@nonutx")
            {
                foreach (var t in FNodes)
                {
                    result += t.Value;
                    result += "\n";
                }
            }
            else
            {
                foreach (var t in FNodes)
                    result += t.Serialize(ident + newIdent);
            }
            return result;
        }

        public string Documentation
        {
            get
            {
                // Returns the trimmed text after the first '|' at or after the comment position,
                // so "a : b | doc" gives "doc"; a text with no '|' gives "".
                int pos = CommentPosition;
                string v = FValue;
                if (pos >= 0)
                    pos = v.IndexOf("|", pos, StringComparison.Ordinal);
                if (pos < 0) pos = v.Length;
                else pos = pos + 1;
                int dpos = v.LastIndexOf("|", StringComparison.Ordinal);
                if (dpos >= 0 && pos >= dpos)
                    pos = dpos + 1;
                return v.Substring(pos).Trim();
            }
        }

        /// <summary>
        /// Goes through Value so each changed key is re-indexed in its parent, then recurses into
        /// the children.
        /// </summary>
        public void Replace(string token, string value)
        {
            Value = FValue.Replace(token, value);
            foreach (var i in FNodes)
                i.Replace(token, value);
        }
        
        public IList<string> GetChildKeyNames()
        {
            var list = new List<string>(FNodes.Count);
            foreach (var t in FNodes)
                list.Add(t.Key);
            return list;
        }
        
        /// <summary>
        /// Children of h1 are looked up in h2 by key, so child order, comments and documentation do
        /// not affect the result.
        /// </summary>
        public static bool IsEqual(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.Key != h2.Key || h1.KeyValue != h2.KeyValue || h1.Nodes.Count != h2.Nodes.Count) return false;
            foreach (var i in h1.Nodes)
            {
                var r = h2.QueryNode(i.Key);
                if (r == null || !IsEqualInternal(i, r))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The key is not compared, because the caller already paired the two lines by key.
        /// </summary>
        public static bool IsEqualInternal(MetaTextLine h1, MetaTextLine h2)
        {
            if (h1.KeyValue != h2.KeyValue || h1.Nodes.Count != h2.Nodes.Count) return false;
            foreach (var i in h1.Nodes)
            {
                var r = h2.QueryNode(i.Key);
                if (r == null || !IsEqualInternal(i, r))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Multiset comparison: each item of l1 consumes the first unused IsEqual match from a copy
        /// of l2, so duplicates must match in number. The cost is quadratic.
        /// </summary>
        public static bool CompareBlocks(
            IList<MetaTextLine> l1,
            IList<MetaTextLine> l2
            )
        {
            int l = l1.Count;
            if (l != l2.Count) return false;
            var list = new List<MetaTextLine>(l2);
            for (int i = 0; i < l; i++)
            {
                bool found = false;
                for (int j = 0; j < list.Count; j++)
                    if (IsEqual(l1[i], list[j]))
                    {
                        found = true;
                        list.RemoveAt(j);
                        break;
                    }
                if (!found) return false;
            }
            return true;
        }

        /// <summary>
        /// A child that exists but has an empty value yields "", not dflt.
        /// </summary>
        public string GetSubkeyValue(string name, string dflt = "")
        {
            var r = QueryNode(name);
            if (r != null) return r.KeyValue;
            return dflt;
        }

        public T GetSubkeyValue<T>(string name, T dflt = default)
        {
            var r = QueryNode(name);
            if (r != null)
                return Variant.CastTo<T, string>(r.KeyValue);
            return dflt;
        }

        /// <summary>
        /// Unlike AddChild, an existing index entry under the same key is kept.
        /// </summary>
        public void Insert(int p, MetaTextLine l)
        {
            FNodes.Insert(p, l);
            if (NodesIndex != null && !NodesIndex.ContainsKey(l.Key))
                NodesIndex.Add(l.Key, l);
            l.Parent = this;
        }

        public void SetChildren(IEnumerable<MetaTextLine> list)
        {
            Clear();
            foreach (var i in list)
            {
                AddChild(i);
                i.Parent = this;
            }
        }

        public MetaTextLine AddNode(string p)
        {
            var item = new MetaTextLine(0, p);
            AddChildren(item);
            return item;
        }

        /// <summary>
        /// The value goes through ToString, so a null value throws NullReferenceException.
        /// </summary>
        public MetaTextLine AddChildren<T>(string key, T value)
        {
            var item = new MetaTextLine(0, key, value.ToString());
            AddChildren(item);
            return item;
        }
        
        public MetaTextLine AddChildren<T>(string key, T value, string documentation)
        {
            var item = new MetaTextLine(0, key, value.ToString(), documentation);
            AddChildren(item);
            return item;
        }

        public void AddChildren(MetaTextLine l)
        {
            AddNode(l);
            l.Parent = this;
        }

        public void AddRange(IEnumerable<MetaTextLine> list)
        {
            foreach (var i in list)
                AddChildren(i);
        }
        
        /// <summary>
        /// Copies the text and the children only: Index becomes 0, and HasTimeOut, TimeOut, NonUtx
        /// and Parameter are not copied.
        /// </summary>
        public MetaTextLine Clone()
        {
            var t = new MetaTextLine(0, FValue);
            foreach (var i in Nodes)
                t.AddChildren(i.Clone());
            return t;
        }

        /// <summary>
        /// When a child with the same key exists, l's children are merged into it recursively and
        /// l's own value is ignored; otherwise l itself becomes a child. Merging "a" with child "x"
        /// into an existing "a" that has child "y" gives "a" with "y" then "x".
        /// </summary>
        public void AddOrMergeChildren(MetaTextLine l)
        {
            var defn = QueryNode(l.Key);
            if (defn != null)
            {
                foreach (var n in l.Nodes)
                    defn.AddOrMergeChildren(n);
            }
            else
                AddChildren(l);
        }

        /// <summary>
        /// Ident returns as many spaces as IdentSize counts, even when the indent uses tabs; an
        /// unknown mode returns "".
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public string SelectPart(MetaTextSelectionMode mode)
        {
            switch (mode)
            {
                case MetaTextSelectionMode.Key:
                    return Key;
                case MetaTextSelectionMode.Value:
                    return KeyValue;
                case MetaTextSelectionMode.AllText:
                    return Value;
                case MetaTextSelectionMode.Ident:
                    return new string(' ', IdentSize);
                default:
                    return "";
            }
        }

        /// <summary>
        /// When keys repeat the last child wins, and NonUtx is not checked here.
        /// </summary>
        public void RebuildIndex()
        {
            NodesIndex.Clear();
            foreach (var t in FNodes)
                NodesIndex[t.Key] = t;
        }

        public bool HasTimeOut { get; set; }
        public string TimeOut { get; set; }
        public bool NonUtx { get; set; }

        /// <summary>
        /// Zero or one line counts as equal; otherwise every line must equal the first.
        /// </summary>
        public static bool IsEqual(IList<MetaTextLine> nodes)
        {
            int l = nodes.Count;
            if (nodes.Count>1)
            { 
            var n = nodes[0];
            for (int i = 1; i < l; i++)
                if (!IsEqual(n, nodes[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the first line of each IsEqual group, in the original order.
        /// </summary>
        public static IList<MetaTextLine> FindUniqueNodes(IList<MetaTextLine> nodes)
        {
            var r = new List<MetaTextLine> (nodes.Count);
            foreach (var n in nodes)
                if (!Contains(r, n))
                    r.Add(n);
            return r;
        }

        public static bool Contains(IEnumerable<MetaTextLine> nodes, MetaTextLine node)
        {
            foreach (var n in nodes)
                if (IsEqual(n, node))
                    return true;
            return false;
        }

        public string Parameter { get; set; }

        /// <summary>
        /// Follows a backslash path one key per step, so a\b finds child a and then its child b,
        /// returning null at the first missing step. A leading backslash is kept as part of the
        /// key.
        /// </summary>
        public MetaTextLine Select(string var)
        {
            int pos = var.IndexOf("\\", StringComparison.Ordinal);
            if (pos > 0)
            {
                var n = QueryNode(var.Substring(0, pos));
                return n?.Select(var.Substring(pos + 1));
            }
            return QueryNode(var);
        }

        /// <summary>
        /// A missing child is added as "name : " with an empty value, so the result is never null.
        /// </summary>
        public MetaTextLine QueryOrCreateNode(string name)
        {
            var node = QueryNode(name);
            if (node != null) return node;
            node = this.AddChildren(name, "");
            return node;
        }

        public MetaTextLine SelectOrCreate(string var)
        {
            int pos = var.IndexOf("\\", StringComparison.Ordinal);
            if (pos > 0)
            {
                var n = QueryOrCreateNode(var.Substring(0, pos));
                return n?.SelectOrCreate(var.Substring(pos + 1));
            }
            return QueryOrCreateNode(var);
        }

        /// <summary>
        /// Pre-order search that tests node itself first and returns the first match.
        /// </summary>
        public static MetaTextLine FindNodeWithKey(MetaTextLine node, string key)
        {
            if (node.Key == key) return node;
            foreach (var t in node.Nodes)
            {
                var n = FindNodeWithKey(t, key);
                if (n != null) return n;
            }
            return null;
        }

        public List<MetaTextLine> FilterNodes(Func<MetaTextLine, bool> predicate)
        {
            var result = new List<MetaTextLine>();
            foreach (var n in Nodes)
                if (predicate(n))
                    result.Add(n);
            return result;
        }

        public void InvokeOnNodes(Action<MetaTextLine> f)
        {
            foreach (var n in Nodes)
                f(n);
        }
        public bool CheckOnTree(Func<MetaTextLine,bool> f)
        {
            if (f(this)) return true;
            foreach (var n in Nodes)
                if (n.CheckOnTree(f)) return true;
            return false;
        }

        public void InvokeOnNodes<T>(Action<MetaTextLine,T> f, T arg)
        {
            foreach (var n in Nodes)
                f(n,arg);
        }

        public int Index { get; private set; }

        public bool IsNumericKey => Zalnovel.Platform.Math.IsNumber(Key);

        public int Length => FValue.Length;

        /// <summary>
        /// Sorts by ordinal key through CompareTo; the key index is unaffected.
        /// </summary>
        public void SortChildren()
        {
            FNodes.Sort();
        }

        public void Clear()
        {
            ClearNodes();
        }

        public int CompareTo(MetaTextLine other)
        {
            return string.CompareOrdinal(Key, other.Key);
        }
    }
}
