namespace Zalnovel.Model {
  /// <summary>
  /// Представляет механизм поиска настроек в определенных свойствах объектов.
  /// <para><![CDATA[
  /// [SubKeySelector("Name")]
  /// public int /property/
  /// ]]></para> 
  /// </summary>
  public class SubKeySelectorAttribute : MetaTextSelectAttribute {
    /// <summary>
    /// Создание Атрибута-Описателя помечаемого свойства по имени подключа
    /// </summary>
    /// <param name="name">Имя подключа</param>
    public SubKeySelectorAttribute(string name) : base(new SubKeySelector(name)) {
    }
  }
}
