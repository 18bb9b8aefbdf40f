/*
 * Shortcuts for registering errors and warnings on a logging stream, including one error per
 * direct child and an error when a line's value is blank.
 */
using Meta = Zalnovel.Meta;

namespace Zalnovel.Model
{
    public static class LoggingStreamExtensions
    {
        public static void RegisterErrorOnAllChildren(this IMetaTextLoggingStream reporter, MetaTextLine l,
            MetaTextSelectionMode mode, string error, IQuickFixActionFactory action = null)
        {
            // Without a factory no quick fix is attached; with one, Create runs once per child, so
            // each error gets its own fix.
            if (action == null)
                foreach (var p in l.Nodes)
                    reporter.RegisterMessage(Meta.Severity.Error, mode, p, error);
            else
                foreach (var p in l.Nodes)
                    reporter.RegisterMessage(Meta.Severity.Error, mode, p, error, action.Create(p));
        }
      
        public static void RegisterErrorIfKeyValueEmpty(this IMetaTextLoggingStream reporter, MetaTextLine l,
            string error, IQuickFixAction action = null)
        {
            // Trimming makes a value of only spaces count as empty. A null action still reaches
            // RegisterMessage as a one-element array holding null, not as an empty array.
            if (string.IsNullOrEmpty(l.KeyValue.Trim()))
                reporter.RegisterMessage(Meta.Severity.Error, MetaTextSelectionMode.Key, l, error, action);
        }

        public static void RegisterWarning(this IMetaTextLoggingStream obj,
            string message)
        {
            obj.RegisterMessage(Meta.Severity.Warning, message);
        }

        public static void RegisterError(this IMetaTextLoggingStream obj,
            string message)
        {
            obj.RegisterMessage(Meta.Severity.Error, message);
        }
    }
}
