/*
 * Kinds of change, numbered by default from zero in declared order.
 */
namespace Zalnovel.Model
{
    public enum ChangeKind
    {
        Improvement,
        FixedBug,
        Refactoring,
        Package
    }
}
