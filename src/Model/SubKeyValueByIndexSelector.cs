using System.Collections.Generic;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  ///   Объект обработки меты, который выбирает значение дочернего ключа указанного узла ключа.
  ///   В мете указывается как атрибут ключа при этом указанному ключу в доменном классе
  ///   соответствует коллекция строк плюс обязательный параметр с меткой Index в MetaTextLine!
  ///   Если мета не найдена, то берется значение поумолчанию.
  ///   Если подключ не найден, то регистрируется сообщение
  /// </summary>
  public class SubKeyValueByIndexSelector : IMetaTextSelector {
    public SubKeyValueByIndexSelector(int index, string name, Inspection ismandatory) {
      Index = index;
      Name = name;
      IsMandatory = ismandatory;
    }

    public SubKeyValueByIndexSelector(int index, string name) {
      Index = index;
      Name = name;
    }

    public object Select(System.Type t, MetaTextLine root, Zalnovel.Model.IMetaTextLoggingStream reporter) {
      // Надо сначало найти узел с номером Index. Если номер узла больше количества узлов,
      // то вернуть значение по умолчанию для соответстующего типа.
      // Если же номер узла меньше количества узлов, то вернуть значение с ключем Name или
      // если его нет, то значение поумолчанию для соответсвующего типа.
      if (Index < root.Nodes.Count) {
        MetaTextLine acNode = root.Nodes[Index].QueryNode(Name);
        if (acNode != null) {
          return MetaTextTypeConverter.Convert(t, acNode.KeyValue);
        }
        if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>))) {
          return new List<string>();
        }
        if (IsMandatory != null) {
          reporter.RegisterMessage(MetaTextSelectionMode.Key, root.Nodes[Index], IsMandatory);
          return null;
        }
      }
      if (IsMandatory != null) {
        reporter.RegisterMessage(MetaTextSelectionMode.Key, root, IsMandatory);
      }
      return null;
    }

    public int Index { get; set; }

    public string Name { get; set; }

    public Inspection IsMandatory { get; set; }
  }
}
