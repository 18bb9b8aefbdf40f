/*
 * Binds a property to the selector that produces its value; a null selector means the property is
 * skipped.
 */
using System;

namespace Zalnovel.Model
{
    public class MetaTextSelectAttribute : Attribute
    {
        public MetaTextSelectAttribute(IMetaTextSelector selector)
        {
            Selector = selector;
        }

        public IMetaTextSelector Selector { get; set; }
    }
}
