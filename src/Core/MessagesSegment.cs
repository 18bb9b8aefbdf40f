/*
 * Assigns numeric ids to message shapes. Each message is reduced to a pattern by removing the
 * children whose values vary (activator fields, index accesses, registers, lambdas), and equal
 * patterns share one index in FPatterns. DumpSegment writes each pattern under a node keyed by its
 * index; LoadSegment reads that layout back by appending.
 */
using System.Collections.Generic;

using Zalnovel.Model;

namespace Zalnovel.Core
{
    public class MessagesSegment
    {
        readonly IList<MetaTextLine> FPatterns = new List<MetaTextLine>();

        /// <summary>
        /// Регистрирует одиннаковые образцы сообщений, отличающиеся только именем переменных (в том числе переменной контекста)
        /// </summary>
        public string RegisterMessage(MetaTextLine msg)
        {
            var pat = MakePattern(msg);
            var idx = SelectPattern(pat);
            // SelectPattern returns Count when nothing matches, which is exactly the index the new
            // pattern receives.
            if (idx == FPatterns.Count)
                FPatterns.Add(pat);
            return idx.ToString();
        }

        private static MetaTextLine MakePattern(MetaTextLine msg)
        {
            var r = msg.Clone();
            var removeList = new List<MetaTextLine>();
            foreach(var child in r.Nodes)
            {
                // Children with non-constant values are removed, so messages that differ only in
                // variable names reduce to the same pattern.
                if (!HNext.IsConstant(child.KeyValue))
                    removeList.Add(child);
            }
            r.RemoveNodes(removeList);
            return r;
        }
        private int SelectPattern(MetaTextLine msg)
        {
            var idx = 0;
            var amount = FPatterns.Count;
            while (idx < amount)
            {
                if (MetaTextLine.IsEqual(msg, FPatterns[idx]))
                    return idx;
                idx++;
            }
            return idx;
        }

        public void LoadSegment(MetaTextLine data)
        {
            foreach (var pat in data.Nodes)
            {
                // Each node must hold at least one child, its pattern. The patterns are appended,
                // so indices match the dump only when the list starts empty.
                FPatterns.Add(pat.Nodes[0]);
            }
        }

        public string DumpSegment()
        {
            var r = "";
            for (var i = 0; i < FPatterns.Count; i++)
            {
                var n = new MetaTextLine(0, i.ToString());
                n.AddChildren(FPatterns[i]);
                r += n.Serialize("");
            }
            return r;
        }
        /// <summary>
        /// True, если нет ни одного образца.
        /// </summary>
        public bool IsEmpty()
        {
            return FPatterns.Count == 0;
        }
    }
}
