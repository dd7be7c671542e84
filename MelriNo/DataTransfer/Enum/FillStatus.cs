/*
 * Fill levels sent to the CMS, serialized as camelCase names such as "almost".
 */
namespace MelriNo.DataTransfer.Enum
{
    public enum FillStatus
    {
        Unknown,
        Normal,
        Almost,
        Full
    }
}
