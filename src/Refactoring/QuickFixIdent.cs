/*
 * Quick fix with a fixed caption whose Run is the inherited no-op.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class QuickFixIdent : QuickFix
    {
        public QuickFixIdent(MetaTextLine line)
            : base("Исправить отступ", line)
        {
        }
    }
}
