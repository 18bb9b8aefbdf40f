/*
 * Static text helpers for a script compiler. They classify tokens (keywords, variables, registers,
 * character literals), split argument lists and call expressions, and find the top-level "->"
 * arrow. Their central job is to match a process pattern against a script string, binding pattern
 * variables as they go. MatchString drives the matching and calls itself again on parts of the
 * input: the head before ':', each argument split by ParseInstructions, and the part left after
 * common ends are stripped. Its bindings live in a dictionary that the caller passes by reference.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Zalnovel.Model;

namespace Zalnovel.Core
{
    public static class H
    {
        /// <summary>
        /// Exact, case-sensitive comparison against ten section keywords. FindActivatorsInSection
        /// and FindActivatorNodesInSection treat every other child key as an activator.
        /// </summary>
        public static bool IsKeyword(string p)
        {
            return p == "Send"
                || p == "Set"
                || p == "Store"
                || p == "Raise"
                || p == "Receive"
                || p == "Ignore"
                || p == "Continue"
                || p == "Await"
                || p == "Invoke"
                || p == "Answer";
        }

        public static bool IsLocalVariable(string p)
        {
            return p.StartsWith("?");
        }

        /// <summary>
        /// A name already shaped as a plain variable ("&lt;x&gt;", with no ':' or '.') is returned
        /// unchanged; anything else is wrapped. For example "x" becomes "&lt;x&gt;", and
        /// "&lt;a.b&gt;" becomes "&lt;&lt;a.b&gt;&gt;" because MetaText.IsVariable rejects the dot.
        /// </summary>
        public static string MakeGlobalVariableName(string p)
        {
            if (MetaText.IsVariable(p)) return p;
            return "<" + p + ">";
        }

        public static bool IsRegister(string p)
        {
            // Exactly two characters starting with '$', such as Registers.Self "$Z"; "$ZZ" or "$"
            // are not registers.
            return p.Length == 2 && p[0] == '$';
        }

        public static bool IsChar(string p)
        {
            // Accepts a quoted single character such as 'a' or a backslash escape such as '\n'.
            // Because && binds tighter than ||, each length is checked together with its own quote
            // positions.
            return p.Length == 3 && p[0] == '\'' && p[2] == '\'' || p.Length == 4 && p[0] == '\'' && p[1] == '\\' && p[3] == '\'';
        }

        /// <summary>
        /// The three-character form returns the first byte of the character encoded with code page
        /// 1251. The four-character form maps the escape letter in position 2 through the switch.
        /// Any other escape letter, and any other length, gives 0.
        /// </summary>
        public static int UnpackChar(string p)
        {
            switch (p.Length)
            {
                case 3:
                    return Encoding.GetEncoding(1251).GetBytes(p.Substring(1, 1))[0];

                case 4:
                    switch (p[2])
                    {
                        case '4':
                            return 0x13;
                        case 'n':
                            return 0x0A;
                        case 't':
                            return 0x09;
                    }
                    return 0;
            }
            return 0;
        }

        public static bool IsConfigReference(string p)
        {
            return MetaText.IsLink(p);
        }

        /// <summary>
        /// Находит все входы в заданном контексте
        /// </summary>
        public static IList<string> FindActivatorsInSection(MetaTextLine section)
        {
            // Collects the keys of the direct children, in their order, skipping keyword sections.
            // Duplicate keys are kept, and an empty section gives an empty list.
            var r = new List<string>();
            foreach (var l in section.Nodes)
            {
                if (!H.IsKeyword(l.Key))
                    r.Add(l.Key);
            }
            return r;
        }

        public static IList<MetaTextLine> FindActivatorNodesInSection(MetaTextLine section)
        {
            // Same filter as FindActivatorsInSection, but it returns the child nodes themselves,
            // so callers can reach their values and subtrees.
            var r = new List<MetaTextLine>();
            foreach (var l in section.Nodes)
            {
                if (!H.IsKeyword(l.Key))
                    r.Add(l);
            }
            return r;
        }

        public static MetaTextLine FallbackToReceiveSection(MetaTextLine l)
        {
            // Climbs until the current node's parent is a "Receive" section and returns the node
            // directly under it. Without such an ancestor it returns the root, and null input
            // returns null.
            while (l != null && l.Parent != null && l.Parent.Key != "Receive")
                l = l.Parent;
            return l;
        }

        public static FunctionCall ParseFunctionCall(string value)
        {
            // Expects a bracketed form "<name:args>": the first and last characters are dropped.
            // For example "<f:a,b>" gives idx 2, Function "f", and the argument text "a,b", which
            // is split into "a" and "b". Without ':' after the first character the result is null.
            value = value.Trim();
            var r = new FunctionCall();
            var idx = value.IndexOf(":", StringComparison.Ordinal);
            if (idx > 0)
            {
                r.Function = value.Substring(1, idx - 1);
                r.Arguments = new List<string>();
                r.Arguments.AddRange(ParseInstructions(value.Substring(idx + 1, value.Length - idx - 2)));
                return r;
            }
            else
                return null;
        }

        public static string[] ParseInstructions(string val)
        {
            // Splits on commas at the top level only. Text inside double quotes, <...> and {...}
            // is skipped as a whole, so "a, <b,c>, {d,e}" yields "a", "<b,c>" and "{d,e}". Each
            // piece is trimmed, and an empty input yields an empty array.
            var r = new List<string>();
            var len = val.Length;
            var offset = 0;
            var mark = 0; // начало текущей подстроки

            while (offset < len && val[offset] == ' ') offset++;
            while (offset < len)
            {
                switch (val[offset])
                {
                    // The scan runs to the next double quote; there is no escape handling, and an
                    // unclosed quote consumes the rest of the input.
                    case '"':
                        {
                            offset++;
                            var s = 1;
                            while (offset < len && s > 0)
                            {
                                if (val[offset] == '"') s--;
                                offset++;
                            }
                        }
                        break;
                    case ',':
                        // Ends the current piece and skips the spaces that follow, so mark points
                        // at the next piece's first character.
                        r.Add(val.Substring(mark, offset - mark).Trim());
                        offset++;
                        while (offset < len && val[offset] == ' ') offset++;
                        mark = offset;
                        break;
                    case '<':
                        {
                            // Counts nested angle brackets so that commas inside lambdas and
                            // variable names do not split the list.
                            offset++;
                            var s = 1;
                            while (offset < len && s > 0)
                            {
                                switch (val[offset])
                                {
                                    case '<':
                                        s++;
                                        break;
                                    case '>':
                                        s--;
                                        break;
                                }
                                offset++;
                            }
                        }
                        break;
                    case '{':
                        {
                            offset++;
                            var s = 1;
                            while (offset < len && s > 0)
                            {
                                switch (val[offset])
                                {
                                    case '{':
                                        s++;
                                        break;
                                    case '}':
                                        s--;
                                        break;
                                }
                                offset++;
                            }
                        }
                        break;
                    default:
                        offset++;
                        break;
                }
            }
            // Adds the last piece. A trailing comma leaves mark at the end of the string, so "a,"
            // yields only "a".
            if (mark < offset)
            {
                r.Add(val.Substring(mark, offset - mark).Trim());
            }
            return r.ToArray();
        }

        public static bool IsIndexAccessExpression(string s)
        {
            // The '[' must come after the first character, so "a[1]" is an index access and "[1]"
            // is not.
            var idx = s.IndexOf("[", StringComparison.Ordinal);
            return idx > 0 && s.EndsWith("]");
        }

        public static bool IsInterpolatedString(string value)
        {
            return value.StartsWith("$\"") && value.EndsWith("\"");
        }

        /// <summary>
        /// Ищет оператор перенаправления данных в выражении x
        /// </summary>
        public static int FindArrow(string x)
        {
            // Returns the position of the first "->" that is not inside <>, () or {}; closing
            // characters never drive their counters below zero. For example "f(x->y) -> z" returns
            // the second arrow. When no top-level arrow exists but "->" appears somewhere, the
            // expression is printed to the console as skipped and -1 is returned.
            var offset = 0;
            var in_lambda = 0;
            var in_args = 0;
            var in_bracket = 0;
            var in_paren = 0;
            while (offset < x.Length)
            {
                switch (x[offset])
                {
                    case '-':
                        if (in_lambda == 0 && in_args == 0 && in_bracket == 0 && in_paren == 0 && offset + 1 < x.Length && x[offset + 1] == '>')
                            return offset;
                        break;
                    case '<':
                        in_lambda++;
                        break;
                    case '>':
                        if (in_lambda > 0)
                            in_lambda--;
                        break;
                    case '(':
                        in_args++;
                        break;
                    case ')':
                        if (in_args > 0)
                            in_args--;
                        break;
                    case '{':
                        in_bracket++;
                        break;
                    case '}':
                        if (in_bracket > 0)
                            in_bracket--;
                        break;
                }
                offset++;
            }
            var test = x.IndexOf("->", StringComparison.Ordinal);
            if (test != -1)
                System.Console.WriteLine("Skipped: " + x);
            return -1;
        }

        public static class Registers
        {
            public static string Self => "$Z";
        }

        /// <summary>
        /// Сопоставление описания процесса со скриптом.
        /// </summary>
        public static bool MatchString( ref System.Collections.Generic.Dictionary<string, string> arguments, string proc, string scr )
        {
            // A pattern wrapped in <> whose inner text is a known argument name becomes that name
            // and is resolved by the binding step below. Otherwise the pattern is tried as a call
            // "head:args".
            if ( proc.Length > 0 && proc[0] == '<' && proc[proc.Length - 1] == '>' )
            {
                var params_ = proc.Substring( 1, proc.Length - 2 );
                if ( arguments.ContainsKey( params_ ) )
                    proc = params_;
                else
                {
                    // если в процессе есть разделитель, то 
                    // ищем его так же в описании отправляемого контекста (скрипте)
                    // и обрабатываем левую и правую части независимо.
                    var idx1 = proc.IndexOf( ":", StringComparison.Ordinal );
                    var idx2 = scr.IndexOf( ":", StringComparison.Ordinal );
                    if ( idx1 > 0 && idx2 > 0 )
                    {
                        var procd = proc.Substring( 0, idx1 ).Trim();
                        // Both argument texts drop their final character, so the script side is
                        // expected to carry a closing bracket as well.
                        var proca = proc.Substring( idx1 + 1, proc.Length - idx1 - 2 ).Trim();
                        var scrd = scr.Substring( 0, idx2 ).Trim();
                        var scra = scr.Substring( idx2 + 1, scr.Length - idx2 - 2 ).Trim();
                        var procargs = ParseInstructions( proca );
                        var scrargs = ParseInstructions( scra );
                        // The heads keep their opening '<' (for example "<f" against "<f") and are
                        // compared by a nested call before any argument is tried.
                        if ( MatchString( ref arguments, procd, scrd ) )
                        {
                            // The copy lets a failed pairwise match be undone. Assigning it back
                            // replaces the caller's dictionary through the ref parameter.
                            var backup = new Dictionary<string, string>( arguments );
                            if ( procargs.Length == scrargs.Length )
                            {
                                // контролируем, что количество параметров отправляемого сообщения заранее совпадает
                                var matched = true;
                                var i = 0;
                                while ( matched && i < procargs.Length )
                                {
                                    matched = MatchString( ref arguments, procargs[i], scrargs[i] );
                                    i++;
                                }
                                if ( matched )
                                    return true;
                                arguments = backup;
                                // After pairwise failure, or when the argument counts differ, the
                                // whole argument texts are matched as single strings.
                                if ( MatchString( ref arguments, proca, scra ) )
                                    return true;
                            }
                            else
                            {
                                if ( MatchString( ref arguments, proca, scra ) )
                                    return true;
                            }
                        }
                    }
                }
            }
            else
            {
                if ( proc == scr )
                    return true;
            }
            // An unbound argument (empty value) takes the script text and so binds it. A bound one
            // is replaced by its value. For example, with {"x": ""}, "<x>" against "42" stores x =
            // "42" and succeeds; a later "<x>" against "43" compares "42" with "43".
            if ( arguments.TryGetValue( proc, out string bind ) )
            {
                if ( !string.IsNullOrEmpty( bind ) )
                    proc = bind;
                else
                {
                    arguments[proc] = scr;
                    proc = scr;
                }
            }
            if ( proc == scr )
                return true;

            // выделяем общую левую часть как переменную
            var at_least_one_match = false;
            // Stripping stops at '<' (and below at '>'), so a variable is never split. For example
            // "Msg.<x>" against "Msg.Hello" reduces to "<x>" against "Hello" and recurses.
            while ( scr.Length > 0 && proc.Length > 0 && proc[0] == scr[0] && proc[0] != '<' )
            {
                proc = proc.Substring( 1 );
                scr = scr.Substring( 1 );
                // If stripping empties either side before they are found equal, the strings differ
                // in length around a common part, so the match fails.
                if ( string.IsNullOrEmpty( proc ) || string.IsNullOrEmpty( scr ) )
                    return false;
                at_least_one_match = true;
            }
            // выделяем общую правую часть как переменную
            while ( scr.Length > 0 && proc.Length > 0 && proc[proc.Length - 1] == scr[scr.Length - 1] && proc[proc.Length - 1] != '>' )
            {
                proc = proc.Substring( 0, proc.Length - 1 );
                scr = scr.Substring( 0, scr.Length - 1 );
                if ( string.IsNullOrEmpty( proc ) || string.IsNullOrEmpty( scr ) )
                    return false;
                at_least_one_match = true;
            }
            // The nested call is made only when something was stripped; otherwise it would receive
            // the same inputs again.
            if ( at_least_one_match )
            {
                if ( MatchString( ref arguments, proc, scr ) )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Проверяет, упоминается ли переменная variable в лямбда-выражении lambda
        /// (в виде variable&gt;, variable, или {variable}).
        /// </summary>
        public static bool IsLamdaContainsVariable(string lambda, string variable)
        {
            // Only bracketed lambdas are searched. The variable must occur after index 0 followed
            // by '>' or ',', or enclosed in braces. For example in "<f: a, b>" the variable "b" is
            // found as "b>". The plain substring test can also hit longer names that end with the
            // variable.
            if (lambda.StartsWith("<") && lambda.EndsWith(">"))
            {
                var idx = lambda.IndexOf(variable + ">", StringComparison.InvariantCulture);
                var exp = lambda.IndexOf(variable + ",", StringComparison.InvariantCulture);
                var env = lambda.IndexOf("{" + variable + "}", StringComparison.InvariantCulture);
                return idx > 0 || exp > 0 || env > 0;
            }
            return false;
        }

        /// <summary>
        /// Определяем, относятся ли два узла к одному контексту и можно ли мержить
        /// участок, описанный этими узлами. В Мегалите существует 
        /// ограничение, что разные параметры одного сообщения должны быть
        /// разноименными переменными.
        /// </summary>
        public static bool CanBeMergedWithOneOf(MetaTextLine c1, MetaTextLine c2)
        {
            // Two nodes merge only when key and value are equal, the child counts are equal, and
            // every child of c1 has a child of c2 with the same key.
            if (c1.Key != c2.Key || c1.KeyValue != c2.KeyValue)
                return false;
            var len = c1.Nodes.Count;
            if (len != c2.Nodes.Count)
                return false;
            var variation = false;
            var i = 0;
            var matches = 0;
            while (i < len)
            {
                var n1 = c1.Nodes[i];
                var n2 = c2.QueryNode(n1.Key);
                if (n2 != null)
                {
                    matches++;
                    var v1 = n1.KeyValue;
                    var v2 = n2.KeyValue;
                    if (v1 != v2)
                    {
                        // A differing value that is an arrow redirection blocks the merge
                        // outright.
                        if (v1.StartsWith("->") || v2.StartsWith("->"))
                            return false;
                        // Only one child may differ in value; a second difference rejects the
                        // merge.
                        if (!variation)
                        {
                            variation = true;
                        }
                        else
                            return false;
                    }
                }
                i++;
            }
            // matches equals len only if each of c1's child keys was found in c2.
            return matches == len;
        }
    }
}
