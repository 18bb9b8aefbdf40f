/*
 * Holds one test entry. The selector attributes read Id, Name, Tags and Requirements from the
 * first child node of the meta text; Variants, Stage and Configuration carry no attribute here.
 */
using System.Collections.Generic;
using Zalnovel.Meta;

namespace Zalnovel.Model {
 public class TestDescriptor : IEntity  {

    /// <summary>
    /// Both lists start empty, so HasRequirement works before or without loading.
    /// </summary>
    public TestDescriptor() {
      Tags         = new List<string>();
      Requirements = new List<string>();
    }

    public bool HasRequirement(string s) => Requirements.Contains(s);

    [KeyNameByIndexSelector(0)]
    public string Id { get; set; }

    [SubKeyValueByIndexSelector(0, "Tags")]
    public List<string> Tags { get; set; }

    [SubKeyValueByIndexSelector(0, "Requirements")]
    public List<string> Requirements { get; set; }

    [KeyValueByIndexSelector(0)]
    public string Name { get; set; }

    public MetaTextLine Variants { get; set; }

    public string Stage { get; set; }

    public string Configuration { get; set; }
  }
}
