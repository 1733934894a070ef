/*
 * Tests SmartCardRegistry, which joins the card registry with the DLL container registry. For a
 * card found by unique ID, manufacturer, series, ATR, or the SCardInfo itself, it builds a
 * SmartCardInfoAssociation that holds the card and the containers its associations name. From that
 * association it resolves a DLL entry: for the type given or, when none is given, the card's
 * preferred type if one is set, otherwise Middleware. It also sets and reads preferred types,
 * lists the provider types per card or common to a series, and reports failures as
 * CommonReturnCode values. Each test starts from a fresh registry built by Fixtures.Registry.
 */
using System.Collections.Generic;
using System.Linq;
using HSUtils;
using SmartCardAccessProviders;
using SmartCardInfo;
using Xunit;

namespace SmartCardInfo.Tests
{
    public class SmartCardRegistryTests
    {
        private readonly SmartCardRegistry _registry = Fixtures.Registry();

        /// <summary>
        /// Indexes the registry's card list, which keeps the order of Fixtures.Cards.
        /// </summary>
        private SCardInfo Card(int index) => _registry.SCardInfoReg[index];

        [Fact]
        public void BuildsAssociationsByEachKey()
        {
            // The association holds the same card object and the two containers the first card
            // names, in order. The container named by three of its associations appears only once.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByUniqueID("acme-piv-7000", true, out SmartCardInfoAssociation assoc));
            Assert.Same(Card(0), assoc.SmartCardInformation);
            Assert.Equal(new[] { "ACME.Config", "ACME.Alt" }, assoc.DLLContainerEntries.Select(c => c.UniqueName));

            // Lookups by manufacturer or series give a list with one association per matching
            // card, in registry order.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByManufacturer("ACME", false, out List<SmartCardInfoAssociation> assocs));
            Assert.Equal(new[] { Card(0), Card(1) }, assocs.Select(a => a.SmartCardInformation));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByCardSeries("7000", out assocs));
            Assert.Equal(new[] { Card(0), Card(1) }, assocs.Select(a => a.SmartCardInformation));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByCardSeries(310u, out assocs));
            Assert.Same(Card(2), assocs.Single().SmartCardInformation);

            // ATR text without spaces works too. The second card's associations all name the same
            // container, so that list holds one entry.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByATR(Fixtures.LegacyAtr.Replace(" ", ""), out assoc));
            Assert.Same(Card(1), assoc.SmartCardInformation);
            Assert.Equal(new[] { "ACME.Config" }, assoc.DLLContainerEntries.Select(c => c.UniqueName));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByATR(Fixtures.Bytes(Fixtures.ContosoAtr), out assoc));
            Assert.Same(Card(2), assoc.SmartCardInformation);
            // A card already in hand can be passed in directly, and the association holds that
            // same object.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationBySCardInfo(Card(1), out assoc));
            Assert.Same(Card(1), assoc.SmartCardInformation);
        }

        [Fact]
        public void UsesACustomAssociationFactoryAndClears()
        {
            SmartCardInfoAssociation made = null;
            // The custom factory replaces the registry's own building of associations. It receives
            // the card and its containers and hands back an association, which the lookup then
            // returns as it is.
            _registry.OnCreateSmartCardInfoAssociation = (SCardInfo info, List<SmartCardDLLContainerEntry> containers, out SmartCardInfoAssociation outAssoc) =>
            {
                outAssoc = made = new SmartCardInfoAssociation(info, containers);
                return CommonReturnCode.OK;
            };

            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInfoAssociationByUniqueID("CONTOSO-310", false, out SmartCardInfoAssociation assoc));
            Assert.Same(made, assoc);
            Assert.Same(Card(2), made.SmartCardInformation);

            // ClearRegistry empties both the card list and the container registry, after which
            // even a lookup that worked before answers NOT_FOUND.
            _registry.ClearRegistry();

            Assert.Empty(_registry.SCardInfoReg);
            Assert.Empty(_registry.SCardDLLEntryReg);
            Assert.Equal(CommonReturnCode.NOT_FOUND, _registry.GetSmartCardInfoAssociationByUniqueID("CONTOSO-310", false, out assoc));
        }

        [Fact]
        public void ResolvesTheDLLEntryByEachKey()
        {
            byte[] pivBytes = Fixtures.Bytes(Fixtures.PivAtr);
            SmartCardDLLEntry entry;
            SCardInfo info;

            // The default provider type is Middleware: the first Middleware association of the card.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByUniqueID("ACME-PIV-7000", false, out entry));
            Assert.Equal("ACME.Config/Middleware", entry.UniqueID);
            // The overloads differ by an optional provider type and an optional out card. The ones
            // with an out card also return the matched SCardInfo, and an explicit type replaces
            // the Middleware default.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByUniqueID("ACME-PIV-7000", false, SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByUniqueID("acme-piv-7000", true, out info, out entry));
            Assert.Equal(("ACME.Config/Middleware", Card(0)), (entry.UniqueID, info));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByUniqueID("ACME-PIV-7000", false, SCardInterfaceProviderType.PKCS11CSPProcessor, out info, out entry));
            Assert.Equal(("ACME.Config/PKCS11CSPProcessor", Card(0)), (entry.UniqueID, info));

            // The ATR text overloads mirror the unique-ID ones, and lowercase text resolves to the
            // same card as uppercase.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(Fixtures.PivAtr.ToLower(), out entry));
            Assert.Equal("ACME.Config/Middleware", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(Fixtures.PivAtr, SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(Fixtures.ContosoAtr, out info, out entry));
            Assert.Equal(("Contoso.Config/Middleware", Card(2)), (entry.UniqueID, info));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(Fixtures.PivAtr, SCardInterfaceProviderType.PKCS11, out info, out entry));
            Assert.Equal(("ACME.Config/PKCS11", Card(0)), (entry.UniqueID, info));

            // The byte-array overloads give the same results as the text ones for the same ATR.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(pivBytes, out entry));
            Assert.Equal("ACME.Config/Middleware", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(pivBytes, SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(pivBytes, out info, out entry));
            Assert.Equal(("ACME.Config/Middleware", Card(0)), (entry.UniqueID, info));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByATR(pivBytes, SCardInterfaceProviderType.PKCS11CSPProcessor, out info, out entry));
            Assert.Equal(("ACME.Config/PKCS11CSPProcessor", Card(0)), (entry.UniqueID, info));

            // For the second card, both Middleware and PKCS11 resolve to entries of the first
            // container, which is the only container that card names.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryBySCardInfo(Card(1), out entry));
            Assert.Equal("ACME.Config/Middleware", entry.UniqueID);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryBySCardInfo(Card(1), SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);
        }

        [Fact]
        public void SetsAndReadsThePreferredProviderByEachKey()
        {
            // Setting the preferred type to PKCS11 by ID changes the entry that the default lookup
            // below picks, from Middleware to PKCS11.
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByUniqueID("ACME-PIV-7000", false, SCardInterfaceProviderType.PKCS11));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInterfaceProviderByUniqueID("acme-piv-7000", true, out SCardInterfaceProviderType type));
            Assert.Equal(SCardInterfaceProviderType.PKCS11, type);
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardDLLEntryByUniqueID("ACME-PIV-7000", false, out SmartCardDLLEntry entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);

            // The last bool turns on partial ID matching. With false, only the third card is set.
            // With true and a case-insensitive lowercase prefix, both cards whose IDs contain it
            // are set, and the third card keeps PIVAPI.
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByUniqueID("CONTOSO-310", false, SCardInterfaceProviderType.PIVAPI, false));
            Assert.Equal(SCardInterfaceProviderType.PIVAPI, Card(2).PreferredProviderType);
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByUniqueID("acme", true, SCardInterfaceProviderType.CIVAPI, true));
            Assert.Equal(new[] { SCardInterfaceProviderType.CIVAPI, SCardInterfaceProviderType.CIVAPI, SCardInterfaceProviderType.PIVAPI },
                _registry.SCardInfoReg.Select(c => c.PreferredProviderType));

            // ATR text and ATR bytes reach the same card, so the later call overwrites the earlier
            // one.
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByATR(Fixtures.LegacyAtr, SCardInterfaceProviderType.PKCS11));
            Assert.Equal(SCardInterfaceProviderType.PKCS11, Card(1).PreferredProviderType);
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByATR(Fixtures.Bytes(Fixtures.LegacyAtr), SCardInterfaceProviderType.Middleware));
            Assert.Equal(SCardInterfaceProviderType.Middleware, Card(1).PreferredProviderType);

            // A case-insensitive manufacturer match sets only the third card.
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByManufacturer("contoso", true, SCardInterfaceProviderType.PKCS11CSPProcessor));
            Assert.Equal(SCardInterfaceProviderType.PKCS11CSPProcessor, Card(2).PreferredProviderType);
            // Series text "7000" sets both cards of that series, and reading back by the number
            // gives the type that was set. Series 310 covers only the third card.
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByCardSeries("7000", SCardInterfaceProviderType.PIVAPI));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardPreferredInterfaceProviderByCardSeries(7000u, out type));
            Assert.Equal(SCardInterfaceProviderType.PIVAPI, type);
            Assert.Equal(CommonReturnCode.OK, _registry.SetSmartCardPreferredInterfaceProviderByCardSeries(310u, SCardInterfaceProviderType.Middleware));
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardPreferredInterfaceProviderByCardSeries(310u, out type));
            Assert.Equal(SCardInterfaceProviderType.Middleware, type);
        }

        [Fact]
        public void ListsTheProvidersOfCardsAndThoseCommonToASeries()
        {
            // Partial matching on an ID prefix returns one pair per matching card: the card's
            // unique ID and its association provider types. Duplicates are removed and the types
            // keep their first-seen order, so the first card's Middleware, Middleware,
            // PKCS11CSPProcessor and PKCS11 become three types.
            Assert.Equal(CommonReturnCode.OK, _registry.GetSmartCardInterfaceProvidersByUniqueID("ACME", false,
                out List<KeyValuePair<string, List<SCardInterfaceProviderType>>> providers, partialMatch: true));
            Assert.Equal(new[] { "ACME-PIV-7000", "ACME-LEGACY-7000" }, providers.Select(p => p.Key));
            Assert.Equal(new[] { SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.PKCS11CSPProcessor, SCardInterfaceProviderType.PKCS11 }, providers[0].Value);
            Assert.Equal(new[] { SCardInterfaceProviderType.PKCS11, SCardInterfaceProviderType.Middleware }, providers[1].Value);

            // The result holds the types shared by every card in the series. The first card has
            // Middleware, PKCS11CSPProcessor and PKCS11, and the second has PKCS11 and Middleware,
            // which leaves Middleware and PKCS11 in the first card's order. For 310, PKCS11 is
            // listed even though its container has no PKCS11 entry, so these types come from the
            // associations alone.
            Assert.Equal(CommonReturnCode.OK, _registry.GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(7000u, out List<SCardInterfaceProviderType> common));
            Assert.Equal(new[] { SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.PKCS11 }, common);
            Assert.Equal(CommonReturnCode.OK, _registry.GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(310u, out common));
            Assert.Equal(new[] { SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.PKCS11 }, common);
        }

        [Fact]
        public void AnswersNotFoundAndInvalidArgument()
        {
            // An ATR that matches no card sets both the out card and the out entry to null.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _registry.GetSmartCardDLLEntryByATR("3B 00", out SCardInfo info, out SmartCardDLLEntry entry));
            Assert.Null(info);
            Assert.Null(entry);
            // No card has series 1, so the answer is NOT_FOUND and the list is null.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _registry.GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(1u, out List<SCardInterfaceProviderType> common));
            Assert.Null(common);

            // A null ATR, a null card or an UNKNOWN type answers INVALID_ARG, and the constructor
            // throws with the same code when the container registry is null.
            Assert.Equal(CommonReturnCode.INVALID_ARG, _registry.GetSmartCardDLLEntryByATR((byte[])null, out entry));
            Assert.Equal(CommonReturnCode.INVALID_ARG, _registry.GetSmartCardInfoAssociationBySCardInfo(null, out SmartCardInfoAssociation assoc));
            Assert.Equal(CommonReturnCode.INVALID_ARG, _registry.SetSmartCardPreferredInterfaceProviderByCardSeries(7000u, SCardInterfaceProviderType.UNKNOWN));
            Assert.Equal(CommonReturnCode.INVALID_ARG, _registry.SetSmartCardPreferredInterfaceProviderByUniqueID("ACME", true, SCardInterfaceProviderType.UNKNOWN, true));
            Assert.Equal(CommonReturnCode.INVALID_ARG,
                Assert.Throws<CommonException>(() => new SmartCardRegistry(_registry.SCardInfoReg, null)).returnCode);
        }

        [Fact]
        public void APartialUniqueIDThatMatchesNothingIsNotFound()
        {
            // Partial matching that finds no card answers NOT_FOUND and leaves every card's
            // preferred type at UNKNOWN.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _registry.SetSmartCardPreferredInterfaceProviderByUniqueID("INITECH", true, SCardInterfaceProviderType.PKCS11, true));
            Assert.All(_registry.SCardInfoReg, c => Assert.Equal(SCardInterfaceProviderType.UNKNOWN, c.PreferredProviderType));
        }

        [Fact]
        public void ACardWithoutAUsableDLLContainerHasNoAssociation()
        {
            // The first added card names a container that the registry does not have, and the
            // second card has no associations at all.
            _registry.SCardInfoReg.Add(Fixtures.Card("ORPHAN-1", "3B 01", "Initech", "1",
                Fixtures.Assoc(SCardInterfaceProviderType.Middleware, "Initech.Config")));
            _registry.SCardInfoReg.Add(Fixtures.Card("BARE-2", "3B 02", "Initech", "2"));

            // A card whose associations name no existing container gets no association, so the
            // answer is NOT_FOUND with a null output.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _registry.GetSmartCardInfoAssociationByUniqueID("ORPHAN-1", false, out SmartCardInfoAssociation assoc));
            Assert.Null(assoc);
            // A card with no associations makes the DLL-entry lookup answer
            // INVALID_DLL_ASSOCIATION instead.
            Assert.Equal(CommonReturnCode.INVALID_DLL_ASSOCIATION, _registry.GetSmartCardDLLEntryByATR("3B 02", out SmartCardDLLEntry entry));
            Assert.Null(entry);
        }

        /// <summary>
        /// A factory that answers OK but hands back a null association is reported as
        /// NOT_INITIALIZED. Any failure code from the factory comes back unchanged, and the out
        /// entry is null in both cases.
        /// </summary>
        [Theory]
        [InlineData(CommonReturnCode.OK, CommonReturnCode.NOT_INITIALIZED)]
        [InlineData(CommonReturnCode.INVALIDDATA, CommonReturnCode.INVALIDDATA)]
        public void AFailingAssociationFactoryIsReported(CommonReturnCode factoryAnswer, CommonReturnCode expected)
        {
            _registry.OnCreateSmartCardInfoAssociation = (SCardInfo info, List<SmartCardDLLContainerEntry> containers, out SmartCardInfoAssociation outAssoc) =>
            {
                outAssoc = null;
                return factoryAnswer;
            };

            Assert.Equal(expected, _registry.GetSmartCardDLLEntryByUniqueID("ACME-PIV-7000", false, out SmartCardDLLEntry entry));
            Assert.Null(entry);
        }
    }
}
