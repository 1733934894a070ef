/*
 * Enumerates the kinds of key pairs and certificates a smart card can hold, each with a display
 * string through StringValue. Both enums give the same number to matching kinds, so a key pair
 * kind and its certificate kind share a value; for example, KeyManagement is 3 in each.
 */
using HSUtils;

namespace SmartCardInfo
{
    /// <summary>
    /// Primary kinds take 1 through 4, and reserve kinds take the single-bit values 0x08, 0x10,
    /// 0x20 and 0x40; the type carries no Flags attribute.
    /// </summary>
    public enum SmartCardKeyPairType
    {
        [StringValue("Unkown")]
        Unknown                 = 0x00000000,

        [StringValue("Card Holder Authentication Key Pair(spine_auth/Key Exchange/9A)")]
        CardHolderAuthentication = 0x00000001,

        [StringValue("Signing Key Pair(spine_ccca/signature/9C)")]
        DigitalSignature            = 0x00000002,

        [StringValue("Key Management Key Pair (Key Exhange/9D")]
        KeyManagement           = 0x00000003,

        [StringValue("Card Authentication Key Pair (Key Exhange/9E")]
        CardAuthentication      = 0x00000004,

        [StringValue("Reserve Card Holder Authentication Key Pair (spine_auth/Key Exchange/9A)")]
        ReserveCardHolderAuthentication = 0x00000008,

        [StringValue("Reserver Signing Key Pair(spine_ccca/signature/9C)")]
        ReserveDigitalSignature = 0x00000010,

        [StringValue("Reserver Key Management Key Pair (Key Exhange/9D")]
        ReserveKeyManagement = 0x00000020,

        [StringValue("Reserver Card Authentication Key Pair (Key Exhange/9E")]
        ReserveCardAuthentication = 0x00000040

    }
    /// <summary>
    /// Numbered in step with SmartCardKeyPairType, so casting a value between the two enums keeps
    /// the same kind; for example, 0x20 is the reserve key management entry in both.
    /// </summary>
    public enum SmartCardCertType
    {

        [StringValue("Unknown Smart Card Certificate type")]
        Unknown = 0x00000000,

        [StringValue("Card Holder Authentication Certificate")]
        CardHolderAuthentication = 0x00000001,

        [StringValue("Digital Signing Certificate")]
        DigitalSigning = 0x00000002,

        [StringValue("Key Management Certificate")]
        KeyManagement = 0x00000003,

        [StringValue("Card Authentication Certificate")]
        CardAuthentication = 0x00000004,

        [StringValue("Reserve Card Holder Authentication Certificate")]
        ReserveCardHolderAuthentication = 0x00000008,

        [StringValue("Reserve Digital Signing Certificate")]
        ReserveDigitalSigning = 0x00000010,

        [StringValue("Reserve Key Management Certificate")]
        ReserveKeyManagement = 0x00000020,

        [StringValue("Reserve Card Authentication Certificate")]
        ReserveCardAuthentication = 0x00000040
    }
}
