/*
 * Common base for quick fixes, holding the caption and target line given to the constructor. Run
 * does nothing unless a subclass overrides it, and Icon stays null unless a subclass sets it.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFix : IQuickFixAction
    {
        public string Icon { get; protected set; }

        #region IQuickFixAction Members

        public string Name { get; set; }

        public MetaTextLine Line { get; set; }

        public virtual void Run(ITextDocumentController controller)
        {
        }

        #endregion

        public QuickFix(string name, MetaTextLine line)
        {
            Name = name;
            Line = line;
        }
    }
}
