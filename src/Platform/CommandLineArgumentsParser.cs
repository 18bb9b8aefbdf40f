/*
 * Fills a settings object from command-line arguments by reflecting over its public properties,
 * and prints usage help built from the same properties. A property with a
 * CommandLineArgumentAttribute is read by position or by a named flag, and may fall back to a
 * default. A property without one is read as a mandatory flag spelled exactly like the property
 * name. ParseArguments asks RecognizeOption for each property's value, and PrintDocumentation
 * walks the properties three times: once for the usage line, once for the mandatory entries, once
 * for the optional ones.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Zalnovel.Platform
{
    /// <summary>
    /// The two-argument constructors make a property mandatory and the three-argument ones make it
    /// optional with a default. A non-empty OptionName makes the parser look for that flag and
    /// disregard OptionIndex.
    /// </summary>
    public class CommandLineArgumentAttribute : System.Attribute
    {
        /// <summary>
        /// The index counts over the raw args array, including named flags and their values.
        /// </summary>
        public CommandLineArgumentAttribute(int index, string doc)
        {
            Ignore = false;
            Documentation = doc;
            IsMandatory = true;
            OptionIndex = index;
        }

        public CommandLineArgumentAttribute(string name, string doc)
        {
            Ignore = false;
            Documentation = doc;
            IsMandatory = true;
            OptionIndex = 0;
            OptionName = name;
        }

        /// <summary>
        /// Optional named flag; dflt is used when the flag does not appear in the arguments.
        /// </summary>
        public CommandLineArgumentAttribute(string name, string doc, string dflt)
        {
            Ignore = false;
            Documentation = doc;
            IsMandatory = false;
            OptionIndex = 0;
            OptionName = name;
            DefaultValue = dflt;
        }

        public CommandLineArgumentAttribute(int index, string doc, string dflt)
        {
            Ignore = false;
            Documentation = doc;
            IsMandatory = false;
            OptionIndex = index;
            DefaultValue = dflt;
        }

        /// <summary>
        /// When true, parsing and help skip the property, so it keeps whatever value the settings
        /// class's constructor gave it.
        /// </summary>
        public bool Ignore { get; set; }

        public string Name { get; set; }

        public string Documentation { get; set; }

        public string OptionName { get; set; }

        public int OptionIndex { get; set; }

        public bool IsMandatory { get; set; }

        public string DefaultValue { get; set; }
    }

    public class CommandLineArgumentsParser
    {
        /// <summary>
        /// A named option takes the argument after its first exact, case-sensitive match, or an
        /// empty string when the flag is the last argument; a positional option takes
        /// args[OptionIndex]. If nothing is found, an optional property gets DefaultValue and true,
        /// and a mandatory one gets an empty string and false. Example: flag "-o" with args {"a",
        /// "-o", "x"} yields "x"; with {"a", "-o"} it yields "".
        /// </summary>
        private static bool RecognizeOption(CommandLineArgumentAttribute attribute
                                     , IReadOnlyList<string> args, out string value)
        {
            if (!string.IsNullOrEmpty(attribute.OptionName))
            {
                for (var i = 0; i < args.Count; i++)
                {
                    if (args[i] == attribute.OptionName)
                    {
                        if (i + 1 < args.Count)
                        {
                            value = args[i + 1];
                        }
                        else value = "";
                        return true;
                    }
                }
                if (!attribute.IsMandatory)
                {
                    value = attribute.DefaultValue;
                    return true;
                }
                else
                {
                    value = "";
                    return false;
                }
            }
            else if (attribute.OptionIndex < args.Count)
            {
                value = args[attribute.OptionIndex];
                return true;
            }
            else if (!attribute.IsMandatory)
            {
                value = attribute.DefaultValue;
                return true;
            }
            else
            {
                value = "";
                return false;
            }
        }

        /// <summary>
        /// The property name itself is the flag and it is always mandatory, so absence gives false
        /// with an empty value.
        /// </summary>
        static bool RecognizeOption(string option, IReadOnlyList<string> args, out string value)
        {
            for (var i = 0; i < args.Count; i++)
            {
                if (args[i] == option)
                {
                    if (i + 1 < args.Count)
                    {
                        value = args[i + 1];
                    }
                    else value = "";
                    return true;
                }
            }
            value = "";
            return false;
        }

        /// <summary>
        /// The first mandatory value that is not found aborts the whole parse and returns
        /// default(T), which is null for a class, so callers must check the result. Values are
        /// assigned as strings, so every handled property must be a settable string property or
        /// SetValue throws.
        /// </summary>
        public static T ParseArguments<T>(string[] args) where T : new()
        {
            var result = new T();

            var type = typeof(T);
            foreach (var p in type.GetProperties())
            {
                var found = p.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);
                if (found.Length == 1)
                {
                    var attribute = (CommandLineArgumentAttribute)found[0];
                    if (!attribute.Ignore)
                    {
                        string value;
                        if (!RecognizeOption(attribute, args, out value))
                        {
                            return default(T);
                        }
                        p.SetValue(result, value);
                    }
                }
                else
                {
                    string value;
                    if (!RecognizeOption(p.Name, args, out value))
                    {
                        return default(T);
                    }
                    p.SetValue(result, value);
                }
            }
            return result;
        }

        /// <summary>
        /// Indents by two spaces and pads to width so descriptions line up; text at least width
        /// long is not padded. Example: width 7 and "&lt;src&gt;" give "  &lt;src&gt;  ".
        /// </summary>
        private static string PrettyPrint(string propname, int width)
        {
            var s = propname;
            if (s.Length < width)
                return "  " + s.PadRight(width, ' ');
            return "  " + s;
        }

        /// <summary>
        /// Positional entries are shown by property name and named ones by the flag without its
        /// dash; optional entries get a second, indented line.
        /// </summary>
        private static void PrintConsoleOption(string propname, int width
                                            , CommandLineArgumentAttribute attribute)
        {
            if (string.IsNullOrEmpty(attribute.OptionName))
            {
                if (attribute.IsMandatory)
                {
                    Console.WriteLine(PrettyPrint("<" + propname + ">", width) + " - " + attribute.Documentation);
                }
                else
                {
                    Console.WriteLine(PrettyPrint("<" + propname + ">", width) + " - опциональная настройка, " + attribute.Documentation);
                    Console.WriteLine(PrettyPrint("", width) + "   значение по-умолчанию:" + attribute.DefaultValue);
                }
            }
            else if (attribute.IsMandatory)
            {
                Console.WriteLine(PrettyPrint("<" + MakeValueName(attribute.OptionName) + ">", width) + " - обязательная настройка, " + attribute.Documentation);
            }
            else
            {
                Console.WriteLine(PrettyPrint("<" + MakeValueName(attribute.OptionName) + ">", width) + " - опциональная настройка, " + attribute.Documentation);
                Console.WriteLine(PrettyPrint("", width) + "   значение по-умолчанию:" + attribute.DefaultValue);
            }
        }

        /// <summary>
        /// Help line for a property without the attribute, always shown as mandatory.
        /// </summary>
        static void PrintConsoleOption(string propname, int width)
        {
            Console.WriteLine(PrettyPrint("<" + propname + ">", width) + " - обязательная настройка, ");
        }


        /// <summary>
        /// Builds the token for the one-line usage summary, with optional entries in square
        /// brackets. Examples: optional positional Target gives "[&lt;Target&gt;]", mandatory flag
        /// "-o" gives "-o &lt;o&gt;".
        /// </summary>
        private static string MakeOptionName(string propname, CommandLineArgumentAttribute attribute)
        {
            if (string.IsNullOrEmpty(attribute.OptionName))
            {
                if (attribute.IsMandatory)
                    return "<" + propname + ">";
                else return "[<" + propname + ">]";
            }
            else 
                if (attribute.IsMandatory)
                    return attribute.OptionName + " <" + MakeValueName(attribute.OptionName) + ">";
            else return "[" + attribute.OptionName + " <" + MakeValueName(attribute.OptionName) + ">]";
        }

        /// <summary>
        /// Drops one leading dash: "-out" becomes "out", "--out" becomes "-out".
        /// </summary>
        static string MakeValueName(string p)
        {
            if (p.StartsWith("-")) return p.Substring(1);
            return p;
        }

        /// <summary>
        /// Each token brings its own leading space, so program is printed directly before it.
        /// Mandatory and unattributed entries are printed first, then optional ones in a separate
        /// pass, so the two groups never interleave.
        /// </summary>
        public static void PrintDocumentation<T>(string program)
        {
            var type = typeof(T);
            Console.WriteLine("Использование:");
            var str = "";
            var max = 0;
            foreach (var p in type.GetProperties())
            {
                var found = p.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);
                if (found.Length == 1)
                {
                    var attribute = (CommandLineArgumentAttribute)found[0];
                    if (!attribute.Ignore)
                    {
                        str += " ";
                        str += MakeOptionName(p.Name, attribute);
                        // Width is the longest property name plus two for the angle brackets;
                        // PrettyPrint leaves longer entries unpadded.
                        if (max < p.Name.Length + 2) max = p.Name.Length + 2;
                    }
                }
                else
                {
                    str += " ";
                    // Unattributed properties appear as flag and value, both spelled as the
                    // property name.
                    str += p.Name + " <" + p.Name + ">";
                    if (max < p.Name.Length + 2) max = p.Name.Length + 2;
                }
            }
            Console.WriteLine(program + str);
            Console.WriteLine("Где:");
            foreach (var p in type.GetProperties())
            {
                var found = p.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);
                if (found.Length == 1)
                {
                    var attribute = (CommandLineArgumentAttribute)found[0];
                    if (!attribute.Ignore)
                    {
                        if (attribute.IsMandatory) {
                            PrintConsoleOption(p.Name, max, attribute);
                        }
                    }
                }
                else
                {
                    PrintConsoleOption(p.Name, max);
                }
            }
            // This pass takes only optional attributed properties; unattributed ones were already
            // printed as mandatory.
            foreach (var p in type.GetProperties())
            {
                var found = p.GetCustomAttributes(typeof(CommandLineArgumentAttribute), false);
                if (found.Length == 1)
                {
                    var attribute = (CommandLineArgumentAttribute)found[0];
                    if (!attribute.Ignore)
                    {
                        if (!attribute.IsMandatory)
                        {
                            PrintConsoleOption(p.Name, max, attribute);
                        }
                    }
                }
            }
        }
    }
}
