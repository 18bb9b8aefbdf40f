/*
 * Quick fix that deletes its target line by Index. The caption is either the fixed default or one
 * supplied by the caller, and the icon is always lamp.png.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixDeleteLine : QuickFix
    {
        public QuickFixDeleteLine(MetaTextLine line) : base("Удалить линию", line)
        {
            Icon = "lamp.png";
        }

        public QuickFixDeleteLine(MetaTextLine line, string caption)
            : base(caption, line)
        {
            Icon = "lamp.png";
        }

        public override void Run(ITextDocumentController controller)
        {
            controller.DeleteLine(Line.Index);
        }
    }
}
