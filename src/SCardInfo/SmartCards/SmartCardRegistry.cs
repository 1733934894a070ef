using HSUtils;
using SmartCardAccessProviders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartCardInfo
{
    /// <summary>
    /// Smart Card Registry. 
    /// </summary>
    public class SmartCardRegistry
    {
        /// <summary>
        /// PKCS#11 Information registrty;
        /// </summary>
        protected readonly SCardInfoRegistry _scInfoReg;

        /// <summary>
        /// PKCS#11 DLL container entry registry
        /// </summary>
        protected readonly SmartCardDLLEntryRegistry _scDLLReg;

        /// <summary>
        /// Delegate for creating a GetSmartCardInfoAssociationClass object. May be needed when the Smart Card Information Class is derived.
        /// </summary>
        protected OnCreateSmartCardInfoAssociation _OnCreateSmartCardInfoAssoc;

        /// <summary>
        /// Holds the default provider type to use when searching for an entry in the Smart Card Informati Registry. 
        ///
        /// </summary>
        protected SmartCardAccessProviders.SCardInterfaceProviderType _defaultPreferredType;

        /// <summary>
        /// Object guard.
        /// </summary>
        protected object _guard = new object();

        /// <summary>
        ///  Smart Card Registry constructor. Builds PKCS#11 Information registry based off of DLL Container Entries.
        /// </summary>
        /// <param name="scInfoReg">Smart Card Information Registry</param>
        /// <param name="scDLLReg">Smart Card DLL Entry Registry</param>
        /// <param name="defaultPreferredType">Smart Card preferred interface provider type</param>
        /// <exception cref="NullReferenceException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        public SmartCardRegistry(SCardInfoRegistry scInfoReg, 
            SmartCardDLLEntryRegistry scDLLReg, 
            SCardInterfaceProviderType defaultPreferredType = SCardInterfaceProviderType.Middleware)
        {
            // The constructor has no catch, unlike the lookup methods, so a null registry reaches
            // the caller as a thrown CommonException carrying INVALID_ARG rather than as a return
            // code.
            if (scInfoReg == null)
            {
                throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
            }
            if (scDLLReg == null)
            {
                throw new CommonException("Smart Card DLL Entry registry is invalid", CommonReturnCode.INVALID_ARG);
            }

            // Both registries are stored by reference, so entries that other holders add to or
            // clear from them are seen by every later lookup here. The fields are readonly, so
            // once assigned here they cannot become null.
            _scInfoReg = scInfoReg;
            _scDLLReg = scDLLReg;
            // The default provider type is read only by the DLL entry getters that take no
            // explicit type. It is Middleware when the caller omits it, and nothing in this class
            // changes it afterwards.
            _defaultPreferredType = defaultPreferredType;
        }

        /// <summary>
        /// Clears the Smart Card Information and DLL Entry registries;
        /// </summary>
        /// <exception cref="NullReferenceException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="Exception"></exception>
        public void ClearRegistry()
        {
            // Clearing does not take _guard, so it is not serialized against lookups running on
            // other threads. The information registry is cleared first, then the container
            // registry.
            _scInfoReg.Clear();
            _scDLLReg.Clear();
        }

        /// <summary>
        /// This write-only hook is read by BuildSCardInfoAssociation on every build, and when it is
        /// null the plain SmartCardInfoAssociation constructor is used. Setting it does not take
        /// _guard, so the next build that reads the field uses the new value.
        /// </summary>
        public OnCreateSmartCardInfoAssociation OnCreateSmartCardInfoAssociation { set { _OnCreateSmartCardInfoAssoc = value; } }

        /// <summary>
        /// Exposes the live information registry object, so callers can change its contents without
        /// going through this class's lock.
        /// </summary>
        public SCardInfoRegistry SCardInfoReg { get { return _scInfoReg; } }

        /// <summary>
        /// Exposes the live container registry that BuildSCardInfoAssociation enumerates to resolve
        /// association IDs into container entries.
        /// </summary>
        public SmartCardDLLEntryRegistry SCardDLLEntryReg { get { return _scDLLReg; } }

        /// <summary>
        /// Function to obtain a Smart Card Information Association entry by its unique name.From (PKCS#11 Library name + hex byte to string atr) 
        /// </summary>
        /// <param name="uid">Unique ID to search</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="scInfoAssoc">Output Smart Card Information Association</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInfoAssociationByUniqueID(string uid,
            bool caseInsensitive, out SmartCardInfoAssociation scInfoAssoc)
        {
            // The code starts as SUCCESS and is overwritten by each registry call. On failure the
            // catch replaces it with the code carried by the thrown exception, so the returned
            // value comes from the first step that failed.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SCardInfo outSCInfo = null;
            // Cleared before the lock so the out parameter is definitely assigned and a failed
            // call never hands back a stale association.
            scInfoAssoc = null;

            // All public lookups and setters share this one lock object, so only one of them runs
            // at a time on a given instance. The DLL entry getters call this method while already
            // holding the lock, and they re-enter it on the same thread without blocking.
            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;

                    // The constructor already refuses null registries and the fields are readonly,
                    // so these two checks pass in practice. If either were reached, the catch
                    // below would report INVALID_ARG.
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // A null, empty or whitespace-only ID is rejected with INVALID_ARG before the
                    // registry is touched. For example, "  " returns INVALID_ARG and leaves
                    // scInfoAssoc null.
                    if (string.IsNullOrWhiteSpace(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The registry does the ID matching and applies caseInsensitive. Any
                    // non-SUCCESS code it returns is rethrown unchanged, so the caller receives
                    // the registry's own code.
                    ret = _scInfoReg.GetSmartCardInfoByUniqueID(uid, caseInsensitive, out outSCInfo);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByUniqueID failed", ret);
                    }
                    // A SUCCESS result with no entry is still treated as a miss and turned into
                    // NOT_FOUND, so the association builder is never handed null from this path.
                    if (outSCInfo == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // The association is built on every call from the current contents of the
                    // container registry, and this class keeps no cache between calls.
                    ret = BuildSCardInfoAssociation(outSCInfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"Failed to process or find DLL Association", ret);
                    }
                    // BuildSCardInfoAssociation already fails when it has no object to return.
                    // This check maps any null that still arrives to NOT_FOUND.
                    if (outInfoAssoc == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    // The out parameter is assigned only after every check has passed, so a
                    // non-null result always goes with SUCCESS.
                    scInfoAssoc = outInfoAssoc;
                }
                catch(Exception ex)
                {
                    // The out value is reset to null in case a step had already assigned it before
                    // the exception.
                    string excepStr = null;
                    scInfoAssoc = null;
                    // The test compares exact types, so only a CommonException itself passes on
                    // its returnCode. A subclass of CommonException, or any other exception type,
                    // is reported as FAIL.
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    // The logger is fetched on each failure and is named after the enclosing
                    // class. The null-conditional call skips logging if no logger comes back, and
                    // the exception is not rethrown.
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            // Exceptions do not leave this method: every outcome is reported through this code,
            // and scInfoAssoc is non-null only on SUCCESS.
            return ret;
        } //GetSmartCardInfoAssociationByUniqueID

        /// <summary>
        /// Get Smart Card information associations by manufacturer string
        /// </summary>
        /// <param name="manufacturer">Unique manufacturer</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="scInfoAssocs">Output Smart Card Information Associations</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInfoAssociationByManufacturer(string manufacturer,
            bool caseInsensitive, out List<SmartCardInfoAssociation> scInfoAssocs)
        {
            // Can return several associations, unlike the single-result lookups, because every
            // information entry matching the manufacturer gets its own association.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            List<SCardInfo> outSCInfoList = null;
            scInfoAssocs = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;
                    List<SmartCardInfoAssociation> outInfoAssocList = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // Whitespace-only manufacturer strings are rejected with INVALID_ARG, the same
                    // as null or empty ones.
                    if (string.IsNullOrWhiteSpace(manufacturer))
                    {
                        throw new CommonException("Manufacturer argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The registry returns the list of matching entries. How it compares
                    // manufacturer text beyond the caseInsensitive flag is decided inside the
                    // registry.
                    ret = _scInfoReg.GetSmartCardInfoByManufacturer(manufacturer, caseInsensitive, out outSCInfoList);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByManufacturer failed", ret);
                    }
                    // A null list counts as a miss here. An empty but non-null list passes this
                    // check and becomes NOT_FOUND after the loop, because no association list is
                    // ever created.
                    if (outSCInfoList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // Building is all-or-nothing: the first entry whose association cannot be
                    // built stops the loop and fails the call with that entry's code. For example,
                    // with three matches where the second has no matching container, the call
                    // returns NOT_FOUND and scInfoAssocs is null.
                    foreach (SCardInfo scinfo in outSCInfoList)
                    {
                        ret = BuildSCardInfoAssociation(scinfo, out outInfoAssoc);
                        if (ret != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException($"Failed to process or find DLL Association", ret);
                        }
                        // The result list is created lazily, so a loop that never runs leaves it
                        // null, and the check after the loop turns that into NOT_FOUND.
                        if (outInfoAssocList == null)
                        {
                            outInfoAssocList = new List<SmartCardInfoAssociation>();
                        }
                        outInfoAssocList.Add(outInfoAssoc);
                    }

                    // A null list reaches this point only when the registry returned an empty
                    // list. The caller then gets NOT_FOUND rather than an empty collection.
                    if (outInfoAssocList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssocs = outInfoAssocList;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    // Associations built before the failure are dropped, so a caller never
                    // receives a partial list.
                    scInfoAssocs = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Get Smart Card information associations by partial string. A partial string implies that the string being search for resides in the Unique Name string of the Smart Card Information class.
        /// </summary>
        /// <param name="cardSeriesString">Card partial unique string</param>
        /// <param name="scInfoAssocs">Output Smart Card Information Associations</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInfoAssociationByCardSeries(string cardSeriesString, out List<SmartCardInfoAssociation> scInfoAssocs)
        {
            // Card series lookup that takes text: the information registry matches the text
            // against its entries, and each match becomes an association in the order the registry
            // listed it.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            List<SCardInfo> outSCInfoList = null;
            scInfoAssocs = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;
                    List<SmartCardInfoAssociation> outInfoAssocList = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // Null, empty or whitespace-only series text fails with INVALID_ARG before the
                    // registry is accessed.
                    if (string.IsNullOrWhiteSpace(cardSeriesString))
                    {
                        throw new CommonException("Smart Carrd Series argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // This overload passes the text to the registry's string series search. The
                    // uint overload below calls the registry method of the same name with a number
                    // instead.
                    ret = _scInfoReg.GetSmartCardInfoByCardSeries(cardSeriesString, out outSCInfoList);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByCardSeries( failed", ret);
                    }
                    if (outSCInfoList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // Uses the same all-or-nothing loop as the manufacturer lookup, so one failing
                    // entry fails the whole call with that entry's code.
                    foreach (SCardInfo scinfo in outSCInfoList)
                    {
                        ret = BuildSCardInfoAssociation(scinfo, out outInfoAssoc);
                        if (ret != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException($"Failed to process or find DLL Association", ret);
                        }
                        if (outInfoAssocList == null)
                        {
                            outInfoAssocList = new List<SmartCardInfoAssociation>();
                        }
                        outInfoAssocList.Add(outInfoAssoc);
                    }

                    // A registry result with zero matches ends here as NOT_FOUND.
                    if (outInfoAssocList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssocs = outInfoAssocList;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    scInfoAssocs = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Get Smart Card information associations by card series numeral. A series numeral implies that the numeral being search for resides in the Card Series attribute of the Smart Card Information class.
        /// </summary>
        /// <param name="cardSeries">Card series numeral</param>
        /// <param name="scInfoAssocs">Output Smart Card Information Associations</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInfoAssociationByCardSeries(uint cardSeries, out List<SmartCardInfoAssociation> scInfoAssocs)
        {
            // Numeric card series lookup with no argument check: every uint value, including 0, is
            // passed straight to the registry.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            List<SCardInfo> outSCInfoList = null;
            scInfoAssocs = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;
                    List<SmartCardInfoAssociation> outInfoAssocList = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The registry decides which entries carry this series number, and any
                    // non-SUCCESS code it returns is passed through unchanged.
                    ret = _scInfoReg.GetSmartCardInfoByCardSeries(cardSeries, out outSCInfoList);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByCardSeries failed", ret);
                    }
                    if (outSCInfoList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // Each matching entry is joined with the container registry. A single failure,
                    // such as an entry with no matching container, fails the call and nulls the
                    // list.
                    foreach (SCardInfo scinfo in outSCInfoList)
                    {
                        ret = BuildSCardInfoAssociation(scinfo, out outInfoAssoc);
                        if (ret != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException($"Failed to process or find DLL Association", ret);
                        }
                        if (outInfoAssocList == null)
                        {
                            outInfoAssocList = new List<SmartCardInfoAssociation>();
                        }
                        outInfoAssocList.Add(outInfoAssoc);
                    }

                    // Zero matches give NOT_FOUND instead of an empty list, as in the other
                    // multi-result lookups.
                    if (outInfoAssocList == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssocs = outInfoAssocList;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    scInfoAssocs = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card Information Association entry by its ATR byte array.
        /// </summary>
        /// <param name="bATR">Standard ATR byte array.</param>
        /// <param name="scInfoAssoc">Output Smart Card Information Association</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardInfoAssociationByATR(byte[] bATR,
            out SmartCardInfoAssociation scInfoAssoc)
        {
            // Single-result lookup keyed on raw ATR bytes. The information registry does the
            // matching, and this method adds validation, association building and error mapping.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SCardInfo outSCInfo = null;
            scInfoAssoc = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // Only null is rejected here. A zero-length array passes this check and is
                    // left to the registry to accept or refuse.
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // Calls the registry's byte-array overload. Either a non-SUCCESS code or a
                    // null entry ends the call before any association is built.
                    ret = _scInfoReg.GetSmartCardInfoByATR(bATR, out outSCInfo);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByATR failed", ret);
                    }
                    if (outSCInfo == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // The association is built under the same lock as the lookup, so no other
                    // locked method of this class can change state between the two steps.
                    ret = BuildSCardInfoAssociation(outSCInfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"Failed to process or find DLL Association", ret);
                    }
                    if (outInfoAssoc == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssoc = outInfoAssoc;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    scInfoAssoc = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card Information Association entry by its ATR string. From Byte array to hex byte string ('FF 55 00.... AB or ff5500...ab'). Contains 2 hex bytes with space or no space characters. 
        /// </summary>
        /// <param name="ATRstr">Standard ATR sting.</param>
        /// <param name="scInfoAssoc">Output Smart Card Information Association</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardInfoAssociationByATR(string ATRstr,
            out SmartCardInfoAssociation scInfoAssoc)
        {
            // Text form of the ATR lookup: the hex text goes to the registry's string overload,
            // which interprets it.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SCardInfo outSCInfo = null;
            scInfoAssoc = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // Whitespace-only ATR text is rejected here. This matters because the
                    // string-ATR DLL entry getters further down test only for null or empty before
                    // calling this method.
                    if (string.IsNullOrWhiteSpace(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The registry interprets the hex text and finds the entry, and any
                    // non-SUCCESS code it returns is passed through as this method's result.
                    ret = _scInfoReg.GetSmartCardInfoByATR(ATRstr, out outSCInfo);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByATR failed", ret);
                    }
                    if (outSCInfo == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Information", CommonReturnCode.NOT_FOUND);
                    }

                    // When no factory delegate is set, each call constructs a new association
                    // object, so two calls with the same ATR return two distinct objects.
                    ret = BuildSCardInfoAssociation(outSCInfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"Failed to process or find DLL Association", ret);
                    }
                    if (outInfoAssoc == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssoc = outInfoAssoc;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    scInfoAssoc = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card Information Association entry by reference to Smart Card Information class.
        /// </summary>
        /// <param name="inSCinfo">Input Smart Card Information object.</param>
        /// <param name="scInfoAssoc">Output Smart Card Information Association</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardInfoAssociationBySCardInfo(SCardInfo inSCinfo,
            out SmartCardInfoAssociation scInfoAssoc)
        {
            // Builds an association directly from a caller-supplied information entry, with no
            // registry lookup by key. Only the entry's association IDs are matched against the
            // container registry, so the entry does not have to come from the information
            // registry.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            scInfoAssoc = null;

            lock (_guard)
            {
                try
                {
                    SmartCardInfoAssociation outInfoAssoc = null;

                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card Information registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scDLLReg == null)
                    {
                        throw new CommonException("Smart Card DLL association registry is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // A null entry is reported as INVALID_ARG here with a message naming the
                    // argument, before the builder's own null check is reached.
                    if (inSCinfo == null)
                    {
                        throw new CommonException("Smart Card Information argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The entry's Associations must be non-null and at least one ID must match a
                    // container unique name. Otherwise the builder returns INVALID_DLL_ASSOCIATION
                    // or NOT_FOUND respectively.
                    ret = BuildSCardInfoAssociation(inSCinfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"Failed to process or find DLL Association", ret);
                    }
                    if (outInfoAssoc == null)
                    {
                        throw new CommonException($"Failed to find Smart Card Association", CommonReturnCode.NOT_FOUND);
                    }

                    scInfoAssoc = outInfoAssoc;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    scInfoAssoc = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card DLL entry by unique string and default interface provider type. From (PKCS#11 Library name + hex byte to string atr).
        /// </summary>
        /// <param name="uid">Unique ID string.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="outDllEntry">Smart Card DLL entry.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardDLLEntryByUniqueID(string uid,
            bool caseInsensitive,
            out SmartCardDLLEntry outDllEntry)
        {
            // Resolves a unique ID to one container DLL entry using the provider type fixed at
            // construction. The lookup and the entry selection both run while holding the lock.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    // This check lets whitespace-only IDs through.
                    // GetSmartCardInfoAssociationByUniqueID then rejects them with INVALID_ARG, so
                    // the caller still sees INVALID_ARG but two error lines are logged.
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // Calling the public lookup re-enters _guard on the same thread, which a C#
                    // lock permits. The inner call logs its own failure, and its code is rethrown
                    // so this method's caller receives it unchanged.
                    ret = GetSmartCardInfoAssociationByUniqueID(uid, caseInsensitive, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationByUniqueID failed", ret);
                    }

                    // GetPreferredSmartCardDLLEntry receives _defaultPreferredType and decides how
                    // to choose among the association's entries. Any non-SUCCESS code it gives
                    // becomes this method's result.
                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    // Only a chain in which every step succeeded assigns the out entry, and any
                    // failure leaves it null.
                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card DLL entry by unique string type. From (PKCS#11 Library name + hex bytes to string atr).
        /// </summary>
        /// <param name="uid">Unique ID string.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="type">Interface provider type.</param>
        /// <param name="outDllEntry">Smart Card DLL entry.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardDLLEntryByUniqueID(string uid,
            bool caseInsensitive,
            SCardInterfaceProviderType type,
            out SmartCardDLLEntry outDllEntry)
        {
            // Follows the same chain as the default-type overload, but the caller names the
            // provider type and the association's plain GetSmartCardDLLEntry is called instead of
            // the preferred-entry method.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    // Null or empty IDs fail here, and whitespace-only IDs are rejected by the
                    // nested lookup with INVALID_ARG.
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByUniqueID(uid, caseInsensitive, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationByUniqueID failed", ret);
                    }

                    // The explicit type is passed to the association without any check here, so
                    // any value, including UNKNOWN, is left for that method to handle.
                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card DLL entry by unique string and Smart Card Information entry outputs. From (PKCS#11 Library name + hex bytes to string atr).
        /// </summary>
        /// <param name="uid">Unique ID string.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="outSCardInfo">Smart CArd Information Entry.</param>
        /// <param name="outDllEntry">Smart Card DLL entry.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardDLLEntryByUniqueID(string uid,
            bool caseInsensitive,
            out SCardInfo outSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // Also returns the information entry the association was built from, read from the
            // association's SmartCardInformation property after the DLL entry has been found.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outSCardInfo = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByUniqueID(uid, caseInsensitive, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationByUniqueID failed", ret);
                    }

                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    // Both outputs are assigned only after the DLL entry lookup succeeds, so a
                    // caller gets either both values or neither.
                    outSCardInfo = outInfoAssoc.SmartCardInformation;
                    outDllEntry = smartCardDLLEntry;
                 }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    // The catch clears both outputs, so a failure in the DLL entry step also
                    // discards the information entry that had already been found.
                    outSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain a Smart Card DLL entry by unique string and Smart Card Information entry outputs and interface provider type. From (PKCS#11 Library name + hex bytes to string atr).
        /// </summary>
        /// <param name="uid">Unique ID string.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="type">Interface provider type.</param>
        /// <param name="outSCardInfo">Smart CArd Information Entry.</param>
        /// <param name="outDllEntry">Smart Card DLL entry.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardDLLEntryByUniqueID(string uid,
            bool caseInsensitive,
            SCardInterfaceProviderType type,
            out SCardInfo outSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // The most specific unique-ID overload, taking an explicit provider type and returning
            // both outputs. Its control flow matches the three overloads above, and it differs
            // only in which association method it calls.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outSCardInfo = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByUniqueID(uid, caseInsensitive, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationByUniqueID failed", ret);
                    }

                    // The requested type goes straight to the association. A miss there fails the
                    // call and nulls both outputs.
                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    // The information entry is read from the association. With the default
                    // builder, that association was created from the registry entry found above.
                    outSCardInfo = outInfoAssoc.SmartCardInformation;
                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    outSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to set preferred interface provider type.
        /// </summary>
        /// <param name="uid">Unique string ID.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="preferredProviderType">Preferred Interface Provider type. </param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByUniqueID(string uid, 
            bool caseInsensitive, 
            SCardInterfaceProviderType preferredProviderType)
        {
            // Changes the stored preferred provider type by delegating both the match and the
            // update to the information registry, and the container registry is not touched. A
            // call with exactly three arguments binds to this overload rather than the one with an
            // optional partialMatch, because C# prefers the candidate that needs no default
            // values.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    // Null or empty IDs fail with INVALID_ARG. This overload does not refuse
                    // UNKNOWN as the new type, unlike the partial-match overload, and passes it to
                    // the registry.
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new CommonException("Unique ID argument is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // A null registry is reported here as NOT_INITIALIZED, whereas the lookup
                    // methods report the same condition as INVALID_ARG.
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // The registry performs both the match and the write, so it decides how many
                    // entries change.
                    ret = _scInfoReg.SetSmartCardInfoPreferredInterfaceProviderByUniqueID(uid, caseInsensitive, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetPreferredSmartCardInfoDLLAssociationByUniqueID failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

/////////////////////////////////////////////////////////////////////////////
/////////////////////////// FUNCTIONS BY ATR ////////////////////////////////
/// //////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Function to obtain Smart Card DLL entry by hex byte to string atr.
        /// </summary>
        /// <param name="ATRstr">HEX byte to string (example: AB CD EF, ABCDEF, abcdef).</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(string ATRstr,
            out SmartCardDLLEntry outDllEntry)
        {
            // Counterpart of the unique-ID getter that takes ATR text: it finds the association by
            // ATR and then asks it for an entry of the default provider type set at construction.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    // Only null or empty text is rejected here. Whitespace-only ATR text is turned
                    // away one level down by GetSmartCardInfoAssociationByATR with INVALID_ARG.
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The nested call takes _guard again on the same thread. Its failure code, for
                    // example NOT_FOUND for an unknown ATR, is rethrown and becomes this method's
                    // result.
                    ret = GetSmartCardInfoAssociationByATR(ATRstr, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    // The provider type passed in is the one fixed at construction, and the
                    // association decides which entry that selects.
                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by hex byte to string atr and interface provider type.
        /// </summary>
        /// <param name="ATRstr">HEX byte to string (example: AB CD EF, ABCDEF, abcdef).</param>
        /// <param name="type">Smart Card DLL interface provider.</param>
        /// <param name="outDllEntry">Output Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(string ATRstr,
            SCardInterfaceProviderType type,
            out SmartCardDLLEntry outDllEntry)
        {
            // Variant of the ATR-text getter with an explicit type: the association is asked for
            // exactly the given provider type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // Reuses the association lookup that takes ATR text, so it shares that
                    // method's ATR validation and registry matching.
                    ret = GetSmartCardInfoAssociationByATR(ATRstr, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    // Any code other than SUCCESS from the association is returned unchanged, and
                    // the out entry stays null.
                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by hex byte to string atr, Smart Card Information entry and default interface provider type.
        /// </summary>
        /// <param name="ATRstr">HEX byte to string (example: AB CD EF, ABCDEF, abcdef).</param>
        /// <param name="outSCardInfo">Smart CArd Information Entry</param>
        /// <param name="outDllEntry">Output Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(string ATRstr,
            out SCardInfo outSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // Returns the matching information entry together with the DLL entry for ATR text,
            // selecting the entry with the default provider type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outSCardInfo = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByATR(ATRstr, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    // Both outputs are assigned only after the association lookup and the entry
                    // selection have both succeeded.
                    outSCardInfo = outInfoAssoc.SmartCardInformation;
                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    outSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by hex byte to string atr, Smart Card Information entry and interface provider type.
        /// </summary>
        /// <param name="ATRstr">HEX byte to string (example: AB CD EF, ABCDEF, abcdef).</param>
        /// <param name="type">Smart Card DLL interface provider.</param>
        /// <param name="outSCardInfo">Smart CArd Information Entry</param>
        /// <param name="outDllEntry">Output Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(string ATRstr,
            SCardInterfaceProviderType type,
            out SCardInfo outSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // ATR-text variant with an explicit type that returns both outputs. Its catch clears
            // them together, so they are never left half-filled.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outSCardInfo = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByATR(ATRstr, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outSCardInfo = outInfoAssoc.SmartCardInformation;
                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    outSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to set preferred interface provider type.
        /// </summary>
        /// <param name="ATRstr">HEX byte to string (example: AB CD EF, ABCDEF, abcdef).</param>
        /// <param name="preferredProviderType">Interface Provider Type.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByATR(string ATRstr, SCardInterfaceProviderType preferredProviderType)
        {
            // Changes the preferred provider type of the entry matching the ATR text, leaving both
            // the match and the update to the information registry.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    // Null or empty ATR text fails with INVALID_ARG, while whitespace-only text is
                    // passed on to the registry.
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new CommonException("ATR string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // The new type is passed through without an UNKNOWN check, unlike the
                    // card-series setter that takes a numeral.
                    ret = _scInfoReg.SetSmartCardInfoPreferredInterfaceProviderByATR(ATRstr, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetSmartCardInfoPreferredInterfaceProviderByATR failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

/////////////////////////////////////////////////////////////////////////////
/////////////////////////// FUNCTIONS BY ATR ////////////////////////////////
/// /////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Function to obtain Smart Card DLL entry by byte array ATR.
        /// </summary>
        /// <param name="bATR">Standard ATR formatted byte array.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(byte[] bATR,
            out SmartCardDLLEntry outDllEntry)
        {
            // Raw-byte form of the ATR DLL entry getter: it uses the byte-array association lookup
            // and the default provider type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    // Null is the only argument rejected here, so an empty array reaches the
                    // registry's byte ATR match.
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // The byte[] argument selects the byte-array association lookup, which
                    // re-checks the registries and the array after re-entering the lock.
                    ret = GetSmartCardInfoAssociationByATR(bATR, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by byte array ATR and interface provider type.
        /// </summary>
        /// <param name="bATR">Standard ATR formatted byte array.</param>
        /// <param name="type">Smart Card DLL interface provider.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(byte[] bATR,
            SCardInterfaceProviderType type,
            out SmartCardDLLEntry outDllEntry)
        {
            // Byte ATR getter with an explicit provider type. It matches the default-type version
            // except for the association method it calls.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByATR(bATR, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    // A failure here, for example when the association has no entry of the
                    // requested type, is returned with the association's own code.
                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by byte array ATR, Smart Card Information entry and default interface provider type.
        /// </summary>
        /// <param name="bATR">Standard ATR formatted byte array.</param>
        /// <param name="oustSCardInfo">Smart Card Information entry.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(byte[] bATR,
            out SCardInfo oustSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // Byte ATR variant that returns both the DLL entry and the information entry, using
            // the default provider type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;
            oustSCardInfo = null;

            lock (_guard)
            {
                try
                {
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByATR(bATR, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    // The DLL entry is assigned before the information entry, and both assignments
                    // happen only after every step has succeeded.
                    outDllEntry = smartCardDLLEntry;
                    oustSCardInfo = outInfoAssoc.SmartCardInformation;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    oustSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by byte array ATR, Smart Card Information entry and interface provider type.
        /// </summary>
        /// <param name="bATR">Standard ATR formatted byte array.</param>
        /// <param name="type">Smart Card DLL interface provider.</param>
        /// <param name="oustSCardInfo">Smart Card Information entry.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryByATR(byte[] bATR,
            SCardInterfaceProviderType type,
            out SCardInfo oustSCardInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // The fullest byte ATR variant, with an explicit type and both outputs. Its error path
            // clears both outputs.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;
            oustSCardInfo = null;

            lock (_guard)
            {
                try
                {
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationByATR(bATR, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfossociationByATR failed", ret);
                    }

                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                    oustSCardInfo = outInfoAssoc.SmartCardInformation;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    oustSCardInfo = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to set preferred interface provider type.
        /// </summary>
        /// <param name="bATR">Standard ATR formatted byte array.</param>
        /// <param name="preferredProviderType">Interface Provider Type.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByATR(byte[] bATR, SCardInterfaceProviderType preferredProviderType)
        {
            // Byte-array form of the ATR setter: it calls a registry method named differently from
            // the one the text form uses, passing the ATR and the new type unchanged.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (bATR == null)
                    {
                        throw new CommonException("ATR byte array argument is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // The byte form, like the text form, does not reject UNKNOWN as the new type.
                    ret = _scInfoReg.SetSmartCardPreferredInterfaceProviderByATR(bATR, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetPreferredSmartCardInfoDLLAssociationByATR failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by Smart Card information reference and default interface provider type.
        /// </summary>
        /// <param name="scInfo">Smart CArt Information object.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryBySCardInfo(SCardInfo scInfo,
            out SmartCardDLLEntry outDllEntry)
        {
            // Resolves a DLL entry from an information entry the caller already holds, using the
            // default provider type, without any registry lookup by key.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (scInfo == null)
                    {
                        throw new CommonException("Smart Card Information argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    // Goes through the public association builder, so a factory delegate is
                    // honored if set and error mapping works the same as in the other getters.
                    ret = GetSmartCardInfoAssociationBySCardInfo(scInfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationSCardInfo failed", ret);
                    }

                    ret = outInfoAssoc.GetPreferredSmartCardDLLEntry(_defaultPreferredType, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetPreferredSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to obtain Smart Card DLL entry by Smart Card information reference and interface provider type.
        /// </summary>
        /// <param name="scInfo">Smart CArt Information object.</param>
        /// <param name="type">Interface provider type.</param>
        /// <param name="outDllEntry">Smart Card DLL entry</param>
        /// <returns></returns>
        public CommonReturnCode GetSmartCardDLLEntryBySCardInfo(SCardInfo scInfo, 
            SCardInterfaceProviderType type,
            out SmartCardDLLEntry outDllEntry)
        {
            // Explicit-type version. The entry need not belong to the information registry,
            // because only its association IDs are used.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            SmartCardDLLEntry smartCardDLLEntry = null;
            SmartCardInfoAssociation outInfoAssoc = null;
            outDllEntry = null;

            lock (_guard)
            {
                try
                {
                    if (scInfo == null)
                    {
                        throw new CommonException("Smart Card Information argument is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    ret = GetSmartCardInfoAssociationBySCardInfo(scInfo, out outInfoAssoc);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoAssociationSCardInfo failed", ret);
                    }

                    // The explicit type picks the entry, and any non-SUCCESS code from the
                    // association is returned with the out entry left null.
                    ret = outInfoAssoc.GetSmartCardDLLEntry(type, out smartCardDLLEntry);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardDLLEntry failed", ret);
                    }

                    outDllEntry = smartCardDLLEntry;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    outDllEntry = null;

                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Used to obtain the assigned Smart Card interface provider type (ie. PCSC or PKCS#11).
        /// </summary>
        /// <param name="uniqueID">Unique ID (hex bytes to string atr concatenated with single character '$' and the PKCS#11 library name).</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="providerType">Interface provider type.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInterfaceProviderByUniqueID(string uniqueID, bool caseInsensitive, out SCardInterfaceProviderType providerType)
        {
            // Reads the stored preferred provider type of one entry without consulting
            // associations or the container registry, so the type is reported even when no
            // container matches.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                // type starts as UNKNOWN inside the lock, and the finally block copies it to the
                // out parameter on every path, so every failure reports UNKNOWN.
                SCardInterfaceProviderType type = SCardInterfaceProviderType.UNKNOWN;
                try
                {
                    // Null, empty or whitespace-only IDs fail with INVALID_ARG.
                    if (string.IsNullOrWhiteSpace(uniqueID))
                    {
                        throw new CommonException("Unique ID string is invalid", CommonReturnCode.INVALID_ARG);
                    }

                    SCardInfo scinfo = null;
                    // _scInfoReg is not null-checked here, unlike the other lookups. The
                    // constructor guarantees it is set, so the call goes straight to the registry.
                    ret = _scInfoReg.GetSmartCardInfoByUniqueID(uniqueID, caseInsensitive, out scinfo);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoByUniqueID", ret);
                    }

                    // If the registry returns SUCCESS with a null entry, this dereference throws a
                    // NullReferenceException, which the catch maps to FAIL.
                    type = scinfo.PreferredProviderType;
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    // Reset in case the exception came after type had been assigned, so a failure
                    // still reports UNKNOWN.
                    type = SCardInterfaceProviderType.UNKNOWN;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred - {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred - {ex.Message}.";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
                finally
                {
                    // Assigning the out parameter in finally meets the definite-assignment rule
                    // for every path through the try block.
                    providerType = type;
                }
            }
            return ret;
        }

        /// <summary>
        /// Function to set the Preferred Interface Provider type by manufacturer string.
        /// </summary>
        /// <param name="manufacturer">Manufacturer string.</param>
        /// <param name="caseInsensitive">If false the compare is string case sensitive; true for case insensitive.</param>
        /// <param name="preferredProviderType">New prefeferred provider type.</param>
        /// <returns>Common Return Code</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByManufacturer(string manufacturer, bool caseInsensitive, SCardInterfaceProviderType preferredProviderType)
        {
            // Sets the preferred provider type on the entries the registry matches for the
            // manufacturer, and the registry does both the matching and the writes.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    // Null, empty or whitespace-only manufacturer strings fail with INVALID_ARG.
                    if (string.IsNullOrWhiteSpace(manufacturer))
                    {
                        throw new CommonException("Manufacturer string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // caseInsensitive and the new type go to the registry unchanged, and its
                    // non-SUCCESS code becomes the result.
                    ret = _scInfoReg.SetSmartCardInfoPreferredInterfaceProviderByManufacturer(manufacturer, caseInsensitive, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetPreferredSmartCardInfoDLLAssociationByManufacturer failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to set the Preferred Interface Provider type by Card Series string.
        /// </summary>
        /// <param name="cardSeriesString">Card Series string (also known as chipset).</param>
        /// <param name="preferredProviderType">New prefeferred provider type.</param>
        /// <returns>Common Return Code</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByCardSeries(string cardSeriesString, SCardInterfaceProviderType preferredProviderType)
        {
            // Card-series setter that takes text: the registry decides which entries match and
            // updates them.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    // Whitespace-only text is rejected, but this overload does not check the new
                    // type for UNKNOWN.
                    if (string.IsNullOrWhiteSpace(cardSeriesString))
                    {
                        throw new CommonException("Card Series string argument is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    ret = _scInfoReg.SetSmartCardInfoPreferredInterfaceProviderByCardSeries(cardSeriesString, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetPreferredSmartCardInfoDLLAssociationByCardSeries failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to get the Preferred Interface Provider type by Card Series string.
        /// </summary>
        /// <param name="cardSeries">Smart Card series (also known as chipset).</param>
        /// <param name="outPreferredProviderType">New prefeferred provider type.</param>
        /// <returns>Common Return Code</returns>
        public CommonReturnCode GetSmartCardPreferredInterfaceProviderByCardSeries(uint cardSeries, out SCardInterfaceProviderType outPreferredProviderType)
        {
            // Asks the registry for the preferred provider type recorded for a numeric card
            // series. The registry decides how several matching entries reduce to one type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            // Declared outside the lock and copied to the out parameter in finally, so the out
            // value is set on every path. It is UNKNOWN if the registry was never called, and
            // otherwise holds whatever the registry wrote to its out argument.
            SCardInterfaceProviderType type = SCardInterfaceProviderType.UNKNOWN;
            lock (_guard)
            {
                try
                {
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // The registry fills type through its out parameter, and a non-SUCCESS code is
                    // rethrown and becomes the result.
                    ret = _scInfoReg.GetSmartCardInfoPreferredInterfaceProviderByCardSeries(cardSeries, out type);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoPreferredInterfaceProviderByCardSeries failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
                finally
                {
                    outPreferredProviderType = type;
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to set the Preferred Interface Provider type by Card Series string.
        /// </summary>
        /// <param name="cardSeries">Card Series numeral (also known as chipset).</param>
        /// <param name="preferredProviderType">Preferred provider type in which to set the smart card or all found card by model string.</param>
        /// <returns>Common Return Code</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByCardSeries(uint cardSeries, SCardInterfaceProviderType preferredProviderType)
        {
            // Card-series setter that takes a numeral and, unlike the text and ATR setters,
            // refuses UNKNOWN as the new type.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (_scInfoReg == null)
                    {
                        throw new CommonException("Smart Card registry is not initialized", CommonReturnCode.NOT_INITIALIZED);
                    }
                    // An UNKNOWN target is rejected with INVALID_ARG before the registry is
                    // called, so this path cannot set an entry back to UNKNOWN.
                    if(preferredProviderType == SCardInterfaceProviderType.UNKNOWN)
                    {
                        throw new CommonException("Interface provider type can not be of type unknown", CommonReturnCode.INVALID_ARG);
                    }
                    ret = _scInfoReg.SetSmartCardInfoPreferredInterfaceProviderByCardSeries(cardSeries, preferredProviderType);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"SetSmartCardInfoPreferredInterfaceProviderByCardSeries failed", ret);
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"Common Exception Occurred: {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred: {ex.Message}";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Used to obtain all the Smart Card interface providers (ie. PCSC and/or PKCS#11) for a particular unique ID (combined PKCS11 library + hex bytes to string atr).
        /// </summary>
        /// <param name="uniqueID">Unique ID string.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="outProviderTypes">Interface provider type list.</param>
        /// <param name="partialMatch">Whether full or just a partial match of the unique string shall be required.</param>
        /// <returns>CommonReturnCode</returns>
        public CommonReturnCode GetSmartCardInterfaceProvidersByUniqueID(string uniqueID, bool caseInsensitive, out List<KeyValuePair<string, List<SCardInterfaceProviderType>>> outProviderTypes, bool partialMatch = false)
        {
            // For each information entry whose unique ID matches, lists the distinct provider
            // types of its associations, keyed by that entry's UniqueId. For example, an entry
            // whose associations have types X, X and Y gives one pair holding [X, Y].
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                // The locals start null, and the finally block publishes retTypes even if the loop
                // throws part-way. The caller can then receive the pairs built before the failure
                // together with the failure code.
                List<KeyValuePair<string, List<SCardInterfaceProviderType>>> retTypes = null;
                List<SCardInterfaceProviderType> tmpTypes = null;
                outProviderTypes = null;
                try
                {
                    if (string.IsNullOrWhiteSpace(uniqueID))
                    {
                        throw new CommonException("Unique ID string is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    List<SCardInfo> scinfolist = null;
                    // Both partialMatch and caseInsensitive are passed to the registry, which
                    // decides how many entries match.
                    ret = _scInfoReg.GetSmartCardInfoEntriesByUniqueID(uniqueID, caseInsensitive, partialMatch, out scinfolist);
                    if(ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException($"GetSmartCardInfoEntriesByUniqueID failed", ret);
                    }
                    // If the registry returns SUCCESS with a null list, this foreach throws and
                    // the call returns FAIL.
                    foreach(SCardInfo scinfo in scinfolist)
                    {
                        // Reset for each entry so provider types never carry over from one entry
                        // to the next.
                        tmpTypes = null;
                        foreach(IDllAssociation assoc in scinfo.Associations)
                        {
                            if(tmpTypes == null)
                            {
                                tmpTypes = new List<SCardInterfaceProviderType>();
                            }
                            // Duplicate types are skipped, keeping the order in which each type
                            // first appears within an entry.
                            if(!tmpTypes.Contains(assoc.ProviderType))
                            {
                                tmpTypes.Add(assoc.ProviderType);
                            }
                        } //scinfo.Associations loop
                        // An entry with no associations produces no pair. If no matching entry has
                        // associations, the output stays null while the return code is SUCCESS.
                        if(tmpTypes != null)
                        {
                            if(retTypes == null)
                            {
                                retTypes = new List<KeyValuePair<string, List<SCardInterfaceProviderType>>>();
                            }
                            // Keyed by the entry's own UniqueId rather than the search string,
                            // which matters when partialMatch returns several entries.
                            retTypes.Add(new KeyValuePair<string, List<SCardInterfaceProviderType>>(scinfo.UniqueId, tmpTypes));
                        }
                    } //scinfolist loop
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"PKCS#11 Exception Occurred - {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred - {ex.Message}.";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
                finally
                {
                    outProviderTypes = retTypes;
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to get a list of interface providers that match smartCardSeries.
        /// </summary>
        /// <param name="cardSeries">Card Series numeral.</param>
        /// <param name="outProviderTypes">Provider types list</param>
        /// <returns>Common Return Code</returns>
        /// <exception cref="CommonException"></exception>
        public CommonReturnCode GetMatchingSmartCardInterfaceProvidersBySmartCardSeries(uint cardSeries, out List<SCardInterfaceProviderType> outProviderTypes)
        {
            // Finds the provider types supported by every association-bearing entry of a numeric
            // card series, that is, the intersection of their per-entry type lists, in the order
            // the types appear on the first entry.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                // tmpProviderTypes collects one pair of UniqueId and distinct types per entry,
                // built as in GetSmartCardInterfaceProvidersByUniqueID. retProviderTypes receives
                // the intersection.
                List<KeyValuePair<string, List<SCardInterfaceProviderType>>> tmpProviderTypes = null;
                List<SCardInterfaceProviderType> retProviderTypes = null;
                List<SCardInterfaceProviderType> tmpTypes = null;
                try
                {
                    List<SCardInfo> scinfolist = null;
                    // The registry's numeric series search provides the entries, and a non-SUCCESS
                    // code from it is rethrown as the result.
                    ret = _scInfoReg.GetSmartCardInfoByCardSeries(cardSeries, out scinfolist);
                    if (ret != CommonReturnCode.SUCCESS)
                    {
                        throw new CommonException("GetSmartCardInfoByCardSeries failed", ret);
                    }
                    // A null list means the series was not found and ends as NOT_FOUND below. An
                    // empty non-null list skips all work and returns SUCCESS with a null output.
                    if (scinfolist != null)
                    {
                        foreach (SCardInfo scinfo in scinfolist)
                        {
                            tmpTypes = null;
                            // Distinct types per entry are gathered in first-seen order, exactly
                            // as in the unique-ID provider listing.
                            foreach (IDllAssociation assoc in scinfo.Associations)
                            {
                                if (tmpTypes == null)
                                {
                                    tmpTypes = new List<SCardInterfaceProviderType>();
                                }
                                if (!tmpTypes.Contains(assoc.ProviderType))
                                {
                                    tmpTypes.Add(assoc.ProviderType);
                                }
                            } //scinfo.Associations loop
                            // Entries without associations add no pair, so they do not narrow the
                            // intersection.
                            if (tmpTypes != null)
                            {
                                if (tmpProviderTypes == null)
                                {
                                    tmpProviderTypes = new List<KeyValuePair<string, List<SCardInterfaceProviderType>>>();
                                }
                                tmpProviderTypes.Add(new KeyValuePair<string, List<SCardInterfaceProviderType>>(scinfo.UniqueId, tmpTypes));
                            }
                        } //scinfolist loop

                        //Now find the common interface provider type among the list of Smart Card Information class objects.
                        if (tmpProviderTypes?.Count > 0)
                        {
                            // The first entry's types are the candidates, so a type missing from
                            // that entry can never appear in the result.
                            for (int typeIdx = 0; typeIdx < tmpProviderTypes[0].Value.Count; typeIdx++)
                            {
                                // Cnt counts the entries that hold the candidate and starts at 1
                                // for the first entry itself.
                                int Cnt = 1;
                                SCardInterfaceProviderType type = SCardInterfaceProviderType.UNKNOWN;
                                if (tmpProviderTypes.Count > 1)
                                {
                                    for (int atrKVPairIdx = 1; atrKVPairIdx < tmpProviderTypes.Count; atrKVPairIdx++)
                                    {
                                        // Each remaining entry's list is searched for the
                                        // candidate, and Cnt rises by one whenever the search
                                        // result is not UNKNOWN. For entries [X, Y] and [Y, Z],
                                        // searching the second list for Y returns Y, so Cnt
                                        // reaches 2.
                                        type = tmpProviderTypes[atrKVPairIdx].Value.Find(X => X == tmpProviderTypes[0].Value[typeIdx]);
                                        if (type != SCardInterfaceProviderType.UNKNOWN)
                                        {
                                            Cnt++;
                                        }
                                    }
                                }
                                else
                                {
                                    // With a single entry, every one of its types is accepted
                                    // directly, so the result equals that entry's distinct types.
                                    type = tmpProviderTypes[0].Value[typeIdx];
                                }

                                // A candidate is kept only when every entry counted it, so with
                                // three entries Cnt must reach 3. For entries [X, Y] and [Y, Z], Y
                                // gives Cnt 2, equal to the entry count, and is added.
                                if (Cnt == tmpProviderTypes.Count)
                                {
                                    if (retProviderTypes == null)
                                    {
                                        retProviderTypes = new List<SCardInterfaceProviderType>();
                                    }
                                    // type holds the value found in the last entry searched, which
                                    // equals the candidate whenever that search matched.
                                    retProviderTypes.Add(type);
                                }
                            } //tmpProviderTypes[0].Value loop
                        }
                    } //if scinfolist != null
                    else
                    {
                        // A null list from a SUCCESS registry call is reported as NOT_FOUND
                        // without throwing, so nothing is logged.
                        ret = CommonReturnCode.NOT_FOUND;
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    // On failure the result is cleared before finally publishes it, so a failed
                    // run never outputs a partial intersection.
                    retProviderTypes = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"PKCS#11 Exception Occurred - {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred - {ex.Message}.";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
                finally
                {
                    outProviderTypes = retProviderTypes;
                }
            } //lock (_guard)

            return ret;
        }

        /// <summary>
        /// Function to set the Preferred Interface Provider type by unique string.
        /// </summary>
        /// <param name="uniqueID">Unique String ID.</param>
        /// <param name="caseInsensitive">Evaluate unique string entry as case insensitive comarison.</param>
        /// <param name="type">Preferred provider type in which to set the smart card or all found card by model string.</param>
        /// <param name="partialMatch">Whether full or just a partial match of the unique string shall be required.</param>
        /// <returns>Common Return Code</returns>
        public CommonReturnCode SetSmartCardPreferredInterfaceProviderByUniqueID(string uniqueID, bool caseInsensitive, SCardInterfaceProviderType type, bool partialMatch = false)
        {
            // Sets the preferred provider type by writing PreferredProviderType directly on the
            // entry objects the information registry returns, rather than asking the registry to
            // do the update as the three-argument overload does.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(uniqueID))
                    {
                        throw new CommonException("Unique ID string is invalid", CommonReturnCode.INVALID_ARG);
                    }
                    // UNKNOWN is refused, so this path cannot clear an entry's preference.
                    if(type == SCardInterfaceProviderType.UNKNOWN)
                    {
                        throw new CommonException("Interface provider type can not be of type unknown", CommonReturnCode.INVALID_ARG);
                    }
                    // With partialMatch, the registry's multi-entry search is used and every entry
                    // it returns is updated. Otherwise the single-entry lookup finds one entry and
                    // only that entry is changed.
                    if (partialMatch)
                    {
                        List<SCardInfo> scinfolist = null;
                        ret = _scInfoReg.GetSmartCardInfoEntriesByUniqueID(uniqueID, caseInsensitive, partialMatch, out scinfolist);
                        if(ret != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException($"GetSmartCardInfoEntriesByUniqueID", ret);
                        }
                        // Entries are updated one at a time, so an exception during the loop
                        // leaves earlier entries already changed. A null list makes the foreach
                        // throw, and the call returns FAIL.
                        foreach(SCardInfo scinfo in scinfolist)
                        {
                            scinfo.PreferredProviderType = type;
                        }
                    }
                    else
                    {
                        SCardInfo scinfo = null;
                        ret = _scInfoReg.GetSmartCardInfoByUniqueID(uniqueID, caseInsensitive, out scinfo);
                        if(ret != CommonReturnCode.SUCCESS)
                        {
                            throw new CommonException($"GetSmartCardInfoByUniqueID", ret);
                        }
                        // A SUCCESS lookup that yields a null entry makes this assignment throw,
                        // which the catch maps to FAIL.
                        scinfo.PreferredProviderType = type;
                    }
                }
                catch (Exception ex)
                {
                    string excepStr = null;
                    if (ex.GetType() == typeof(CommonException))
                    {
                        ret = ((CommonException)ex).returnCode;
                        excepStr = $"PKCS#11 Exception Occurred - {ex.Message}";
                    }
                    else
                    {
                        ret = CommonReturnCode.FAIL;
                        excepStr = $"Exception Occurred - {ex.Message}.";
                    }
                    NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Error($"{excepStr}");
                }
            } //lock (_guard)
            return ret;
        }

        /// <summary>
        /// Function to build smart card information association.
        /// </summary>
        /// <param name="scinfo">Source smart card info entry.</param>
        /// <param name="scInfoAssoc">Output smart card information association.</param>
        /// <returns>Common Return Code</returns>
        protected CommonReturnCode BuildSCardInfoAssociation(SCardInfo scinfo,
            out SmartCardInfoAssociation scInfoAssoc)
        {
            // Joins one information entry with the container registry: every non-null association
            // whose AssociationID equals a container's UniqueName adds that container, and the
            // collected list is wrapped into an association object. It takes no lock itself, and
            // each caller in this class already holds _guard when calling it.
            CommonReturnCode ret = CommonReturnCode.SUCCESS;
            List<SmartCardDLLContainerEntry> dllAssocList = null;
            scInfoAssoc = null;

            try
            {
                // Null input gives INVALID_ARG, while a null Associations collection gets its own
                // code, INVALID_DLL_ASSOCIATION, so callers can tell a malformed entry from a
                // missing one.
                if (scinfo == null)
                {
                    throw new CommonException("Smart Card Information is null", CommonReturnCode.INVALID_ARG);
                }
                if (scinfo.Associations == null)
                {
                    throw new CommonException("DLL Associations invalid", CommonReturnCode.INVALID_DLL_ASSOCIATION);
                }

                // The outer loop runs over the entry's associations and the inner loop over the
                // whole container registry. Work therefore grows with associations times
                // containers, and the list is ordered by association first, then by registry
                // order.
                foreach (IDllAssociation dllEntryAssoc in scinfo.Associations)
                {
                    // Null items in Associations are skipped rather than treated as errors.
                    if (!ReferenceEquals(dllEntryAssoc, null))
                    {
                        foreach (SmartCardDLLContainerEntry cntnrEntry in _scDLLReg)
                        {
                            // Every container whose UniqueName equals the association ID is
                            // collected, so several containers that share one name are all added.
                            if (dllEntryAssoc.AssociationID == cntnrEntry.UniqueName)
                            {
                                if (ReferenceEquals(dllAssocList, null))
                                {
                                    dllAssocList = new List<SmartCardDLLContainerEntry>();
                                }
                                // Contains stops one container object from being added twice when
                                // two associations name it. For example, IDs [A, A] against
                                // containers [A, B] give the list [A].
                                if (!dllAssocList.Contains(cntnrEntry))
                                {
                                    dllAssocList.Add(cntnrEntry);
                                }
                            }
                        } //foreach (SmartCardDLLContainerEntry cntnrEntry in _scDLLReg)
                    } //if (!ReferenceEquals(dllEntryAssoc, null))
                }

                // No matching container at all, including when Associations is empty, fails with
                // NOT_FOUND, so an association is never created with an empty container list.
                if (ReferenceEquals(dllAssocList, null))
                {
                    throw new CommonException("Failed to locate Smart Card DLL Container Entry", CommonReturnCode.NOT_FOUND);
                }

                // Without a factory delegate, the base SmartCardInfoAssociation is constructed
                // directly. With one, the delegate builds the object, which lets a derived
                // association type be returned.
                if (_OnCreateSmartCardInfoAssoc == null)
                {
                    scInfoAssoc = new SmartCardInfoAssociation(scinfo, dllAssocList);
                }
                else
                {
                    ret = _OnCreateSmartCardInfoAssoc(scinfo, dllAssocList, out scInfoAssoc);
                    // A delegate that returns SUCCESS with a null object is reported as
                    // NOT_INITIALIZED, and any other failure code from the delegate is kept as is.
                    if ((ret != CommonReturnCode.SUCCESS) || ReferenceEquals(scInfoAssoc, null))
                    {
                        throw new CommonException("Custom delegate for Smart Card Information Association creation failed", (ret == CommonReturnCode.SUCCESS ? CommonReturnCode.NOT_INITIALIZED : ret));
                    }
                }
            } //try
            catch (Exception ex)
            {
                // Failures are logged here and again by the calling lookup, which rethrows the
                // returned code. One failed build therefore produces at least two log lines with
                // different messages.
                string excepStr = null;
                if (ex.GetType() == typeof(CommonException))
                {
                    ret = ((CommonException)ex).returnCode;
                    excepStr = $"Common Exception Occurred: {ex.Message}";
                }
                else
                {
                    ret = CommonReturnCode.FAIL;
                    excepStr = $"Exception Occurred: {ex.Message}";
                }
                NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error($"{excepStr}");
            } //catch (Exception ex)
            // The method returns SUCCESS only when scInfoAssoc has been assigned a non-null
            // object. Otherwise it returns the code of the step that failed, and scInfoAssoc is
            // null unless the factory delegate assigned an object and then reported failure.
            return ret;
        } //BuildSCardInfoAssociation
    }
}
