/*
 * Message severity levels with fixed numeric values, from Regular at 0 to Suggestion at 5.
 */
namespace Zalnovel.Meta
{
    public enum Severity
    {
        
        Regular = 0,

        
        Warning = 1,

        
        Error = 2,

        
        Fatal = 3,

        
        Debug = 4,

        
        Suggestion = 5,
    }
}
