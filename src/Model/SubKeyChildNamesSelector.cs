using System.Collections.Generic;
using Zalnovel.Meta;

namespace Zalnovel.Model {
  /// <summary>
  /// Объект обработки меты, который выбирает имена дочерних узлов указанного ключа.
  /// В мете указывается как атрибут ключа при этом укзанному ключу в доменном классе 
  /// соответствует коллекция строк. 
  /// Если подключ не найден, то регистрируется сообщение.
  ///   Если установленно свойство <see cref="ShouldNotBeEmpty"/> и установлено свойство <see cref="IsMandatory"/>, то будет зарегистрированно
  ///   сообщение соответствующее свойствам.
  ///   Если установленно свойство <see cref="ShouldNotBeEmpty"/> и не установлено свойство <see cref="IsMandatory"/>, 
  ///   то сообщение об об ошибке будет зарегистрированно только, если подключ найден.
  /// </summary>
  public class SubKeyChildNamesSelector : IMetaTextSelector {
    /// <summary>
    /// Конструктор сложного объекта обработки данных.
    /// </summary>
    /// <param name="name">Имя подключа</param>
    /// <param name="ismandatory">Объект проверки на обязательность наличия подключа. Использует описатели <see cref="Zalnovel.Meta.Severity"/>.</param>
    /// <param name="shouldnotbeempty">Объект проверки наличия непустого подключа. Использует описатели <see cref="Zalnovel.Meta.Severity"/>.</param>
    public SubKeyChildNamesSelector(string name, Zalnovel.Meta.Inspection ismandatory, Zalnovel.Meta.Inspection shouldnotbeempty, Zalnovel.Meta.Inspection shouldsubkeyssealed) {
      Name = name;
      IsMandatory = ismandatory;
      ShouldNotBeEmpty = shouldnotbeempty;
      ShouldSubKeysSealed = shouldsubkeyssealed;
    }

    /// <summary>
    /// Конструктор обычного объекта обработки данных.
    /// </summary>
    /// <param name="name">Имя подключа</param>
    public SubKeyChildNamesSelector(string name) {
      Name = name;
    }

    public object Select(System.Type t, MetaTextLine root, Zalnovel.Model.IMetaTextLoggingStream reporter) {
      MetaTextLine nodeFinded = root.QueryNode(Name);
      if (nodeFinded != null) {
        if ((nodeFinded.Nodes.Count == 0) && (ShouldNotBeEmpty != null)) {
          reporter.RegisterMessage(MetaTextSelectionMode.Key, nodeFinded, this.ShouldNotBeEmpty);
        }
        // Объект результат!
        HashSet<string> hashSetResult = new HashSet<string>();
        if (this.ShouldSubKeysSealed != null) {
          foreach (MetaTextLine node in nodeFinded.Nodes) {
            hashSetResult.Add(node.Key);
            reporter.RegisterErrorOnAllChildNodes(node, this.ShouldSubKeysSealed);
          }
        }
        else {
          foreach (var node in nodeFinded.Nodes) {
            hashSetResult.Add(node.Key);
          }
        }
        return hashSetResult;
      }
      else {
        if (this.IsMandatory != null) {
          reporter.RegisterMessage(MetaTextSelectionMode.Key, root, this.IsMandatory);
        }
        return null;
      }
    }

    public string Name { get; set; }

    public Zalnovel.Meta.Inspection IsMandatory { get; set; }

    public Zalnovel.Meta.Inspection ShouldNotBeEmpty { get; set; }

    public Zalnovel.Meta.Inspection ShouldSubKeysSealed { get; set; }
  }
}
