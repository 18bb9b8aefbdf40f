/*
 * Rotation direction stored as the signs +1 and -1 instead of 0 and 1.
 */
namespace Zalnovel.Meta
{
    public enum RotationType
    {
        Clockwise = 1,
        CounterClockwise = -1
    }
}
