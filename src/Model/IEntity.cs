/*
 * Anything with a readable and writable Name; quick fixes get theirs through this.
 */
namespace Zalnovel.Model
{
    public interface IEntity
    {
        string Name { get; set; }
    }
}
