/*
 * Checks, with xUnit, how an SCardInfo is built from an SCardInfoInitializer. It also checks that
 * the constructors of SCardInfo, SCardInterface and SCardApplet refuse bad input by throwing
 * CommonException with a return code that each test reads back. Cards come from Fixtures.Card, so
 * each one carries two applet definitions, and the first of them is the active one.
 */
using System.Collections.Generic;
using HSUtils;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardInfo;
using Xunit;

namespace SmartCardInfo.Tests
{
    public class CardDescriptionTests
    {
        [Fact]
        public void DescribesACardFromItsInitializer()
        {
            // Only one PKCS11 association is passed, so the card's Associations list holds that
            // single entry at index 0.
            SCardInfo card = Fixtures.Card("ACME-PIV-7000", "3b7f9600 0080", "ACME", "7000",
                Fixtures.Assoc(SCardInterfaceProviderType.PKCS11, "ACME.Config"));

            // The parsed bytes ignore both the space and the letter case, so "3b7f9600 0080"
            // becomes six bytes, while ATRString keeps the text exactly as it was given.
            Assert.Equal(new byte[] { 0x3B, 0x7F, 0x96, 0x00, 0x00, 0x80 }, card.CardInterfaces.Interfaces[0].ATRArray);
            Assert.Equal("3b7f9600 0080", card.CardInterfaces.Interfaces[0].ATRString);
            // CardSeries is the series text read as a number. A text that is not a number gives 0,
            // as ACardSeriesThatIsNotANumberGivesSeriesZero shows.
            Assert.Equal(7000u, card.CardSeries);
            Assert.Equal(SCardCategory.PIVCIV, card.Category);
            Assert.Equal(KeySizes.KeySize1024 | KeySizes.KeySize2048, card.CardFeatures.ActiveAppletDefinition.Applets[0].SupportedKeySizes);
            Assert.Equal(2, card.CardFeatures.AvailableAppletDefinitions.Count);
            Assert.Equal("ACME.Config", card.Associations[0].AssociationID);
            // The initializer sets no preferred provider, so the card reports UNKNOWN.
            Assert.Equal(SCardInterfaceProviderType.UNKNOWN, card.PreferredProviderType);
        }

        /// <summary>
        /// Each row breaks exactly one requirement: an UNKNOWN category, a blank unique ID, or no
        /// interfaces list at all. Every row must make the constructor throw.
        /// </summary>
        [Theory]
        [InlineData(SCardCategory.UNKNOWN, "ACME-PIV-7000", true)]
        [InlineData(SCardCategory.Legacy, " ", true)]
        [InlineData(SCardCategory.Legacy, "ACME-PIV-7000", false)]
        public void SCardInfoRefusesAnIncompleteInitializer(SCardCategory category, string uniqueId, bool withInterfaces)
        {
            SCardInfoInitializer init = new SCardInfoInitializer
            {
                Category = category,
                UniqueId = uniqueId,
                CardInterfaces = withInterfaces ? new SCardInterfaces(new List<ICardInterface>()) : null
            };

            // NG has the same value as FAIL in CommonReturnCode, so this check accepts a FAIL code
            // too.
            Assert.Equal(CommonReturnCode.NG, Assert.Throws<CommonException>(() => new SCardInfo(init)).returnCode);
        }

        [Fact]
        public void ACardSeriesThatIsNotANumberGivesSeriesZero()
        {
            SCardInfo card = Fixtures.Card("ACME-PIV-X", Fixtures.PivAtr, "ACME", "PIV-X");

            Assert.Equal(0u, card.CardSeries);
            Assert.Equal("PIV-X", card.CardSeriesString);
        }

        [Fact]
        public void SCardInterfaceRefusesAnATRWithAnOddCountOfDigits()
        {
            // Five hex digits are left after the spaces, which cannot form whole bytes. The
            // constructor throws with FAIL and the exact message checked below.
            CommonException ex = Assert.Throws<CommonException>(() => new SCardInterface("3B 7F 9", "USB-CCID"));

            Assert.Equal(CommonReturnCode.FAIL, ex.returnCode);
            Assert.Equal("Failed to convert the ATR string to a byte array", ex.Message);
        }

        /// <summary>
        /// The rows in order are: a negative ID, an empty name, zero maximum containers, negative
        /// available containers, more available than maximum (4 maximum, 5 available, which gives
        /// INVALIDDATA rather than ARGUMENTINVALID), and KeySizes.Unknown.
        /// </summary>
        [Theory]
        [InlineData(-1, "PIV", KeySizes.KeySize2048, 4, 4, CommonReturnCode.ARGUMENTINVALID)]
        [InlineData(1, "", KeySizes.KeySize2048, 4, 4, CommonReturnCode.ARGUMENTINVALID)]
        [InlineData(1, "PIV", KeySizes.KeySize2048, 0, 0, CommonReturnCode.ARGUMENTINVALID)]
        [InlineData(1, "PIV", KeySizes.KeySize2048, 4, -1, CommonReturnCode.ARGUMENTINVALID)]
        [InlineData(1, "PIV", KeySizes.KeySize2048, 4, 5, CommonReturnCode.INVALIDDATA)]
        [InlineData(1, "PIV", KeySizes.Unknown, 4, 4, CommonReturnCode.ARGUMENTINVALID)]
        public void SCardAppletRefusesInvalidArguments(int id, string name, KeySizes keySizes, int maxContainers, int availableContainers, CommonReturnCode expected)
        {
            CommonException ex = Assert.Throws<CommonException>(() => new SCardApplet(id, name, keySizes, maxContainers, availableContainers));

            Assert.Equal(expected, ex.returnCode);
        }
    }
}
