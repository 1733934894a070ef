/*
 * Exercises SCardInfoRegistry, the card list from Fixtures.Cards, on lookups by unique ID,
 * manufacturer, card series and ATR. It also covers setting and reading the preferred provider
 * type by each of those keys. The bool after a text key turns on case-insensitive matching, and
 * GetSmartCardInfoEntriesByUniqueID takes a second bool that allows the key to match part of an
 * ID. Lookups answer OK with the card or list, NOT_FOUND with null outputs, or ARGUMENTINVALID for
 * an empty or null key.
 */
using System.Collections.Generic;
using System.Linq;
using HSUtils;
using SmartCardAccessProviders;
using SmartCardInfo;
using Xunit;

namespace SmartCardInfo.Tests
{
    public class SCardInfoRegistryTests
    {
        /// <summary>
        /// Each test gets a new registry, because xUnit makes a new instance of the class for every
        /// test and several tests change the cards.
        /// </summary>
        private readonly SCardInfoRegistry _cards = Fixtures.Cards();

        [Fact]
        public void FindsCardInformationByEachKey()
        {
            // The lookup returns the same SCardInfo object that the registry holds, as Assert.Same
            // proves, so changes through it show up in the registry.
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByUniqueID("ACME-PIV-7000", false, out SCardInfo info));
            Assert.Same(_cards[0], info);
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByUniqueID("contoso-310", true, out info));
            Assert.Same(_cards[2], info);

            // With partial matching, "-7000" is found inside the first two IDs, and they come back
            // in registry order.
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoEntriesByUniqueID("-7000", false, true, out List<SCardInfo> found));
            Assert.Equal(new[] { _cards[0], _cards[1] }, found);
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoEntriesByUniqueID("acme-legacy-7000", true, false, out found));
            Assert.Same(_cards[1], found.Single());

            // Here the manufacturer is matched without regard to case. With the bool false, the
            // same lowercase text finds nothing, as AnswersNotFoundAndInvalidArgument shows.
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByManufacturer("acme", true, out found));
            Assert.Equal(new[] { _cards[0], _cards[1] }, found);
            // The series can be given as text or as a number, and both forms select the cards with
            // that series.
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByCardSeries("7000", out found));
            Assert.Equal(new[] { _cards[0], _cards[1] }, found);
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByCardSeries(310u, out found));
            Assert.Same(_cards[2], found.Single());

            // An interface left empty in an earlier card does not stop the search.
            _cards[0].CardInterfaces.Interfaces.Insert(0, null);
            // The text mixes lowercase, a hyphen and spaces, yet it still matches the second card,
            // whose ATR has the same digits once those separators are removed.
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByATR("3b8a8001-0031c173c840 00009000 90", out info));
            Assert.Same(_cards[1], info);
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoByATR(Fixtures.Bytes(Fixtures.ContosoAtr), out info));
            Assert.Same(_cards[2], info);
        }

        [Fact]
        public void SetsAndReadsThePreferredProviderByEachKey()
        {
            // A case-insensitive unique ID sets the preferred type on the first card only.
            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardInfoPreferredInterfaceProviderByUniqueID("acme-piv-7000", true, SCardInterfaceProviderType.PIVAPI));
            Assert.Equal(SCardInterfaceProviderType.PIVAPI, _cards[0].PreferredProviderType);

            // Setting by manufacturer changes every matching card, which is the first two, and
            // overwrites the PIVAPI set above. The third card stays at UNKNOWN.
            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardInfoPreferredInterfaceProviderByManufacturer("ACME", false, SCardInterfaceProviderType.PKCS11));
            Assert.Equal(new[] { SCardInterfaceProviderType.PKCS11, SCardInterfaceProviderType.PKCS11, SCardInterfaceProviderType.UNKNOWN },
                _cards.Select(c => c.PreferredProviderType));

            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardInfoPreferredInterfaceProviderByCardSeries("310", SCardInterfaceProviderType.CIVAPI));
            Assert.Equal(CommonReturnCode.OK, _cards.GetSmartCardInfoPreferredInterfaceProviderByCardSeries(310u, out SCardInterfaceProviderType type));
            Assert.Equal(SCardInterfaceProviderType.CIVAPI, type);

            // Series 7000 given as a number updates both cards of that series, and the third card
            // keeps its CIVAPI.
            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardInfoPreferredInterfaceProviderByCardSeries(7000u, SCardInterfaceProviderType.Middleware));
            Assert.Equal(new[] { SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.CIVAPI },
                _cards.Select(c => c.PreferredProviderType));

            // The ATR text setter accepts lowercase digits. The byte-array setter on the next
            // lines is named without "Info" but reaches the card in the same way.
            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardInfoPreferredInterfaceProviderByATR(Fixtures.LegacyAtr.ToLower(), SCardInterfaceProviderType.PKCS11CSPProcessor));
            Assert.Equal(SCardInterfaceProviderType.PKCS11CSPProcessor, _cards[1].PreferredProviderType);
            Assert.Equal(CommonReturnCode.OK, _cards.SetSmartCardPreferredInterfaceProviderByATR(Fixtures.Bytes(Fixtures.ContosoAtr), SCardInterfaceProviderType.PKCS11));
            Assert.Equal(SCardInterfaceProviderType.PKCS11, _cards[2].PreferredProviderType);
        }

        [Fact]
        public void AnswersNotFoundAndInvalidArgument()
        {
            // A lowercase ID does not match when the lookup is case-sensitive, and the out card is
            // set to null.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _cards.GetSmartCardInfoByUniqueID("acme-piv-7000", false, out SCardInfo info));
            Assert.Null(info);
            // A shortened ID finds nothing when partial matching is off, and the list comes back
            // null rather than empty.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _cards.GetSmartCardInfoEntriesByUniqueID("ACME-PIV-7", false, false, out List<SCardInfo> found));
            Assert.Null(found);
            Assert.Equal(CommonReturnCode.NOT_FOUND, _cards.GetSmartCardInfoByManufacturer("acme", false, out found));
            Assert.Equal(CommonReturnCode.NOT_FOUND, _cards.GetSmartCardInfoByCardSeries(7001u, out found));
            // An ATR that is only the start of a stored one does not match it.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _cards.GetSmartCardInfoByATR("3B 7F", out info));

            Assert.Equal(CommonReturnCode.ARGUMENTINVALID, _cards.GetSmartCardInfoByUniqueID("", false, out info));
            Assert.Equal(CommonReturnCode.ARGUMENTINVALID, _cards.GetSmartCardInfoByATR((byte[])null, out info));
            Assert.Equal(CommonReturnCode.ARGUMENTINVALID, _cards.SetSmartCardInfoPreferredInterfaceProviderByManufacturer("", false, SCardInterfaceProviderType.PKCS11));
        }
    }
}
