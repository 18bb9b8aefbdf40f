using System;
using Zalnovel.Model;

namespace Zalnovel.Core
{
    public static class MetaTextLineExtensions
    {
        public static string GetAlias(this MetaTextLine line)
        {
            var data = line.KeyValue;
            var idx = data.IndexOf("<", StringComparison.Ordinal);  // отсекаем возможные упоминания деревьев контекста в именах переменных
            var end = data.IndexOf(">", StringComparison.Ordinal);  // отсекаем возможные упоминания деревьев контекста в именах переменных
            if (idx > -1 && end > idx)
            {
                // поглощаем последовательность >>>>>
                while (end + 1 < data.Length && data[end + 1] == '>')
                    end++;
                return data.Substring(idx, end - idx + 1).Trim();
            }
            return "";
        }

        public static bool ValidateFormat(this MetaTextLine line)
        {
            var data = line.KeyValue;
            var formatStart = data.IndexOf("<", StringComparison.Ordinal);  // отсекаем возможные упоминания деревьев контекста в именах переменных
            // вычисляем закрывающую скобку с учетом вложенности, например в характерных случаях, когда 
            // формат сообщения с параметрами является вложением лямбда-выражения
            var formatEnd = formatStart;
            var depth = 1;
            while ( formatEnd+1<data.Length && depth>0 )
            {
                formatEnd++;
                switch ( data[formatEnd] )
                {
                    case '<':
                        depth++;
                        break;
                    case '>':
                        depth--;
                        break;
                }
            }
            if ( depth > 0 )
                formatEnd = -1; // не забрали заключительную скобку
            // проверяем наличие таймаута (объявлен после формата сообщения спецификацией , TimeOut)
            var timeoutPos = data.IndexOf( ",", StringComparison.Ordinal );
            var isParameterized = formatStart >= 0 && formatEnd >= 0;
            if ( formatStart < 0 && formatEnd < 0 && timeoutPos >= 0 )
            {
                // в спецификации найден спецификатор таймаута, но формат сообщения не определен,
                // завершаем обработку
                return false;
            }
            // сообщение имеет формат
            if ( formatEnd >= 0 )
            {
                // поглощаем последовательность >>>>>
                while ( formatEnd + 1 < data.Length && data[formatEnd + 1] == '>' )
                    formatEnd++;
                line.Parameter = data.Substring( formatStart + 1, formatEnd - formatStart - 1 );
                // выделяем спецификатор таймаута
                data = data.Substring( formatEnd + 1 ).Trim(); // любые символы между заключительными скобками горатд переноса строки и упоминания TimeOut
                timeoutPos = data.IndexOf( ",", StringComparison.Ordinal );
                if ( timeoutPos >= 0 )
                {
                    line.HasTimeOut = true;
                    if ( data.StartsWith( ":" ) )
                    {
                        // проверяем, что указание источника сообщения формат <variable>
                        var src = data.Substring( 1, timeoutPos - 1 ).Trim();
                        if ( !src.StartsWith( "<" ) || !src.EndsWith( ">" ) )
                            return false;
                    }
                    var timeout = data.Substring( timeoutPos + 1 ).Trim();
                    line.TimeOut = timeout;
                    // проверяем, что timeout положителен или является выражением в формате <variable>
                    if ( !timeout.StartsWith( "<" ) || !timeout.EndsWith( ">" ) )
                    {
                        if ( !int.TryParse( timeout, out var timeoutValue ) || timeoutValue <= 0 )
                            return false;
                    }
                }
                else
                {
                    data = data.Trim();
                    if ( data.StartsWith( ":" ) )
                    {
                        // спецификатор TimeOut содержит только указание источника
                        data = data.Substring( 1 ).Trim();
                        return data.StartsWith( "<" ) && data.EndsWith( ">" );
                    }
                    return string.IsNullOrEmpty(data.Trim()); // пустая спецификация
                }
            }
            return isParameterized || formatEnd<0; // если формат не задан, то возвращаем true
        }
    }
}
