/*
 * Data-segment tags that ByteCode.AppendVariant writes; Bool is the tag written for false.
 */
namespace Zalnovel.Core
{
    public enum PackageType
    {
        End = 0x00,
        Null = 0x05,
        True = 0x06,
        Bool = 0x07,
    }
}
