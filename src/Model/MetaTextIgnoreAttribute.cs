/*
 * A null selector makes structure loading skip the marked property entirely.
 */
namespace Zalnovel.Model
{
    public class MetaTextIgnoreAttribute : MetaTextSelectAttribute
    {
        public MetaTextIgnoreAttribute() : base(null)
        {
        }
    }
}
