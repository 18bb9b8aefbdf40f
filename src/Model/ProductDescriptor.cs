using System.Collections.Generic;

namespace Zalnovel.Model {
  public class ProductDescriptor : Descriptor {
    [SubKeyChildNamesSelector("Requirements")]
    public HashSet<string> Requirements { get; set; }

    /// <summary>
    ///   Название модуля, соответствует названию пространства имен и каталога на жестком диске.
    /// </summary>
    public string ProductName { get; set; }
  }
}
