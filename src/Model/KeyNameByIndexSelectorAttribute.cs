/*
 * Marks a property to receive a child key by position, with no mandatory check.
 */
namespace Zalnovel.Model
{
    public class KeyNameByIndexSelectorAttribute : MetaTextSelectAttribute
    {
        public KeyNameByIndexSelectorAttribute(int index) : base(new KeyNameByIndexSelector(index))
        {
        }
    }
}
