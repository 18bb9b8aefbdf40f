using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  /// Атрибут пометки поля объекта описателем PropperySelector.SubKeyChildNames
  /// </summary>
  public class SubKeyChildNamesSelectorAttribute : MetaTextSelectAttribute {
    public SubKeyChildNamesSelectorAttribute(string name) : base(new SubKeyChildNamesSelector(name)) {
    }
  }
}
