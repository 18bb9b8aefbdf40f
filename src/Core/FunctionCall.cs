/*
 * Plain data holder pairing a function name with its argument strings.
 */
using System.Collections.Generic;

namespace Zalnovel.Core
{
    public class FunctionCall
    {
        public string Function { get; set; }
        public List<string> Arguments { get; set; }
    }
}
