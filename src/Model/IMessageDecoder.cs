/*
 * Turns a message kind and code pair into display text.
 */
namespace Zalnovel.Model
{
    public interface IMessageDecoder
    {
        string FormatMessage(string kind, string code);
    }
}
