using System;
using System.Collections.Generic;

using NLog;
using HSUtils;

namespace SmartCardInfo
{
    /// <summary>
    /// A Smart Card Info association is more than having reference to all of the Smart Card Configuration DLLs by unique ID.
    /// 
    /// It also encompasses which Smart Card Configuration DLL this Smart Card prefers, and has a defined
    /// callback function to an IHost in which the IHost can filter the Smart Card Configuration DLLs, and return
    /// the preferred (if any available) to which Smart Card Configuration DLL to use before any Access data callbacks.
    /// </summary>
    public class SmartCardInfoAssociation : ISmartCardInfoAssociation
    {
        /// <summary>
        /// Protected so derived classes can lock on the same object; every member that touches the
        /// card information or the lookups takes this lock.
        /// </summary>
        protected object _guard = new object();

        private readonly SCardInfo _info = null;
        private readonly SmartCardDLLEntryRegistry _dllContainers = null;
        private onFilterToOneAssociation _onFilterToOneAssociation = null;

        /// <summary>
        /// Both arguments are required; a null one throws ARG_INVALID instead of returning a code,
        /// unlike the other members.
        /// </summary>
        public SmartCardInfoAssociation(SCardInfo info, 
            List<SmartCardDLLContainerEntry> dllContainers)
        {
            if (info == null)
            {
                throw new CommonException("Smart Card information argument is invalid", CommonReturnCode.ARG_INVALID);
            }

            if (dllContainers == null)
            {
                throw new CommonException("dllContainers argument is invalid", CommonReturnCode.ARG_INVALID);
            }

            _info = info;
            _dllContainers = new SmartCardDLLEntryRegistry(dllContainers);
        }

        /// <summary>
        /// Gets the smart card information.
        /// </summary>
        /// <value>
        /// The smart card information.
        /// </value>
        public SCardInfo SmartCardInformation { get { return _info; } }

        /// <summary>
        /// Gets or sets the preferred type of the smart card DLL entry.
        /// </summary>
        /// <value>
        /// The type of the preferred smart card DLL entry.
        /// </value>
        public SmartCardAccessProviders.SCardInterfaceProviderType PreferredSmartCardDLLEntry
        {
            get
            {
                SmartCardAccessProviders.SCardInterfaceProviderType dllType =
                    SmartCardAccessProviders.SCardInterfaceProviderType.UNKNOWN;

                // The lock makes the read consistent with a concurrent setter or lookup.
                lock (_guard)
                {
                    if (_info != null)
                    {
                        dllType = _info.PreferredProviderType;
                    }

                    return dllType;
                }
            }

            set
            {
                lock (_guard)
                {
                    if (_info != null)
                    {
                        _info.PreferredProviderType = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the DLL container entries.
        /// </summary>
        /// <value>
        /// The DLL container entries.
        /// </value>
        public SmartCardDLLEntryRegistry DLLContainerEntries { get { return _dllContainers; } }

        /// <summary>
        /// Sets the on filter to one association.
        /// </summary>
        /// <value>
        /// The on filter to one association.
        /// </value>
        public onFilterToOneAssociation OnFilterToOneAssociation { set { _onFilterToOneAssociation = value; } }

        /// <summary>
        /// Gets the preferred unique Smart Card DLL entry.
        /// </summary>
        /// <exception cref="HSUtils.CommonException">
        /// The SmartCardInfo is invalid
        /// or
        /// The default provider type can not be 'unknown'
        /// or
        /// FindAllDLLAssociationsByProviderType failed
        /// or
        /// onFitlerToOneAssociation failed
        /// </exception>
        public virtual CommonReturnCode GetPreferredSmartCardDLLEntry(SmartCardAccessProviders.SCardInterfaceProviderType defaultProviderType, out SmartCardDLLEntry scEntry)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;

            List<IDllAssociation> outDllAssocs = null;
            IDllAssociation selectedAssociation = null;
            SmartCardAccessProviders.SCardInterfaceProviderType desiredProviderType =
                defaultProviderType;

            scEntry = null;

            lock (_guard)
            {
                try
                {
                    if (_info == null)
                    {
                        throw new CommonException("The SmartCardInfo is invalid", CommonReturnCode.FAIL);
                    }

                    // Checked before the card's preference, so UNKNOWN is rejected even when the
                    // card itself has a usable preferred type.
                    if (defaultProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.UNKNOWN)
                    {
                        throw new CommonException("The default provider type can not be 'unknown'", CommonReturnCode.ARG_INVALID);
                    }

                    if (_info.PreferredProviderType == SmartCardAccessProviders.SCardInterfaceProviderType.UNKNOWN)
                    {
                        desiredProviderType = defaultProviderType;
                    }
                    else
                    {
                        desiredProviderType = _info.PreferredProviderType;
                    }

                    // FindAllDLLAssociationsByProviderType also locks _guard; the lock is
                    // re-entrant on the same thread, so this nested call does not deadlock.
                    retCode = FindAllDLLAssociationsByProviderType(desiredProviderType, out outDllAssocs);

                    // On NOT_FOUND the list is null, so throwing here keeps outDllAssocs[0] from
                    // being reached.
                    if (retCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("FindAllDLLAssociationsByProviderType failed", retCode);
                    }

                    //Decide if there is only one association, which means its guaranteed.
                    if (outDllAssocs.Count > 1 &&
                        _onFilterToOneAssociation != null)
                    {
                        // The callback runs while _guard is held; calls it makes back into this
                        // object from other threads will wait until it returns.
                        retCode = _onFilterToOneAssociation(desiredProviderType, outDllAssocs, out selectedAssociation);

                        // A callback that returns OK but selects nothing is reported as FAIL so
                        // the caller never sees OK with a null entry.
                        if ((retCode != CommonReturnCode.OK) ||
                            (selectedAssociation == null))
                        {
                            throw new CommonException("onFitlerToOneAssociation failed", 
                                (retCode == CommonReturnCode.OK) ? CommonReturnCode.FAIL : retCode);
                        }
                    }
                    else
                    {
                        selectedAssociation = outDllAssocs[0];
                    }

                    //Get proper DLL Container Entry.
                    scEntry = _dllContainers[selectedAssociation.AssociationID]?[selectedAssociation.ProviderType];

                    if (scEntry == null)
                    {
                        throw new CommonException("Failed to find a Smart Card DLL Entry for Association ID: " +
                            selectedAssociation.AssociationID + " " +
                            String.Format("Provider Type: {0}", selectedAssociation.ProviderType), CommonReturnCode.NOT_FOUND);
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = null;

                    // Cleared so a failure code is never paired with a partially resolved entry.
                    scEntry = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        retCode = (ex as CommonException).returnCode;

                        errorMessage = "Common Exception Occurred: " + ex.Message;
                    }
                    else
                    {
                        if (retCode == CommonReturnCode.OK)
                        {
                            retCode = CommonReturnCode.GENERAL_EXCEPTION;
                        }

                        errorMessage = "Exception Occurred: " + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Gets a Smart Card DLL Entry of a certain provider type.
        /// </summary>
        /// <param name="type">Type to get.</param>
        /// <param name="scEntry">SmartCardDLLEntry reference where it was found or null if not applicable.</param>
        public virtual CommonReturnCode GetSmartCardDLLEntry(SmartCardAccessProviders.SCardInterfaceProviderType type, out SmartCardDLLEntry scEntry)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;

            List<IDllAssociation> outDllAssocs = null;
            IDllAssociation selectedAssociation = null;

            scEntry = null;

            lock (_guard)
            {
                try
                {
                    retCode = FindAllDLLAssociationsByProviderType(type, out outDllAssocs);

                    if (retCode != CommonReturnCode.OK)
                    {
                        throw new CommonException("FindAllDLLAssociationsByProviderType failed", retCode);
                    }

                    //Decide if there is only one association, which means its guaranteed.
                    if (outDllAssocs.Count > 1 &&
                        _onFilterToOneAssociation != null)
                    {
                        retCode = _onFilterToOneAssociation(type, outDllAssocs, out selectedAssociation);

                        if ((retCode != CommonReturnCode.OK) ||
                            (selectedAssociation == null))
                        {
                            throw new CommonException("onFitlerToOneAssociation failed",
                                (retCode == CommonReturnCode.OK) ? CommonReturnCode.FAIL : retCode);
                        }
                    }
                    else
                    {
                        selectedAssociation = outDllAssocs[0];
                    }

                    //Get proper DLL Container Entry.
                    scEntry = _dllContainers[selectedAssociation.AssociationID]?[selectedAssociation.ProviderType];

                    if (scEntry == null)
                    {
                        throw new CommonException("Failed to find a Smart Card DLL Entry for Association ID: " +
                            selectedAssociation.AssociationID + " " +
                            String.Format("Provider Type: {0}", selectedAssociation.ProviderType), CommonReturnCode.NOT_FOUND);
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = null;

                    scEntry = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        retCode = (ex as CommonException).returnCode;

                        errorMessage = "Common Exception Occurred: " + ex.Message;
                    }
                    else
                    {
                        if (retCode == CommonReturnCode.OK)
                        {
                            retCode = CommonReturnCode.GENERAL_EXCEPTION;
                        }

                        errorMessage = "Exception Occurred: " + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }

            return retCode;
        }

        /// <summary>
        /// Finds all driver associations by the provider type specified.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="outDllAssocs">The out DLL assocs.</param>
        /// <returns>CommonReturnCode</returns>
        public virtual CommonReturnCode FindAllDLLAssociationsByProviderType(SmartCardAccessProviders.SCardInterfaceProviderType type,
            out List<IDllAssociation> outDllAssocs)
        {
            CommonReturnCode retCode = CommonReturnCode.OK;

            outDllAssocs = null;

            lock (_guard)
            {
                try
                {
                    outDllAssocs = _info?.Associations?.FindAll(delegate (IDllAssociation a) {
                        // HasFlag matches when all bits of the association's type are set in the
                        // requested type, so a combined request matches several types; an
                        // association type with no bits set matches every request.
                        if (type.HasFlag(a.ProviderType))
                        {
                            return true;
                        }

                        return false;
                    });

                    // An empty result is turned into null so callers only need the return code to
                    // know whether index 0 exists.
                    if ((outDllAssocs == null) ||
                        (outDllAssocs.Count == 0))
                    {
                        outDllAssocs = null;

                        retCode = CommonReturnCode.NOT_FOUND;
                    }
                }
                catch (Exception ex)
                {
                    string errorMessage = null;

                    outDllAssocs = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        retCode = (ex as CommonException).returnCode;

                        errorMessage = "Common Exception Occurred: " + ex.Message;
                    }
                    else
                    {
                        if (retCode == CommonReturnCode.OK)
                        {
                            retCode = CommonReturnCode.GENERAL_EXCEPTION;
                        }

                        errorMessage = "Exception Occurred: " + ex.Message + ".";
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
                }
            }
            
            return retCode;
        }
    }
}
