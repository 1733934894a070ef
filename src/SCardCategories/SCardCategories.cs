/*
 * Defines the card categories, each carrying a display string through StringValue.
 */
namespace SCardCategories
{
    using HSUtils;
    public enum SCardCategory
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0x0,

        [StringValue("LEGACY")]
        Legacy = 0x1,

        [StringValue("PIV/CIV")]
        PIVCIV = 0x2,

    }
}
