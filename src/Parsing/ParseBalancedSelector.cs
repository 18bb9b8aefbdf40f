using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Parsing {
  /// <summary>
  /// Опции для обработки сложных токенов (токенов у которых {Used}==false).Для обычных токенов данный класс не требуется.
  /// </summary>
  public class BalancedSelectorOptions {

    public static BalancedSelectorOptions BracketSelectorOptions { get { return FBracketSelectorOptions; } }
    readonly static BalancedSelectorOptions FBracketSelectorOptions = new BalancedSelectorOptions(Zalnovel.Parsing.Bundles.BracketsBundle);

    readonly List<TokenBundle> FBundles = new List<TokenBundle>();
    public List<TokenBundle> Bundles { get { return FBundles; } }

    public BalancedSelectorOptions() {
    }

    /// <summary>
    /// Создает объект опций с указанным набором токенов.
    /// </summary>
    /// <param name="bundle">Набор токенов, обязательно хоть один</param>
    public BalancedSelectorOptions(TokenBundle bundle) {
      AddBundle(bundle);
    }

    /// <summary>
    /// Добавляет токены в опции обработки
    /// </summary>
    public void AddBundle(TokenBundle value) {
      FBundles.Add(value);
    }

    internal TokenBundle MatchBundle(string source, int start) {
      foreach (TokenBundle bundle in Bundles) {
        if (string.CompareOrdinal(source, start, bundle.OpeningToken, 0, bundle.OpeningToken.Length) == 0) {
          return bundle;
        }
      }
      return null;
    }

    internal TokenBundle MatchBundle(string source, int start, int priority) {
      foreach (TokenBundle bundle in Bundles) {
        if (bundle.Priority > priority && string.CompareOrdinal(source, start, bundle.OpeningToken, 0, bundle.OpeningToken.Length) == 0) {
          return bundle;
        }
      }
      return null;
    }
  }

  public static class Bundles {
    public static TokenBundle BracketsBundle { get { return FBracketsBundle; } }
    readonly static TokenBundle FBracketsBundle = new TokenBundle("(", ")", "", true, 0);
  }
}
