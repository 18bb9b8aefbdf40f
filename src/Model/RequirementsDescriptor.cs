using System.Collections.Generic;
using Zalnovel.Meta;
using Zalnovel.Parsing;

namespace Zalnovel.Model {
  public class RequirementsDescriptor : Entity {
    /// <summary>
    ///   Префикс в создаия в комбиноциях по вычислению групп.
    /// </summary>
    public string Prefix { get; set; }

    /// <summary>
    ///   Условия для отбора по данному правилу.
    /// </summary>
    [SubKeySelector("Requirements")]
    public MetaTextLine RequirementsList { get; set; }

    /// <summary>
    ///   Название группы генерируемое при использовании данного правила.
    /// </summary>
    public string Group { get; set; }

    private readonly List<RequirementsDescriptor> FChildren = new List<RequirementsDescriptor>();

    /// <summary>
    ///   Подчиненные правила
    /// </summary>
    public List<RequirementsDescriptor> Children {
      get { return FChildren; }
    }
  }
}
