/*
 * Reports validation errors by formatting a message id through Decoder, with "Error" as the first
 * argument, and registering the text as an error on Stream. The error can be file-wide, on a
 * line's key, or on a chosen part of a line. Both properties must be set before any Fail call.
 */
#region Using Directives

using System.Runtime.CompilerServices;
using Zalnovel.Meta;
using Zalnovel.Model;

#endregion

namespace Zalnovel.Model
{
    public class Assert
    {
        public IMessageDecoder Decoder { get; set; }
        public IMetaTextLoggingStream Stream { get; set; }

        public void Fail(string id, params IQuickFixAction[] quickFixes)
        {
            string error = Decoder.FormatMessage("Error", id);
            Stream.RegisterMessage(Severity.Error, error,quickFixes);
        }

        public void Fail(MetaTextLine  l, string id, params IQuickFixAction[] quickFixes)
        {
            string error = Decoder.FormatMessage("Error", id);
            Stream.RegisterMessage(Meta.Severity.Error, MetaTextSelectionMode.Key, l, error, quickFixes);
        }

        public void Fail(MetaTextSelectionMode mode, MetaTextLine l, string id, params IQuickFixAction[] quickFixes)
        {
            string error = Decoder.FormatMessage("Error", id);
            Stream.RegisterMessage(Meta.Severity.Error, mode, l, error, quickFixes);
        }

        /// <summary>
        /// Only an empty child list triggers the error, and the line's key is highlighted.
        /// </summary>
        public void HasNodes(MetaTextLine l, string id, params IQuickFixAction[] quickFixes)
        {
            if (l.Nodes.Count == 0)
                Fail(l, id, quickFixes);
        }
    }
}
