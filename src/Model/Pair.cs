using Zalnovel.Meta;
using Zalnovel.Model;

namespace Zalnovel.Model
{
    public static class Pair 
    {
        /// <summary>
        /// Разделяет строку на пару "якорь-значение"
        /// </summary>
        /// <param name="source">Строка, содержащая пару "якорь-значение"</param>
        /// <param name="key">Значение якоря</param>
        /// <param name="value">Значение параметра</param>
        public static void Split(string source, out string key, out string value)
        {
            int position = source.IndexOf(':');
            if (position >= 0)
            {
                key = source.Substring(0, position).Trim();
                value = source.Substring(position + 1).Trim();
            }
            else
            {
                key = source;
                value = string.Empty;
            }
        }

        /// <summary>
        /// Получает значение параметра из строки, содержащей пару "якорь-значение"
        /// </summary>
        /// <param name="source">Строка, содержащая пару "якорь-значение"</param>
        /// <returns>Значение параметра</returns>
        public static string GetValue(string source) {
            int position = source.IndexOf(':');
            if (position >= 0) {
                return source.Substring(position + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// Получает значение якоря из строки, содержащей пару "якорь-значение"
        /// </summary>
        /// <param name="source">Строка, содержащая пару "якорь-значение"</param>
        /// <returns>Значение якоря</returns>
        public static string GetKey(string source)
        {
            int position = source.IndexOf(':');
            if (position >= 0)
            {
                return source.Substring(0, position).Trim();
            }
            return source;
        }
    }
}
