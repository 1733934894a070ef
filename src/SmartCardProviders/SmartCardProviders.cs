/*
 * Lists the kinds of smart card interface providers, each tagged with a display string.
 */
using HSUtils;

namespace SmartCardAccessProviders
{
    /// <summary>
    /// Each named provider value is a distinct power of two, so values can be OR-combined.
    /// </summary>
    public enum SCardInterfaceProviderType
    {
        [StringValue("UNKNOWN")]
        UNKNOWN = 0x00,

        [StringValue("MIDDLEWARE")]
        Middleware = 0x01,

        [StringValue("PKCS#11")]
        PKCS11 = 0x02,

        [StringValue("PKCS#11CSPPROCESSOR")]
        PKCS11CSPProcessor = 0x04,

        [StringValue("PIVAPI")]
        PIVAPI = 0x08,

        [StringValue("CIVAPI")]
        CIVAPI = 0x10,

        /// <summary>
        /// 0x1F is 0x01 | 0x02 | 0x04 | 0x08 | 0x10, covering all five provider bits.
        /// </summary>
        [StringValue("ALL SUPPORTED PROCESSORS")]
        ALLSupportedProcessors = 0x1F
    }
}
