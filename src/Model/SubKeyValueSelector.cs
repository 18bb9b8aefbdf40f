using System.Collections.Generic;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  ///   Объект обработки меты, который выбирает значение дочернего ключа указанного ключа.
  ///   В мете указывается как атрибут ключа при этом указанному ключу в доменном классе
  ///   соответствует строка или то, что можно значением строки заменить
  ///   Если подключ не найден, то регистрируется сообщение
  /// </summary>
  public class SubKeyValueSelector : IMetaTextSelector {
    public SubKeyValueSelector(string name, Inspection ismandatory) {
      Name = name;
      IsMandatory = ismandatory;
    }

    public SubKeyValueSelector(string name) {
      Name = name;
    }

    public object Select(System.Type t, MetaTextLine root, Zalnovel.Model.IMetaTextLoggingStream reporter) {
      var result = root.QueryNode(Name);
      if ((result != null)) {
        return MetaTextTypeConverter.Convert(t, result.KeyValue);
      }
      else {
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>))) {
          return new List<string>();
        }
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
