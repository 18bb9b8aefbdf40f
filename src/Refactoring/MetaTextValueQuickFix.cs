/*
 * Base for quick fixes that rewrite the value part of a key/value line through the document
 * controller.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class MetaTextValueQuickFix : QuickFix
    {
        protected MetaTextValueQuickFix(string name, MetaTextLine line)
            : base(name, line)
        {
        }

        protected static void ChangeValueTo(ITextDocumentController controller, MetaTextLine script, string newVal)
        {
            var lineIndex = script.Index;
            var keyValue = script.DividerPosition;
            var text = script.Value;

            // Scans from just after the divider to the first ';' or '|' or the end of the line. In
            // "Name: old ; x" with the divider at 4, kp stops at 10. That span becomes ": " plus
            // the new value, or is cleared when newVal is null or empty.
            var kp = System.Math.Min(keyValue + 1, text.Length);
            while (kp < text.Length && text[kp] != ';' && text[kp] != '|') kp++;
            if (string.IsNullOrEmpty(newVal)) controller.ReplaceText(keyValue, kp, lineIndex, "");
            else controller.ReplaceText(keyValue, kp, lineIndex, ": " + newVal);
        }
    }
}
