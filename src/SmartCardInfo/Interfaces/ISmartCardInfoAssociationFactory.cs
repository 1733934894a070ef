/*
 * Defines the callback shape for building a smart card info association.
 */
using HSUtils;
using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// The built association comes back through the out parameter, separately from the returned
    /// code.
    /// </summary>
    public delegate CommonReturnCode OnCreateSmartCardInfoAssociation(SCardInfo scinfo
                                                                    ,List<SmartCardDLLContainerEntry> dllContainerEntries
                                                                    ,out SmartCardInfoAssociation outSCInfoAssoc            );

}
