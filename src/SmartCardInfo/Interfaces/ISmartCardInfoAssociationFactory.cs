using HSUtils;
using System.Collections.Generic;

namespace SmartCardInfo
{
    
    using HSUtils;
    using System.Collections.Generic;
    public delegate CommonReturnCode OnCreateSmartCardInfoAssociation(SCardInfo scinfo
                                                                    ,List<SmartCardDLLContainerEntry> dllContainerEntries
                                                                    ,out SmartCardInfoAssociation outSCInfoAssoc            );

}
