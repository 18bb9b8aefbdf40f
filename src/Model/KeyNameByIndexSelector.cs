/*
 * Returns the key of the child at a fixed position and ignores the requested type. When the line
 * has too few children it returns null, and reports the inspection against the line's key if one
 * is set.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    public class KeyNameByIndexSelector : IMetaTextSelector
    {
        public KeyNameByIndexSelector(int index, Inspection ismandatory)
        {
            Index = index;
            IsMandatory = ismandatory;
        }

        /// <summary>
        /// IsMandatory stays null here, so a missing child is silent.
        /// </summary>
        public KeyNameByIndexSelector(int index)
        {
            Index = index;
        }

        public int Index { get; set; }
        public Inspection IsMandatory { get; set; }

        public object Select(System.Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            if (Index < root.Nodes.Count)
                return root.Nodes[Index].Key;

            if (IsMandatory != null)
                DiagnosticsExtensions.RegisterMessage(reporter, MetaTextSelectionMode.Key, root, IsMandatory);
            return null;
        }
    }
}
