using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  /// Атрибут пометки поля объекта описателем PropperySelector.SubKeyValueByIndex
  /// </summary>
  public class SubKeyValueByIndexSelectorAttribute : MetaTextSelectAttribute {
    public SubKeyValueByIndexSelectorAttribute(int index, string key) : base(new SubKeyValueByIndexSelector(index, key)) {
    }
  }
}
