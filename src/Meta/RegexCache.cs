using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zalnovel.Meta
{
    /// <summary>
    /// Кэш регулярных выражений. Мы можем безопасно использовать кэширование, так как
    /// регулярные выражения из кэша не удаляются.
    /// </summary>
    public static class RegexCache
    {
        // кэш регулярных выражений по их тексту
        private static readonly Dictionary<string, Regex> FExpressions = new Dictionary<string, Regex>();

        /// <summary>
        /// Возвращает регулярное выражение для заданного текста, создавая его при первом обращении
        /// </summary>
        public static Regex QueryExpression(string expr)
        {
            Regex re;
            if (!FExpressions.TryGetValue(expr, out re))
            {
                re = new Regex(expr);
                FExpressions.Add(expr, re);
            }
            return re;
        }

        public static bool Match(string expr, string data)
        {
            var re = QueryExpression(expr);
            return re.IsMatch(data);
        }
    }
}
