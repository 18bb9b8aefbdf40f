/*
 * Reads the value of the child at a fixed position and converts it to the requested type through
 * MetaTextTypeConverter, which throws for unsupported types. With too few children it returns null
 * and reports the optional inspection on the line's key.
 */
using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    public class KeyValueByIndexSelector : IMetaTextSelector
    {
        public KeyValueByIndexSelector(int index, Inspection ismandatory)
        {
            Index = index;
            IsMandatory = ismandatory;
        }

        public KeyValueByIndexSelector(int index)
        {
            Index = index;
        }

        public int Index { get; set; }
        public Inspection IsMandatory { get; set; }

        public object Select(System.Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            if (Index < root.Nodes.Count)
                return MetaTextTypeConverter.Convert(t, root.Nodes[Index].KeyValue);
            if (IsMandatory != null)
                DiagnosticsExtensions.RegisterMessage(reporter, MetaTextSelectionMode.Key, root, IsMandatory);
            return null;
        }
    }
}
