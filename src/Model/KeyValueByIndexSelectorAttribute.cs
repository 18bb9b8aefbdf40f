/*
 * Marks a property to receive a converted child value by position, with no mandatory check.
 */
namespace Zalnovel.Model
{
    public class KeyValueByIndexSelectorAttribute : MetaTextSelectAttribute
    {
        public KeyValueByIndexSelectorAttribute(int index) : base(new KeyValueByIndexSelector(index))
        {
        }
    }
}
