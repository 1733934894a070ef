/*
 * Tests SmartCardInfoAssociation, which pairs a card with the DLL containers its associations name
 * and picks one DLL entry for a provider type. The association for the first fixture card is built
 * through the registry in the constructor. GetSmartCardDLLEntry uses the type it is asked for,
 * while GetPreferredSmartCardDLLEntry uses the PreferredSmartCardDLLEntry property in its place
 * once that is set. Where several associations share a type, the first one is taken unless an
 * OnFilterToOneAssociation delegate picks one.
 */
using System.Collections.Generic;
using System.Linq;
using HSUtils;
using SmartCardAccessProviders;
using SmartCardInfo;
using Xunit;

namespace SmartCardInfo.Tests
{
    public class SmartCardInfoAssociationTests
    {
        private readonly SmartCardInfoAssociation _piv;

        public SmartCardInfoAssociationTests()
        {
            // xUnit runs this constructor for every test, so a filter delegate or a preferred type
            // set in one test does not carry over to the next.
            Assert.Equal(CommonReturnCode.OK, Fixtures.Registry().GetSmartCardInfoAssociationByUniqueID("ACME-PIV-7000", false, out _piv));
        }

        [Fact]
        public void ChoosesTheDLLEntryForACard()
        {
            Assert.Equal(CommonReturnCode.OK, _piv.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.PKCS11, out SmartCardDLLEntry entry));
            Assert.Equal("ACME.Config/PKCS11", entry.UniqueID);

            // Once set, the preferred type wins over the type passed in: PKCS11 is asked for, but
            // the PKCS11CSPProcessor entry comes back.
            _piv.PreferredSmartCardDLLEntry = SCardInterfaceProviderType.PKCS11CSPProcessor;
            Assert.Equal(CommonReturnCode.OK, _piv.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Equal("ACME.Config/PKCS11CSPProcessor", entry.UniqueID);

            // GetSmartCardDLLEntry ignores the preference set above and takes the first of the two
            // Middleware associations.
            Assert.Equal(CommonReturnCode.OK, _piv.GetSmartCardDLLEntry(SCardInterfaceProviderType.Middleware, out entry));
            Assert.Equal("ACME.Config/Middleware", entry.UniqueID);

            // ALLSupportedProcessors matches all four associations of the card, and they come back
            // in the order the card lists them.
            Assert.Equal(CommonReturnCode.OK, _piv.FindAllDLLAssociationsByProviderType(SCardInterfaceProviderType.ALLSupportedProcessors, out List<IDllAssociation> assocs));
            Assert.Equal(new[] { "ACME.Config/Middleware", "ACME.Alt/Middleware", "ACME.Config/PKCS11CSPProcessor", "ACME.Config/PKCS11" },
                assocs.Select(a => a.AssociationID + "/" + a.ProviderType));

            List<IDllAssociation> offered = null;
            // The filter receives the provider type and every association of that type, and
            // returns the one to use through its out parameter. Here it picks the second
            // Middleware association.
            _piv.OnFilterToOneAssociation = (SCardInterfaceProviderType type, List<IDllAssociation> all, out IDllAssociation chosen) =>
            {
                offered = all;
                chosen = all.Find(a => a.AssociationID == "ACME.Alt");
                return CommonReturnCode.OK;
            };
            Assert.Equal(CommonReturnCode.OK, _piv.GetSmartCardDLLEntry(SCardInterfaceProviderType.Middleware, out entry));
            Assert.Equal("ACME.Alt/Middleware", entry.UniqueID);
            // Both Middleware associations were offered to the filter, not just the first one.
            Assert.Equal(2, offered.Count);
        }

        [Fact]
        public void AnswersNotFoundAndInvalidArgument()
        {
            // UNKNOWN is refused as an argument, and the out entry is set to null.
            Assert.Equal(CommonReturnCode.ARG_INVALID, _piv.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.UNKNOWN, out SmartCardDLLEntry entry));
            Assert.Null(entry);
            // The card has no CIVAPI or PIVAPI association, so both calls answer NOT_FOUND, and
            // the association list comes back null.
            Assert.Equal(CommonReturnCode.NOT_FOUND, _piv.GetSmartCardDLLEntry(SCardInterfaceProviderType.CIVAPI, out entry));
            Assert.Equal(CommonReturnCode.NOT_FOUND, _piv.FindAllDLLAssociationsByProviderType(SCardInterfaceProviderType.PIVAPI, out List<IDllAssociation> assocs));
            Assert.Null(assocs);

            // Contoso's PKCS#11 association names a container that has no PKCS#11 entry.
            Assert.Equal(CommonReturnCode.OK, Fixtures.Registry().GetSmartCardInfoAssociationByUniqueID("CONTOSO-310", false, out SmartCardInfoAssociation contoso));
            // The card does have a PKCS11 association, yet both getters answer NOT_FOUND with a
            // null entry.
            Assert.Equal(CommonReturnCode.NOT_FOUND, contoso.GetSmartCardDLLEntry(SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Null(entry);
            Assert.Equal(CommonReturnCode.NOT_FOUND, contoso.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.PKCS11, out entry));
            Assert.Null(entry);
        }

        /// <summary>
        /// A filter that answers OK but chooses nothing makes both getters answer FAIL. A failure
        /// code from the filter itself is passed on unchanged.
        /// </summary>
        [Theory]
        [InlineData(CommonReturnCode.OK, CommonReturnCode.FAIL)]
        [InlineData(CommonReturnCode.NOT_FOUND, CommonReturnCode.NOT_FOUND)]
        public void AFilterThatChoosesNothingFails(CommonReturnCode filterAnswer, CommonReturnCode expected)
        {
            _piv.OnFilterToOneAssociation = (SCardInterfaceProviderType type, List<IDllAssociation> all, out IDllAssociation chosen) =>
            {
                chosen = null;
                return filterAnswer;
            };

            Assert.Equal(expected, _piv.GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType.Middleware, out SmartCardDLLEntry entry));
            Assert.Null(entry);
            Assert.Equal(expected, _piv.GetSmartCardDLLEntry(SCardInterfaceProviderType.Middleware, out entry));
        }
    }
}
