/*
 * Declares how a card description links to the registered smart card DLL entries: lookups of an
 * entry by provider type or by the preferred type, and a search for all associations of one
 * provider type.
 */
using HSUtils;
using SmartCardAccessProviders;
using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// Callback that receives a provider type and its candidate associations, picks one through the
    /// out parameter, and returns a CommonReturnCode.
    /// </summary>
    public delegate CommonReturnCode onFilterToOneAssociation(SCardInterfaceProviderType type, List<IDllAssociation> DllAssocs, out IDllAssociation outDllAssoc);
    public interface ISmartCardInfoAssociation
    {
        SmartCardDLLEntryRegistry DLLContainerEntries { get; }
        CommonReturnCode GetPreferredSmartCardDLLEntry(SCardInterfaceProviderType defaultProviderType, out SmartCardDLLEntry scEntry);
        CommonReturnCode GetSmartCardDLLEntry(SCardInterfaceProviderType type, out SmartCardDLLEntry scEntry);

        CommonReturnCode FindAllDLLAssociationsByProviderType(SCardInterfaceProviderType type, out List<IDllAssociation> outDllAssocs);

        SCardInterfaceProviderType PreferredSmartCardDLLEntry { get; set; }
        SCardInfo SmartCardInformation { get;}
        onFilterToOneAssociation OnFilterToOneAssociation { set; }
    }
}
