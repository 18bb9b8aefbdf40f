/*
 * Classifies message parameter values as constant or variable, and formats them for assembly
 * output, where small negative codes stay unquoted.
 */
using System;
using Zalnovel.Model;

namespace Zalnovel.Core
{
    public static class HNext
    {
        public static bool IsConstant(string value)
        {
            if (value.StartsWith("?activator."))
                return false;
            if (H.IsIndexAccessExpression(value))
                return false;
            if (H.IsRegister(value))
                return false;
            if (MetaText.IsLambda(value))
                return false;
            return true;
        }

        public static string MessageParamToAsm(string param)
        {
            // The values "-1" through "-7" are emitted bare; any other parameter, numbers
            // included, is quoted, so "5" becomes "\"5\"".
            if (param == "-1" || param == "-2" || param == "-3" || param == "-4" || param == "-5" || param == "-6" || param == "-7")
                return param;
            return "\"" + param + "\"";
        }

    }
}
