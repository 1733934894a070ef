/*
 * Builds a small in-memory catalog of three cards and two DLL containers and joins them in a
 * SmartCardRegistry. It then looks up an ATR, taken from the first argument or else from the first
 * registered card, and prints the matching card and DLL entry. If the lookup fails, it prints the
 * ATR with the return code and exits with 1. Cards point at containers by the string in each
 * DllAssociation, and the same strings appear as container UniqueNames.
 */
using System;
using System.Collections.Generic;
using HSUtils;
using SCardCategories;
using SmartCardAccessProviders;
using SmartCardInfo;

namespace SmartCardInfoExample
{
    /// <summary>
    /// Resolves an ATR (the first argument, else the first card's) to its card and DLL entry.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both ACME cards share a manufacturer and series but differ in category and ATR, so
            // only the ATR tells them apart.
            SCardInfoRegistry scInfoReg = new SCardInfoRegistry
            {
                MakeCard("ACME-PIV-7000", SCardCategory.PIVCIV, "3B 7F 96 00 00 80 31 80 65 B0 84 41 3D F6 12 0F FE 82 90 00", "ACME", "7000",
                    new DllAssociation(SCardInterfaceProviderType.Middleware, "ACME.Config"),
                    new DllAssociation(SCardInterfaceProviderType.PKCS11, "ACME.Config")),
                MakeCard("ACME-LEGACY-7000", SCardCategory.Legacy, "3B 8A 80 01 00 31 C1 73 C8 40 00 00 90 00 90", "ACME", "7000",
                    new DllAssociation(SCardInterfaceProviderType.PKCS11, "ACME.Config")),
                MakeCard("CONTOSO-310", SCardCategory.PIVCIV, "3B DB 96 00 80 1F 03 00 31 C0 64 77 E3 03 00 82 90 00 C1", "Contoso", "310",
                    new DllAssociation(SCardInterfaceProviderType.Middleware, "Contoso.Config"))
            };

            // Each entry's ProviderType matches one of the association types declared by the cards
            // that name its container.
            SmartCardDLLEntryRegistry scDLLReg = new SmartCardDLLEntryRegistry
            {
                MakeContainer("ACME.Config",
                    new SmartCardDLLEntry { ProviderType = SCardInterfaceProviderType.Middleware, UniqueID = "ACME.Middleware", DLLPath = "ACME.Middleware.dll", ClassName = "ACME.Middleware.Provider" },
                    new SmartCardDLLEntry { ProviderType = SCardInterfaceProviderType.PKCS11, UniqueID = "ACME.PKCS11", DLLPath = "acmepkcs11.dll", ClassName = "ACME.PKCS11.Provider",
                        Settings = new Dictionary<string, string> { { "slot", "0" } } }),
                MakeContainer("Contoso.Config",
                    new SmartCardDLLEntry { ProviderType = SCardInterfaceProviderType.Middleware, UniqueID = "Contoso.Middleware", DLLPath = "Contoso.Middleware.dll", ClassName = "Contoso.Middleware.Provider" })
            };

            SmartCardRegistry registry = new SmartCardRegistry(scInfoReg, scDLLReg);
            // The legacy card lists only a PKCS11 association, so the preferred provider type set
            // here is one that the card actually has.
            registry.SetSmartCardPreferredInterfaceProviderByUniqueID("ACME-LEGACY-7000", false, SCardInterfaceProviderType.PKCS11);

            // MakeCard gives every card exactly one interface, so indexing [0] twice is in range;
            // with no argument, the lookup targets ACME-PIV-7000's own ATR.
            string atr = (args.Length > 0) ? args[0] : scInfoReg[0].CardInterfaces.Interfaces[0].ATRString;

            // scInfo and dllEntry are used only after a SUCCESS code.
            CommonReturnCode rc = registry.GetSmartCardDLLEntryByATR(atr, out SCardInfo scInfo, out SmartCardDLLEntry dllEntry);
            if (rc != CommonReturnCode.SUCCESS)
            {
                Console.WriteLine("ATR " + atr + ": " + rc);
                return 1;
            }

            DumpDetails.DumpSCardInfo(scInfo);
            DumpDetails.DumpSmartCardDLLEntry(dllEntry);
            return 0;
        }

        /// <summary>
        /// Each card gets one USB-CCID interface carrying the given ATR and a single PIV applet
        /// set, which serves as both the available and the active definition. The associations
        /// array is copied into a new list.
        /// </summary>
        private static SCardInfo MakeCard(string uniqueId, SCardCategory category, string atr, string manufacturer, string cardSeries,
            params IDllAssociation[] associations)
        {
            SCardAssociatedApplets applets = new SCardAssociatedApplets
            {
                Applets = new List<IAppletInfo> { new SCardApplet(1, "PIV", KeySizes.KeySize1024 | KeySizes.KeySize2048, 4, 4) }
            };

            return new SCardInfo(new SCardInfoInitializer
            {
                UniqueId = uniqueId,
                Category = category,
                Manfacturer = manufacturer,
                CardSeriesString = cardSeries,
                CardSeriesDesc = manufacturer + " series " + cardSeries,
                CardInterfaces = new SCardInterfaces(new List<ICardInterface> { new SCardInterface(atr, "USB-CCID") }),
                CardFeatures = new SCardFeatures
                {
                    AvailableAppletDefinitions = new List<ISupportedApplets> { applets },
                    ActiveAppletDefinition = applets
                },
                Associations = new List<IDllAssociation>(associations)
            });
        }

        /// <summary>
        /// The UniqueName given here is the key that the cards' DllAssociation strings refer to.
        /// </summary>
        private static SmartCardDLLContainerEntry MakeContainer(string uniqueName, params SmartCardDLLEntry[] entries)
        {
            return new SmartCardDLLContainerEntry
            {
                UniqueName = uniqueName,
                SmartCardDLLEntries = new List<SmartCardDLLEntry>(entries)
            };
        }
    }
}
