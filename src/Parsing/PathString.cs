using System;

namespace Zalnovel.Parsing {
  public static class PathString {
    /// <summary>
    /// Разделяет путь на корневую часть и относительную
    /// </summary>
    /// <param name="path">Путь</param>
    /// <param name="root">Корневая часть пути(имя продукта)</param>
    /// <param name="relative">Относительный путь до выбранной модели</param>
    public static void Split(string path, out string root, out string relative) {
      int backSlashPos = path.IndexOf('\\');
      if (backSlashPos > -1) {
        root = path.Substring(0, backSlashPos);
        relative = path.Substring(backSlashPos + 1);
      }
      else {
        root     = path;
        relative = string.Empty;
      }
    }
  }
}
