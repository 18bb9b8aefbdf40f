/*
 * Converts a TY into a TX; the out and in markers allow covariant results and contravariant
 * inputs.
 */
namespace Zalnovel.Model
{
    public interface IVariantCast<out TX, in TY>
    {
        TX CastTo(TY value);
    }
}
