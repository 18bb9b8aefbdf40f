/*
 * A named action bound to a line, which edits the document through a controller, plus a factory
 * that makes one for a line.
 */
namespace Zalnovel.Model
{
    public interface IQuickFixAction : IEntity
    {
        MetaTextLine Line { get; set; }
        string Icon { get; }

        void Run(ITextDocumentController controller);
    }


    public interface IQuickFixActionFactory
    {
        IQuickFixAction Create(MetaTextLine root);
    }
}
