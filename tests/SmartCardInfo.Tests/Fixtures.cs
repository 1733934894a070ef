/*
 * Builds the shared test data: three cards, each associated with DLL containers by container name
 * and provider type, and three containers that each hold one DLL entry per provider type they
 * list. The third card has a PKCS11 association whose container holds only a Middleware entry, so
 * tests can check lookups that fail. Each call builds new objects, so tests that change preferred
 * providers start from the same state.
 */
using System;
using System.Collections.Generic;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardInfo;

namespace SmartCardInfo.Tests
{
    /// <summary>
    /// A few made-up cards and the DLL containers that drive them, joined as a host program joins them.
    /// </summary>
    internal static class Fixtures
    {
        /// <summary>
        /// The three ATRs are written as spaced hex pairs. Tests also pass them lowercased, without
        /// spaces, or as bytes through Bytes.
        /// </summary>
        public const string PivAtr = "3B 7F 96 00 00 80 31 80 65 B0 84 41 3D F6 12 0F FE 82 90 00";
        public const string LegacyAtr = "3B 8A 80 01 00 31 C1 73 C8 40 00 00 90 00 90";
        public const string ContosoAtr = "3B DB 96 00 80 1F 03 00 31 C0 64 77 E3 03 00 82 90 00 C1";

        /// <summary>
        /// Removes the spaces before converting, because Convert.FromHexString accepts only
        /// unbroken digit pairs and throws FormatException on anything else.
        /// </summary>
        public static byte[] Bytes(string atr) => Convert.FromHexString(atr.Replace(" ", ""));

        public static IDllAssociation Assoc(SCardInterfaceProviderType type, string containerName) => new DllAssociation(type, containerName);

        /// <summary>
        /// A card; with no associations given, it has none.
        /// </summary>
        public static SCardInfo Card(string uniqueId, string atr, string manufacturer, string cardSeries, params IDllAssociation[] associations)
        {
            // Every card gets the same two applet definitions. The first allows 1024- and 2048-bit
            // keys, with 4 containers of which 2 are available, and it becomes the active
            // definition. The second allows 4096-bit keys, with all 8 of its containers available.
            SCardAssociatedApplets piv = new SCardAssociatedApplets
            {
                Applets = new List<IAppletInfo> { new SCardApplet(1, "PIV", KeySizes.KeySize1024 | KeySizes.KeySize2048, 4, 2) }
            };
            SCardAssociatedApplets legacy = new SCardAssociatedApplets
            {
                Applets = new List<IAppletInfo> { new SCardApplet(2, "GIDS", KeySizes.KeySize4096, 8, 8) }
            };

            // Category is always PIVCIV, and the description joins manufacturer and series with a
            // space, so "X" and "1" give "X 1". An empty associations array becomes a null
            // Associations list, which is how a card with no associations is made.
            return new SCardInfo(new SCardInfoInitializer
            {
                UniqueId = uniqueId,
                Category = SCardCategory.PIVCIV,
                Manfacturer = manufacturer,
                CardSeriesString = cardSeries,
                CardSeriesDesc = manufacturer + " " + cardSeries,
                CardInterfaces = new SCardInterfaces(new List<ICardInterface> { new SCardInterface(atr, "USB-CCID") }),
                CardFeatures = new SCardFeatures
                {
                    AvailableAppletDefinitions = new List<ISupportedApplets> { piv, legacy },
                    ActiveAppletDefinition = piv
                },
                Associations = (associations.Length == 0) ? null : new List<IDllAssociation>(associations)
            });
        }

        /// <summary>
        /// Tests reach the cards by index 0, 1 and 2, so their order matters. The first two share a
        /// manufacturer and series 7000. The first card has two Middleware associations, which
        /// gives a filter a choice, and it lists a PKCS11CSPProcessor association before its PKCS11
        /// one.
        /// </summary>
        public static SCardInfoRegistry Cards() => new SCardInfoRegistry
        {
            Card("ACME-PIV-7000", PivAtr, "ACME", "7000",
                Assoc(SCardInterfaceProviderType.Middleware, "ACME.Config"),
                Assoc(SCardInterfaceProviderType.Middleware, "ACME.Alt"),
                Assoc(SCardInterfaceProviderType.PKCS11CSPProcessor, "ACME.Config"),
                Assoc(SCardInterfaceProviderType.PKCS11, "ACME.Config")),
            Card("ACME-LEGACY-7000", LegacyAtr, "ACME", "7000",
                Assoc(SCardInterfaceProviderType.PKCS11, "ACME.Config"),
                Assoc(SCardInterfaceProviderType.Middleware, "ACME.Config")),
            Card("CONTOSO-310", ContosoAtr, "Contoso", "310",
                Assoc(SCardInterfaceProviderType.Middleware, "Contoso.Config"),
                Assoc(SCardInterfaceProviderType.PKCS11, "Contoso.Config"))
        };

        /// <summary>
        /// DLL containers: each entry's UniqueID is "container/provider type".
        /// </summary>
        public static SmartCardDLLEntryRegistry Containers() => new SmartCardDLLEntryRegistry
        {
            Container("ACME.Config", SCardInterfaceProviderType.Middleware, SCardInterfaceProviderType.PKCS11, SCardInterfaceProviderType.PKCS11CSPProcessor),
            Container("ACME.Alt", SCardInterfaceProviderType.Middleware),
            Container("Contoso.Config", SCardInterfaceProviderType.Middleware)
        };

        /// <summary>
        /// Joins the cards and the containers into one SmartCardRegistry, which is the form the
        /// registry, dump and association tests use.
        /// </summary>
        public static SmartCardRegistry Registry() => new SmartCardRegistry(Cards(), Containers());

        /// <summary>
        /// Adds one entry per listed provider type, with names taken from the container name and
        /// the enum name. For example, container "N" with PKCS11 gives UniqueID "N/PKCS11", path
        /// "N.PKCS11.dll" and class "N.Provider". Only PKCS11 entries get settings: a single "slot"
        /// with the value "0".
        /// </summary>
        private static SmartCardDLLContainerEntry Container(string uniqueName, params SCardInterfaceProviderType[] types)
        {
            SmartCardDLLContainerEntry container = new SmartCardDLLContainerEntry
            {
                UniqueName = uniqueName,
                SmartCardDLLEntries = new List<SmartCardDLLEntry>()
            };

            foreach (SCardInterfaceProviderType type in types)
            {
                container.SmartCardDLLEntries.Add(new SmartCardDLLEntry
                {
                    ProviderType = type,
                    UniqueID = uniqueName + "/" + type,
                    DLLPath = uniqueName + "." + type + ".dll",
                    ClassName = uniqueName + ".Provider",
                    Settings = (type == SCardInterfaceProviderType.PKCS11) ? new Dictionary<string, string> { { "slot", "0" } } : null
                });
            }

            return container;
        }
    }
}
