/*
 * Receives a message tagged with a Meta.Severity level.
 */
using Zalnovel.Model;

namespace Zalnovel.Diagnostics
{
    public interface ILoggingStream
    {
        void RegisterMessage(Meta.Severity s, string message);
    }
}
