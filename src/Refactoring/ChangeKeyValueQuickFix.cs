/*
 * Quick fix that replaces the value part of its line with a fixed value, also exposed as NewValue.
 * Run hands the edit to ChangeValueTo, and Icon is never set.
 */
using Zalnovel.Model;

namespace Zalnovel.Refactoring
{
    public class ChangeKeyValueQuickFix : MetaTextValueQuickFix 
    {
        private readonly string FValue;

        public ChangeKeyValueQuickFix(string name, string value, MetaTextLine line)
            : base(name, line)
        {
            FValue = value;
        }

        public string NewValue
        {
            get { return FValue; }
        }

        public override void Run(ITextDocumentController controller)
        {
            ChangeValueTo(controller, Line, FValue);
        }
    }
}
