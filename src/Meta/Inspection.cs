/*
 * Pairs a severity with message text for reporting through loggers.
 */
namespace Zalnovel.Meta
{
    public class Inspection
    {
        public Severity Severity { get; set; }
        public string Error { get; set; }
    }
}
