/*
 * Turns indented meta text into a tree of MetaTextLine nodes under an empty root, reading from an
 * assembly resource, a file or a string. The tree can then be checked for duplicate keys or
 * deserialized into an object. Nesting follows indentation in steps of two spaces; lines that
 * break this rule are reported through the reporter and left out of the tree. Lines starting with
 * ';' are comments, and lines starting with '|' may register regions and markers. A line ending in
 * "@nonutx" makes the more deeply indented lines after it raw children instead of parsed keys.
 */
using Zalnovel.Model;
using Zalnovel.Platform;

using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalnovel.Diagnostics;
using Zalnovel.Meta;
using Zalnovel.Parsing;
using Zalnovel.Refactoring;

namespace Zalnovel.Parsing {
  public static class MetaTextParser {

    /// <summary>
    ///   Парсит из ресурса выбранной сборки
    /// </summary>
    /// <param name="reporter">Репортер</param>
    /// <param name="assembly">Сборка содтержащая ресурс</param>
    /// <param name="resource">Имя ресурса</param>
    public static MetaTextLine Parse(Assembly assembly, string resource, IMetaTextLoggingStream reporter) {
      // A missing resource yields an empty root and no message.
      using (Stream s = assembly.GetManifestResourceStream(resource)) {
        if (s == null) return new MetaTextLine(0, "");
        // The resource is decoded with code page 1251 and handed to the string overload.
        using (StreamReader sr = new StreamReader(s, Encoding.GetEncoding(1251))) {
          return Parse(sr.ReadToEnd(), reporter);
        }
      }
    }

    /// <summary>
    /// Загружает объект проекта из файла
    /// </summary>
    /// <param name="file">Имя файла вместе с путем до него</param>
    /// <param name="reporter">Репортер - объект для обработки ошибок если они происходят</param>
    public static MetaTextLine ParseFile(string file, IMetaTextLoggingStream reporter = null) {
      // With no reporter given, messages go to Terminator.Instance.
      if (reporter == null) reporter = Terminator.Instance;
      try {
        // FileShare.ReadWrite lets the file be read while another process holds it open for
        // writing.
        using (TextReader source = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.GetEncoding(1251))) {
          // An empty file gives an empty root rather than null, so callers can tell it apart from
          // a failed read.
          if (source.Peek() != -1) {
            return Parse(source.ReadToEnd(), reporter);
          }
        }
        return new MetaTextLine(0, "");
      }
      catch (Exception e) {
        // Any failure while opening or reading the file is reported as an error with the exception
        // message, and null is returned.
        reporter.RegisterMessage(Severity.Error, e.Message);
        return null;
      }
    }

    /// <summary>
    /// Works the same as the overload above, but decodes with the given encoding.
    /// </summary>
    public static MetaTextLine ParseFile(string file, IMetaTextLoggingStream reporter, Encoding enc) {
      if (reporter == null) reporter = Terminator.Instance;
      try {
        using (TextReader source = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), enc)) {
          if (source.Peek() != -1) {
            return Parse(source.ReadToEnd(), reporter);
          }
        }
        return new MetaTextLine(0, "");
      }
      catch (Exception e) {
        reporter.RegisterMessage(Severity.Error, e.Message);
        return null;
      }
    }

    /// <summary>
    /// Parse - парсит массив строк (превращает текст в объекты пригодные для дальнейшей обработки)
    /// Не обязательно чтобы список строк был в памяти, можно даже из файла.
    /// Реализуется пошаговое считывание строки данные возвращаются в объекты
    /// может команды нужно возвращать при распарсивании который проходит последовательно и без возвратов
    /// нужно проверка скорей всего не для метатекста а для более общего формата парсинга. Если бы было без отступов, а используются кавычки скобки
    /// открывающие закрывающие элементы распознаются работа со строкой деление на подстроки, 
    /// как минимальная структура
    /// </summary>
    /// <param name="data">Исходные строки</param>
    /// <param name="reporter">Репортер</param>
    public static MetaTextLine Parse(IList<string> data, IMetaTextLoggingStream reporter) {
      // While parsing, the root is its own Parent, so climbing parents from a top-level line stops
      // at the root. It is reset to null before returning.
      MetaTextLine metaText = new MetaTextLine(0, "");
      metaText.Parent = metaText;

      MetaTextLine result = metaText;
      int count = data.Count;
      // identLevel is the indentation, in spaces, of the line last placed in the tree.
      int identLevel = 0;
      bool error = false;
      for (int i = 0; i < count; i++) {
        string beginLine = data[i];
        string trimBeginLine = beginLine.Trim();
        // A blank line is not reported at once. The next non-blank line reports it, so blank lines
        // at the end of the data pass without a message.
        if (string.IsNullOrEmpty(trimBeginLine)) {
          error = true;
          continue;
        }
        if (error) {
          // The error is reported at the line above the current one. In this overload, comment
          // lines and '|' lines also trigger it.
          if (reporter != null) {
            reporter.RegisterMessage(Severity.Error, i - 1, 0, 1, Errors.E0000007);
          }
          error = false;
        }
        int beginLineLenght = beginLine.Length;
        int beginIndentAmount = 0;
        // Only spaces count toward indentation here; a tab stops the count.
        while (beginIndentAmount < beginLineLenght && beginLine[beginIndentAmount] == ' ') {
          beginIndentAmount++;
        }
        if (!trimBeginLine.StartsWith(";", StringComparison.Ordinal) && !trimBeginLine.StartsWith("|", StringComparison.Ordinal)) {
          if (beginIndentAmount > identLevel) {
            // A child must be exactly two spaces deeper. With identLevel 2, a line at 4 becomes a
            // child of result, while a line at 3 or 6 is reported and dropped, leaving result and
            // identLevel unchanged.
            if (beginIndentAmount == identLevel + 2) {
              identLevel = beginIndentAmount;
              result = new MetaTextLine(i, beginLine, result);
            }
            else {
              if (reporter != null) {
                reporter.RegisterMessage(Severity.Error, i, 0, beginIndentAmount, Zalnovel.Platform.Math.IsOdd(beginIndentAmount) ? Errors.E0000001 : Errors.E0000002, new QuickFixIdent(new MetaTextLine(i, beginLine)));
              }
            }
          }
          else if (beginIndentAmount < identLevel) {
            if ((Zalnovel.Platform.Math.IsOdd(beginIndentAmount) && (beginIndentAmount != 0))) {
              if (reporter != null) {
                reporter.RegisterMessage(Severity.Error, i, 0, beginIndentAmount, Errors.E0000001, new QuickFixIdent(new MetaTextLine(i, beginLine)));
              }
            }
            else {
              // Climbing offset + 1 parents reaches the parent of the new line. Going from
              // identLevel 4 to 0 gives offset 2, so three steps lead from depth 3 to the root.
              int offset = (identLevel - beginIndentAmount) >> 1;
              identLevel = beginIndentAmount;
              for (int j = 0; j <= offset; j++) {
                result = result.Parent;
              }
              result = new MetaTextLine(i, beginLine, result);
            }
          }
          else {
            // A line at the same indentation becomes a sibling under the current parent.
            result = new MetaTextLine(i, beginLine, result.Parent);
          }
        }
        else {
          if (reporter != null && trimBeginLine.StartsWith("|")) {
            trimBeginLine = trimBeginLine.Substring(1).TrimStart();
            // After the '|' and the spaces after it are removed, the first 8 characters are
            // skipped, so "| Region: Main" registers "Main". These lines are read only when a
            // reporter is given.
            if (trimBeginLine.StartsWith("Region:")) {
              if (trimBeginLine.Length > 8) {
                reporter.RegisterRegion(i, trimBeginLine.Substring(8));
              }
            }
            else
              if (trimBeginLine.StartsWith("Marker:") && (trimBeginLine.Length > 8)) {
                reporter.RegisterMarker(i, trimBeginLine.Substring(8));
              }
          }
        }
        // Lines after a "@nonutx" line that are indented deeper than it are attached to result as
        // children, unparsed and with their leading spaces.
        if (trimBeginLine.EndsWith("@nonutx")) {
          int candidateIndentAmount = 0;
          int j = i;
          if (i + 1 < count) {
            // Each pass adds the line read in the previous pass, so the first pass skips the
            // "@nonutx" line itself.
            do {
              if (i != j) {
                result.AddChild(new MetaTextLine(i, beginLine));
              }
              i++;
              beginLine = data[i];
              beginLineLenght = beginLine.Length;
              candidateIndentAmount = 0;
              while (candidateIndentAmount < beginLineLenght && beginLine[candidateIndentAmount] == ' ') {
                candidateIndentAmount++;
              }
            } while ((i + 1 < count) && candidateIndentAmount > beginIndentAmount);
            // When the data ends on a still-deeper line, the loop stops before adding it, so it is
            // added here.
            if (candidateIndentAmount > beginIndentAmount) {
              result.AddChild(new MetaTextLine(i, beginLine));
            }
          }
          // The first shallower line has been read but not placed; stepping back lets the for loop
          // parse it normally. For example, "a @nonutx", "  x", "b" adds "  x" and then steps back
          // so "b" is parsed.
          if (i > j && candidateIndentAmount <= beginIndentAmount) {
            i--;
          }
        }
      }
      metaText.Parent = null;
      return metaText;
    }

    /// Потоковый парсинг файла
    public static MetaTextLine Parse(string source, IMetaTextLoggingStream reporter) {
      // Builds the same tree as the list overload, but works directly on characters; the root
      // again points to itself until the end.
      MetaTextLine metaText = new MetaTextLine(0, "");
      metaText.Parent = metaText;

      var currentNode = metaText;
      var l = source.Length;
      var identLevel = 0;
      var error = false;
      var lastPosition = 0;
      // spacecounter holds the indentation of the current line, where a tab counts as two spaces.
      var spacecounter = 0;
      var currentPosition = 0;
      var currentLine = 0;
      var nonutx = false;
      var nonUtxIdentLevel = 0;

      while (currentPosition < l) {
        switch (source[currentPosition]) {
        case ' ':
          spacecounter++;
          currentPosition++;
          continue;
        case '\t':
          spacecounter += 2;
          currentPosition++;
          continue;
        case '\r':
          currentPosition++;
          continue;
        // Content lines consume their own newline, so reaching this case means the line was empty
        // or held only spaces, tabs or '\r'. The next content line reports it.
        case '\n':
          error = true;
          currentLine++;
          currentPosition++;
          spacecounter = 0;
          lastPosition = currentPosition;
          continue;
        // A ';' counts as a comment only when it is the first non-space character; elsewhere it
        // belongs to the line's text. Comment lines neither report nor clear a pending blank-line
        // error.
        case ';':
          //Skip comments.
          while (currentPosition < l && source[currentPosition] != '\n') {
            currentPosition++;
          }
          currentPosition++;
          currentLine++;
          lastPosition = currentPosition;
          spacecounter = 0;
          continue;
        case '|': {
          //Skip Markers and Regions.
          currentPosition++;
          while (currentPosition < l && source[currentPosition] == ' ') {
            currentPosition++;
          }
          int startidx = currentPosition;
          while (currentPosition < l && source[currentPosition] != '\n') {
            currentPosition++;
          }
          // The text after '|' must be longer than 8 characters, and 8 characters are skipped from
          // its start, so "| Region: Main" registers region "Main". Unlike the list overload, the
          // reporter always receives these.
          if (currentPosition - startidx > 8) {
            if (string.Compare(source, startidx, "Region:", 0, 7, StringComparison.InvariantCulture) == 0) {
              reporter.RegisterRegion(currentLine, source.Substring(startidx + 8, currentPosition - startidx - 8).Trim());
            }
            else if (string.Compare(source, startidx, "Marker:", 0, 7, StringComparison.InvariantCulture) == 0) {
              reporter.RegisterMarker(currentLine, source.Substring(startidx + 8, currentPosition - startidx - 8).Trim());
            }
          }
          currentPosition++;
          currentLine++;
          lastPosition = currentPosition;
          spacecounter = 0;
          continue;
        }

        default:
          while (currentPosition < l && source[currentPosition] != '\n') {
            currentPosition++;
          }
          // Inside a "@nonutx" block, each line deeper than the "@nonutx" line is added to
          // currentNode as raw text, trimmed only at the end. The first line at or above that
          // indentation ends the block and is parsed normally.
          if (nonutx) {
            if (spacecounter > nonUtxIdentLevel) {
              currentNode.AddChild(new MetaTextLine(currentLine, source.Substring(lastPosition, currentPosition - lastPosition).TrimEnd()));
              currentPosition++;
              currentLine++;
              lastPosition = currentPosition;
              spacecounter = 0;
              continue;
            }
            nonutx = false;
          }
          if (error) {
            reporter.RegisterMessage(Severity.Error, currentLine - 1, 0, 1, Errors.E0000007);
            error = false;
          }
          // Trim drops the leading spaces and any trailing '\r', so the key text is the same for
          // LF and CRLF input.
          var keyValue = source.Substring(lastPosition, currentPosition - lastPosition).Trim();
          if (spacecounter > identLevel) {
            if (spacecounter == identLevel + 2) {
              identLevel = spacecounter;
              currentNode = new MetaTextLine(currentLine, keyValue, currentNode);
            }
            else {
              reporter.RegisterMessage(Severity.Error, currentLine, 0, spacecounter, Zalnovel.Platform.Math.IsOdd(spacecounter) ? Errors.E0000001 : Errors.E0000002, new QuickFixIdent(new MetaTextLine(currentLine, keyValue)));
            }
          }
          else
            if (spacecounter < identLevel) {
              if ((Zalnovel.Platform.Math.IsOdd(spacecounter) && (spacecounter != 0))) {
                reporter.RegisterMessage(Severity.Error, currentLine, 0, spacecounter, Errors.E0000001, new QuickFixIdent(new MetaTextLine(currentLine, keyValue)));
              }
              else {
                // This is the same climb as in the list overload: going from identLevel 4 to 2
                // gives offset 1, and two steps lead to the parent of the new sibling.
                var offset = (identLevel - spacecounter) / 2;
                identLevel = spacecounter;
                for (int i = 0; i <= offset; i++) {
                  currentNode = currentNode.Parent;
                }
                currentNode = new MetaTextLine(currentLine, keyValue, currentNode);
              }
            }
            else {
              currentNode = new MetaTextLine(currentLine, keyValue, currentNode.Parent);
            }
          currentPosition++;
          currentLine++;
          lastPosition = currentPosition;
          // The check runs after the node is created, so NonUtx marks the node of the "@nonutx"
          // line, and the deeper lines then become its raw children.
          if (keyValue.EndsWith("@nonutx")) {
            nonutx = true;
            nonUtxIdentLevel = spacecounter;
            currentNode.NonUtx = true;
          }
          spacecounter = 0;
          break;
        }
      }
      metaText.Parent = null;
      return metaText;
    }

    /// <summary>
    /// Walks the tree with an explicit stack and reports each child whose key repeats the key of an
    /// earlier sibling. Keys are compared only among children of one node, because match is cleared
    /// after each node. The first occurrence is kept, each later one gets a delete-line quick fix,
    /// and keys in supressed are skipped. Returns false if any duplicate was reported.
    /// </summary>
    public static bool ValidateKeyNames(MetaTextLine i, IMetaTextLoggingStream reporter, HashSet<string> supressed = null) {
      bool valid = true;
      HashSet<string> match = new HashSet<string>();
      Stack<MetaTextLine> stack = new Stack<MetaTextLine>();
      stack.Push(i);
      while (stack.Count > 0) {
        i = stack.Pop();
        // Children of a node whose text is exactly "@nonutx" are not checked.
        if (i.KeyValue == "@nonutx") continue;
        foreach (var item in i.Nodes) {
          var key = item.Key;
          // Children whose key and text are both empty are ignored.
          if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(item.KeyValue)) continue;
          if (match.Contains(key)) {
            if (supressed == null || !supressed.Contains(key)) {
              reporter.RegisterMessage(Severity.Error, MetaTextSelectionMode.Key, item, "E0000032 Нарушение формата UniText (дублирование ключа \"" + key + "\").", new QuickFixDeleteLine(item));
              valid = false;
            }
          }
          else {
            match.Add(key);
          }
          // Only nodes with children are pushed, since a leaf has no keys to compare.
          if (item.Nodes.Count >= 1) stack.Push(item);
        }
        match.Clear();
      }
      return valid;
    }


    /// <summary>
    /// Загружает данные из файла в объект типа T
    /// </summary>
    public static T Load<T>(string file, IMetaTextLoggingStream stream) where T : new() {
      // A failed read gives default(T); an empty file still goes to Deserialize with an empty
      // root.
      MetaTextLine textLine = ParseFile(file, stream);
      return textLine == null ? default(T) : MetaTextObjectLoader.Deserialize<T>(textLine, stream);
    }

    /// <summary>
    /// Загружает данные из файла в объект типа T
    /// </summary>
    public static T Load<T>(string file) where T : new() {
      // Messages go to Terminator.Instance.
      IMetaTextLoggingStream reporter = Terminator.Instance;
      var textLine = ParseFile(file, reporter);
      return textLine == null ? default(T) : MetaTextObjectLoader.Deserialize<T>(textLine, reporter);
    }
  }
}
