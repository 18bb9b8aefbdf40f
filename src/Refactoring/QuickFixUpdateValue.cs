/*
 * Quick fix that gives its line a new KeyValue and rewrites the whole line in the editor. The
 * three constructors differ only in how they build the caption from the value.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixUpdateValue : QuickFix
    {
        public QuickFixUpdateValue(MetaTextLine node, string value)
            : base("Заменить значение на " + value, node)
        {
            Value = value;
        }

        public QuickFixUpdateValue(MetaTextLine node, string caption, string value) : base(caption, node)
        {
            Value = value;
        }

        public QuickFixUpdateValue(string label, MetaTextLine node, string value) : base(label + " " + value, node)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override void Run(ITextDocumentController controller)
        {
            // The old length is read before KeyValue changes, so the replacement covers the text
            // the editor shows now; Line.Value is read after the change.
            var index = Line.Index;
            var length = Line.Value.Length;
            Line.KeyValue = Value;
            controller.ReplaceText(0, length, index, Line.Value);
            controller.SetCursorTo(index, 6);
        }
    }
}
