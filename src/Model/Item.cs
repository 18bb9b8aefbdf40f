/*
 * Pairs a typed value with a description, on top of Entity.
 */
#region Using Directives

using System.ComponentModel;

#endregion

namespace Zalnovel.Model
{
    public class Item<T>:Entity
    {
       
        public string Description { get; set; }
        public T Value { get; set; }
    }
}
