/*
 * Which part of a line a node-based message refers to.
 */
namespace Zalnovel.Model
{
    public enum MetaTextSelectionMode
    {
        Key,
        Value,
        AllText,
        Ident
    }
}
