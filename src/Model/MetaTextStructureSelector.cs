/*
 * Creates the requested type through its parameterless constructor and fills its public properties
 * from the children of a line. A property with exactly one MetaTextSelectAttribute, subclasses
 * included, is filled by that attribute's selector. Any other property takes the child whose key
 * matches its name: the child itself for a MetaTextLine property, otherwise the converted value. A
 * missing child leaves the default.
 */
#region Using Directives

using System;
using System.Reflection;
using Zalnovel;
using Zalnovel.Model;

#endregion

namespace Zalnovel.Model
{
    public class MetaTextStructureSelector : IMetaTextSelector
    {
        private static readonly MetaTextStructureSelector FInstance = new MetaTextStructureSelector();

        public object Select(System.Type t, MetaTextLine root, IMetaTextLoggingStream reporter)
        {
            var result = Activator.CreateInstance(t);
            foreach (var i in t.GetProperties())
            {
                object[] atr = i.GetCustomAttributes(typeof(MetaTextSelectAttribute), false);
                if (atr.Length == 1)
                {
                    var mtsa = (MetaTextSelectAttribute)atr[0];
                    if (mtsa.Selector != null)
                    {
                        object el = mtsa.Selector.Select(i.PropertyType, root, reporter);
                        i.SetValue(result, el);
                    }
                }
                else
                {
                    var r = root.QueryNode(i.Name);
                    if (r != null)
                        if (i.PropertyType == typeof(MetaTextLine))
                            i.SetValue(result, r);
                        else i.SetValue(result, MetaTextTypeConverter.Convert(i.PropertyType, r.KeyValue));
                }
            }
            return result;
        }

        public static MetaTextStructureSelector Instance => FInstance;
    }
}
