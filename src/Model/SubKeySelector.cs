using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  /// Объект обработки меты, который выбирает дочерний узел указанного ключа. 
  /// В мете указывается как атрибут ключа при этом указанному ключу в доменном классе соответствует MetaTextLine 
  /// Если подключ не найден, то регистрируется сообщение
  /// </summary>
  public class SubKeySelector : IMetaTextSelector {
    public SubKeySelector(string name, Inspection ismandatory) {
      Name = name;
      IsMandatory = ismandatory;
    }

    public SubKeySelector(string name) {
      Name = name;
    }

    public object Select(System.Type t, MetaTextLine root, Zalnovel.Model.IMetaTextLoggingStream reporter) {
      MetaTextLine result = root.QueryNode(Name);
      if (result != null)
        return result;
      else {
        if (IsMandatory != null) {
          reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
        }
        return null;
      }
    }

    public string Name { get; set; }

    public Inspection IsMandatory { get; set; }
  }
}
