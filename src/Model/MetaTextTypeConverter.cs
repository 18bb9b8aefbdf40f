/*
 * Converts a line value to List<>, bool, int or string; any other type throws
 * InvalidCastException.
 */
using System;
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public static class MetaTextTypeConverter
    {
        public static object Convert(Type t, string value)
        {
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                // Always builds a List<string>: "a, ,b" gives a and b, since blank items are
                // dropped. Text without a comma becomes one trimmed item, so "" gives one empty
                // string.
                var r = new List<string>();
                if ((value).Contains(","))
                {
                    var list = value.Split(',');
                    foreach (var i in list)
                        if (!string.IsNullOrEmpty(i.Trim()))
                            r.Add(i.Trim());
                }
                else
                    r.Add(value.Trim());
                return r;
            }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean:
                    // Only the exact text "True" gives true; int.Parse throws on invalid numbers.
                    return value == "True";
                case TypeCode.Int32:
                    return int.Parse(value);
                case TypeCode.String:
                    return value;
                default:
                    throw new InvalidCastException();
            }
        }
    }
}
