using Zalnovel.Model;

namespace Zalnovel.Parsing {
  /// <summary>
  /// Набор токенов для парсинга токенов разной сложности. 
  /// Может указывать простые токены, заменяющие начало и конец последовательности исходного кода
  /// для токенов <see cref="Zalnovel.Model.TokenIsUsed"/> равного false
  /// </summary>
  public class TokenBundle {

    public static TokenBundle StringBundle { get { return FStringBundle; } }
    readonly static TokenBundle FStringBundle = new TokenBundle("\"", "\\", false, 10);


    /// <summary>
    /// Создает непарный токен
    /// </summary>
    /// <param name="opening">Открывающий токен</param>
    /// <param name="mask">Маска, указывающая на то, что открывающий токен имеет специальное
    /// значение (exclude). Только для использования с <see cref="TokenIsUsed"/> равного false</param>
    /// <param name="stackAllowed">Указывает,что открывающий токен может встречаться внутри итоговой последовательности исходного кода
    /// только для использования с <see cref="TokenIsUsed"/> равного false</param>
    /// <param name="priority">Приоритет токена. Жадный или нормальный. Чем больше число, тем выше приоритет токена. Приоритет 1 имеют комментарии</param>
    public TokenBundle(string opening, string mask, bool stackAllowed = false, int priority = 0) {
      OpeningToken = opening;
      ClosingToken = opening;
      MaskToken    = mask;
      StackAllowed = stackAllowed;
      Priority     = priority;
    }

    public TokenBundle(string openingtoken, string closingtoken, string masktoken, bool stackallowed = false, int priority = 0) {
      OpeningToken = openingtoken;
      ClosingToken = closingtoken;
      MaskToken    = masktoken;
      StackAllowed = stackallowed;
      Priority     = priority;
    }

    /// <summary>
    /// Открывающий токен
    /// </summary>
    public string OpeningToken { get; set; }

    /// <summary>
    /// Закрывающий токен для <see cref="TokenUsed.Balanced"/>. Для использования с <see cref="TokenIsUsed"/> равного false служит закрывающим токеном
    /// итоговой последовательности исходного кода 
    /// </summary>
    public string ClosingToken { get; set; }

    /// <summary>
    /// Маска, указывающая на то, что открывающий токен имеет специальное значение (<see cref="TokenIsUsed.Exclude"/>). 
    /// Только для использования с <see cref="TokenIsUsed"/> равного false
    /// </summary>
    public string MaskToken { get; set; }

    /// <summary>Возможно ли использование токена в стеке. Для использования с <see cref="TokenIsUsed"/> равного false</summary>
    public bool StackAllowed { get; set; }

    /// <summary>Приоритет токена (по умолчанию нормальный, т.е. 0)</summary>
    public int Priority { get; set; }
  }
}
