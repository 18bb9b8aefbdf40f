/*
 * A value type holding a text position as Column and Line. Equality compares both fields, and
 * ordering compares Line first and Column only when the lines match, so positions sort in reading
 * order.
 */
using System;

namespace Zalnovel.Model {
  /// <summary>
  ///   Хранение координат в тексте. Хранится строка, колонка
  /// </summary>
  public struct Place : IEquatable<Place> {
    public int Column;
    public int Line;

    public Place(int iChar, int iLine) {
      Column = iChar;
      Line = iLine;
    }

    /// <summary>
    /// Shifts the position in place. Because Place is a struct, calling this on a copy leaves the
    /// original unchanged, for example on a value read from a property.
    /// </summary>
    public void Offset(int dx, int dy) {
      Column += dx;
      Line += dy;
    }

    public bool Equals(Place other) {
      return (Column == other.Column) && (Line == other.Line);
    }

    public override bool Equals(object obj) {
      if (obj is Place)
        return Equals((Place)obj);
      return false;
    }

    /// <summary>
    /// Combines the fields with XOR, so (2,5) and (5,2) share a hash; equality still tells them
    /// apart.
    /// </summary>
    public override int GetHashCode() {
      return Column.GetHashCode() ^ Line.GetHashCode();
    }

    public static bool operator !=(Place p1, Place p2) {
      return !p1.Equals(p2);
    }

    public static bool operator ==(Place p1, Place p2) {
      return p1.Equals(p2);
    }

    public static bool operator <(Place p1, Place p2) {
      if (p1.Line < p2.Line)
        return true;
      if (p1.Line > p2.Line)
        return false;
      return p1.Column < p2.Column;
    }

    public static bool operator <=(Place p1, Place p2) {
      if (p1.Equals(p2))
        return true;
      if (p1.Line < p2.Line)
        return true;
      if (p1.Line > p2.Line)
        return false;
      return p1.Column < p2.Column;
    }

    public static bool operator >(Place p1, Place p2) {
      if (p1.Line < p2.Line)
        return false;
      if (p1.Line > p2.Line)
        return true;
      return p1.Column > p2.Column;
    }

    public static bool operator >=(Place p1, Place p2) {
      if (p1.Equals(p2))
        return true;
      if (p1.Line < p2.Line)
        return false;
      if (p1.Line > p2.Line)
        return true;
      return p1.Column > p2.Column;
    }

    /// <summary>
    /// Both fields are zero, the same as default(Place).
    /// </summary>
    public static Place Empty {
      get { return new Place(); }
    }

    public override string ToString() {
      return "(" + Column + "," + Line + ")";
    }
  }
}
