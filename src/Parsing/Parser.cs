/*
 * Matches tokens at given positions in a string and extracts the text between an opening token and
 * its matching closing token. It handles nesting, escape masks and higher-priority bundles inside
 * the span. LastPartOf shortens dotted keys.
 */
using System;

namespace Zalnovel.Parsing {
  /// <summary>
  /// Базовый класс парсера, содержит полезные методы сравнения строк и т.п.
  /// </summary>
  public class Parser {
    /// <summary>
    /// Проверяет равенство подстроки и указанной токен-строки
    /// </summary>
    /// <param name="source">Исходный текст, в котором будет выполняться поиск</param>
    /// <param name="start">Позиция с которой начинается сравнение</param>
    /// <returns>В случае успеха, возвращает позицию после токена</returns>
    public static bool CheckTokenInPosition(string source, ref int start, string token) {
      // Compares character by character and moves start past the token only on a full match, so
      // callers can try several tokens at the same position. An empty token matches without moving
      // start.
      int i = start;
      int k = start + token.Length;
      if (k > source.Length) {
        return false;
      }
      for (int j = 0; i < k && source[i] == token[j]; i++, j++) {
      }
      if (i == k) {
        start = i;
        return true;
      }
      return false;
    }

    public static Tuple<string, int> SelectBalancedToken(string source, int start, int border, BalancedSelectorOptions options) {
      TokenBundle activeBundle = options.MatchBundle(source, start);
      // Uses the first bundle in options whose opening token sits at start; if none matches, the
      // result is empty text at start.
      return activeBundle != null ? SelectBalancedToken(source, start + activeBundle.OpeningToken.Length, border, options, activeBundle) : new Tuple<string, int>("", start);
    }

    public static Tuple<string, int> SelectBalancedToken(string source, int start, int border, BalancedSelectorOptions options, TokenBundle activeBundle) {
      int current = start;
      int tail = 0; // длина найденного закрывающего токена
      // Depth i counts unclosed opening tokens and starts at 1 for the token already consumed.
      if (activeBundle.StackAllowed) { //Используем стек токенов
        int i = 1;
        if (String.IsNullOrEmpty(activeBundle.MaskToken)) {
          while (current < border) {
            // A bundle of higher priority, such as a string inside brackets, is skipped whole
            // through recursion, so tokens inside it do not change the depth.
            TokenBundle bundle = options.MatchBundle(source, current, activeBundle.Priority);
            if (bundle != null) {
              Tuple<string, int> tuple = Parser.SelectBalancedToken(source, current + bundle.OpeningToken.Length, border, options, bundle);
              current = tuple.Item2;
            }
            else if (Parser.CheckTokenInPosition(source, ref current, activeBundle.OpeningToken))
              i++;
            else if (Parser.CheckTokenInPosition(source, ref current, activeBundle.ClosingToken)) {
              i--;
              if (i == 0) {
                tail = activeBundle.ClosingToken.Length;
                break;
              }
            }
            else {
              current++;
            }
          }
        }
        else {
          // When the mask matches, current moves past it and one more character is skipped, so an
          // escaped closing token does not end the span.
          while (current < border) {
            TokenBundle bundle = options.MatchBundle(source, current, activeBundle.Priority);
            if (bundle != null) {
              Tuple<string, int> tuple = Parser.SelectBalancedToken(source, current + bundle.OpeningToken.Length, border, options, bundle);
              current = tuple.Item2;
            }
            else if (Parser.CheckTokenInPosition(source, ref current, activeBundle.MaskToken) == false)
              if (Parser.CheckTokenInPosition(source, ref current, activeBundle.OpeningToken))
                i++;
              else if (Parser.CheckTokenInPosition(source, ref current, activeBundle.ClosingToken)) {
                i--;
                if (i == 0) {
                  tail = activeBundle.ClosingToken.Length;
                  break;
                }
              }
              else {
                current++;
              }
            else
              current++;
          }
        }
      }
      else { //Стек токенов не поддерживается
        if (string.IsNullOrEmpty(activeBundle.MaskToken)) {
          for (; current < border; current++) {
            // Without stacking, the first closing token ends the scan. On a miss, current stays
            // where it is and the loop steps one character.
            if (CheckTokenInPosition(source, ref current, activeBundle.ClosingToken)) {
              tail = activeBundle.ClosingToken.Length;
              break;
            }
          }
        }
        else {
          while (current < border) {
            // Если есть маска и она не срабатывает, ещем закрывающий токен
            if (CheckTokenInPosition(source, ref current, activeBundle.MaskToken) == false) {
              if (CheckTokenInPosition(source, ref current, activeBundle.ClosingToken)) {
                tail = activeBundle.ClosingToken.Length;
                break;
              }
              current++;
            }
            else
              current++;
          }
        }
      }
      // current lies past the closing token, so tail is subtracted to leave the token out; if no
      // closing token was found, the text runs to border. For example, "(a(b)c)d" read from 0 with
      // BracketsBundle yields "a(b)c" and position 7, the 'd'.
      return new Tuple<string, int>(source.Substring(start, Math.Min(current - tail, border) - start), current);
    } // /SelectBalancedToken

    /// <summary>
    /// От строки запрошенного ключа,отсекает начальную часть. 
    /// Метод нужен для вывода ошибок в правильном формате.
    /// </summary>
    /// <param name="key">Запрошенный ключ</param>
    public static string LastPartOf(string key) {
      // "a.b.c" gives "c"; a dot only at index 0 leaves the key unchanged.
      int dotPos = key.LastIndexOf('.');
      return (dotPos > 0) ? key.Substring(dotPos + 1) : key;
    }
  }
}
