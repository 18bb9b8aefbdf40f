/*
 * Lets an Inspection be reported directly, passing its severity and text to the logger.
 */
using Zalnovel.Meta;

namespace Zalnovel.Model
{
    public static class DiagnosticsExtensions
    {
        public static void RegisterMessage(this IMetaTextLoggingStream reporter, MetaTextSelectionMode mode, MetaTextLine l, Inspection inspection) =>
            reporter.RegisterMessage( inspection.Severity, mode, l, inspection.Error );
        public static void RegisterErrorOnAllChildNodes(this IMetaTextLoggingStream reporter, MetaTextLine l, Inspection inspection)
        {
            // Reports once per direct child, each marked by its key; a node with no children
            // reports nothing.
            foreach (var child in l.Nodes)
                reporter.RegisterMessage(inspection.Severity, MetaTextSelectionMode.Key, child, inspection.Error);
        }
    }
}
