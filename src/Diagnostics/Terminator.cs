/*
 * Implements the logging interface by discarding every message, marker and region, through one
 * shared instance.
 */
using Zalnovel.Model;

namespace Zalnovel.Diagnostics
{
    public class Terminator : IMetaTextLoggingStream
    {
        /// <summary>
        /// The instance keeps no state apart from FileName, so a single one serves all callers.
        /// </summary>
        private static readonly IMetaTextLoggingStream FInstance = new Terminator();
        public void RegisterMessage(Meta.Severity s, MetaTextSelectionMode mode, MetaTextLine node, string message, params IQuickFixAction[] quickFix)
        {
        }

        public void RegisterMessage(Meta.Severity s, int line, int start, int stop, string error, params IQuickFixAction[] quickFix)
        {
        }

        public void RegisterMessage(Meta.Severity s, string error, params IQuickFixAction[] quickFix)
        {
        }

        public void RegisterMarker(int line, string message)
        {
        }

        public void RegisterRegion(int line, string message)
        {
        }

        public string FileName { get; set; }

        public static IMetaTextLoggingStream Instance
        {
            get { return FInstance; }
        }

    }
}
