/*
 * Describes smart cards and their access options: a registry of card information entries searched
 * by unique ID, manufacturer, card series or ATR; containers of provider-keyed library entries;
 * applet and feature descriptions; and a resource lookup for two message strings. Each registry
 * Get method checks its argument, runs a List search and hands the match back through an out
 * parameter. Any exception becomes a CommonReturnCode plus an NLog error. Each Set method calls
 * the matching Get under the same lock and writes PreferredProviderType onto what it found.
 * Callers must check the return code before using an out value, which is null or UNKNOWN on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartCardInfo {
    /// <summary>
    /// Pairs a provider type with an association ID. The constructor checks both values, and
    /// afterwards they are read or replaced under one private lock.
    /// </summary>
    public class DllAssociation : IDllAssociation {
        protected string _associationID;
        protected SmartCardAccessProviders.SCardInterfaceProviderType _providerType;

        /// <summary>
        /// Both properties share this lock, so a single read never sees a half-written value. It
        /// does not tie two reads together: another thread may set ProviderType between a read of
        /// AssociationID and a read of ProviderType.
        /// </summary>
        protected object _guard = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public DllAssociation (
            SmartCardAccessProviders.SCardInterfaceProviderType inProvType,
            string inAssociationID)
        {
            // UNKNOWN is the only provider value rejected here; any other enum member is accepted.
            if (inProvType == SmartCardAccessProviders.SCardInterfaceProviderType.UNKNOWN)
            {
                throw new HSUtils.CommonException("Smart Card Interface Provider type is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }
            // Null, empty and whitespace-only IDs such as "  " are all refused with
            // ARGUMENTINVALID.
            if (string.IsNullOrWhiteSpace(inAssociationID))
            {
                throw new HSUtils.CommonException("The Association ID is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }

            // Assigned through the properties so the lock is taken. The setters do not repeat the
            // checks above, so later assignments can still store UNKNOWN or a blank ID.
            ProviderType = inProvType;
            AssociationID = inAssociationID;
        }

        public string AssociationID
        {
            get
            {
                lock (_guard)
                {
                    return _associationID;
                }
            }
            set
            {
                lock (_guard)
                {
                    _associationID = value;
                }
            }
        }

        public SmartCardAccessProviders.SCardInterfaceProviderType ProviderType
        {
            get
            {
                lock (_guard)
                {
                    return _providerType;
                }
            }
            set
            {
                lock (_guard)
                {
                    _providerType = value;
                }
            }
        }
    }

    // A collection of smart card information entries. 
    public class SCardInfoRegistry : List<SCardInfo>
    {
        /// <summary>
        /// Every lookup and Set method below takes this lock. Monitor locks are re-entrant, so a
        /// Set method that calls a Get method while holding it does not block itself. Inherited
        /// List members such as Add, Remove or the indexer do not take this lock.
        /// </summary>
        protected object _guard = new object();

        public SCardInfoRegistry() { }
        public SCardInfoRegistry(List<SCardInfo> sinfos) : base(sinfos) { }

        /// <summary>
        /// Returns the first entry, in list order, whose UniqueId equals uid, so with duplicate IDs
        /// only the earliest is found. On failure outSCInfo is null and the code is
        /// ARGUMENTINVALID, NOTFOUND or EXCEPTION.
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByUniqueID(string uid, bool caseInsensitive, out SCardInfo outSCInfo)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;

            lock (_guard)
            {
                try
                {
                    // Null and "" are refused, but a whitespace string such as " " is searched for
                    // like any other value.
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new HSUtils.CommonException("Unique ID argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    // Case-insensitive mode uppercases both sides with the current culture, so
                    // "ab12" matches "AB12". In that mode an entry with a null UniqueId makes
                    // ToUpper throw, and the whole call returns EXCEPTION. Case-sensitive mode
                    // compares such an entry as not equal.
                    scInfo = Find(s => { 
                        if (caseInsensitive ? s.UniqueId.ToUpper() == uid.ToUpper() : s.UniqueId == uid) { return true; }
                        return false;
                    });

                    // List.Find returns null when no element matches, and this check turns that
                    // into NOTFOUND.
                    if (scInfo == null)
                    {
                        throw new HSUtils.CommonException("Failed to find a Smart Card information entry with a Unique ID of " + uid, HSUtils.CommonReturnCode.NOTFOUND);
                    }
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfo = null;

                    // The test is for the exact type, so an exception class derived from
                    // CommonException takes the else branch and reports EXCEPTION instead of its
                    // own return code.
                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    // The error is logged and swallowed here; the caller learns of the failure
                    // only through the returned code.
                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
                finally
                {
                    // The finally block assigns the out parameter on every path, including after
                    // the catch has reset scInfo to null.
                    outSCInfo = scInfo;
                }
            }

            return rc;
        }

        /// <summary>
        /// Like the single-entry lookup, but returns every matching entry in list order and can
        /// also match on a substring.
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoEntriesByUniqueID(string uid, bool caseInsensitive, bool partialMatch, out List<SCardInfo> outSCInfo)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;

            lock (_guard)
            {
                try
                {
                    if (string.IsNullOrEmpty(uid))
                    {
                        throw new HSUtils.CommonException("Unique ID argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    scInfos = FindAll(s => {
                        // With partialMatch set, the argument only has to appear inside the ID.
                        // For example, uid "12" matches "A123" and "X12" but not "1-2"; with
                        // caseInsensitive also set, "ab" matches "xAB9".
                        if (partialMatch)
                        {
                            if (caseInsensitive ? s.UniqueId.ToUpper().Contains(uid.ToUpper()) : s.UniqueId.Contains(uid)) { return true; }
                        }
                        else
                        {
                            if (caseInsensitive ? s.UniqueId.ToUpper() == uid.ToUpper() : s.UniqueId == uid) { return true; }
                        }
                        return false; 
                    });

                    // FindAll returns an empty list, not null, when nothing matches. The empty
                    // result becomes NOTFOUND, so a caller never gets OK together with an empty
                    // list.
                    if ((scInfos == null) || (scInfos.Count == 0))
                    {
                        throw new HSUtils.CommonException("Failed to find any Smart Card information with Unique ID of " + uid, HSUtils.CommonReturnCode.NOTFOUND);
                    }
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfos = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
                finally
                {
                    outSCInfo = scInfos;
                }
            }
            return rc;
        }

        /// <summary>
        /// Goes through the single-result lookup, so with duplicate IDs only the first matching
        /// entry has its preferred provider changed.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardInfoPreferredInterfaceProviderByUniqueID(string uid, bool caseInsensitive, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;
            lock (_guard)
            {

                try
                {
                    // The inner call logs its own failure, so a failed lookup is logged twice. Its
                    // code is rethrown so the catch below reports the same value, such as
                    // NOTFOUND.
                    rc = GetSmartCardInfoByUniqueID(uid, caseInsensitive, out scInfo);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByUniqueID failed", rc);
                    }

                    // Entries are reference objects held in this list, so the write changes the
                    // stored entry itself.
                    scInfo.PreferredProviderType = preferredProviderType;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns a list of SC information entries that are supported by the target manufacturer
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByManufacturer(string manufacturer, bool caseInsensitive, out List<SCardInfo> outSCInfos)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> foundCards = null;
            // This method has no finally block, so the out value is cleared first; only the
            // success path at the end of the try assigns it.
            outSCInfos = null;
            lock (_guard)
            {

                try
                {
                    if (string.IsNullOrEmpty(manufacturer))
                    {
                        throw new HSUtils.CommonException("Manufacturer argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    foundCards = FindAll(s => {
                        if (caseInsensitive)
                        {
                            // On a null entry, s?. makes the whole expression null, which never
                            // equals the uppercased argument, so the entry is skipped. A non-null
                            // entry with a null Manufacturer throws on ToUpper in this branch and
                            // the call returns EXCEPTION.
                            if (s?.Manufacturer.ToUpper() == manufacturer.ToUpper()) { return true; }
                        }
                        else {
                            if (s?.Manufacturer == manufacturer) { return true; }
                        }
                        return false; 
                    });

                    if ((foundCards == null) || (foundCards.Count == 0))
                    {
                        throw new HSUtils.CommonException("Failed to find Smart Card information with Manufacturer name '" + manufacturer + "'", HSUtils.CommonReturnCode.NOTFOUND);
                    }

                    outSCInfos = foundCards;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    foundCards = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Every entry of the given manufacturer is updated. If three entries match, all three get
        /// the new type. If none match, nothing changes and NOTFOUND is returned.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardInfoPreferredInterfaceProviderByManufacturer(string manufacturer, bool caseInsensitive, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            lock (_guard)
            {

                try
                {
                    rc = GetSmartCardInfoByManufacturer(manufacturer, caseInsensitive, out scInfos);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByManufacturer failed", rc);
                    }

                    // The lookup guarantees at least one element here, because an empty result was
                    // already turned into NOTFOUND.
                    foreach (SCardInfo e in scInfos)
                    {
                        e.PreferredProviderType = preferredProviderType;
                    }
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns a list of SC information entries that match the target card series name
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByCardSeries(string cardSeriesString, out List<SCardInfo> outSCInfos)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            outSCInfos = null;
            lock (_guard)
            {

                try
                {
                    if (string.IsNullOrEmpty(cardSeriesString))
                    {
                        throw new HSUtils.CommonException("Card Series argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    // Exact, case-sensitive comparison with no trimming or parsing, so "0042" does
                    // not match "42" here, unlike the uint overload.
                    scInfos = FindAll(s => {
                        if (s?.CardSeriesString == cardSeriesString) { return true; }
                        return false; 
                    });

                    if ((scInfos == null) || (scInfos.Count == 0))
                    {
                        throw new HSUtils.CommonException("Failed to find Smart Card information with Card Series of '" + cardSeriesString + "'", HSUtils.CommonReturnCode.NOTFOUND);
                    }

                    outSCInfos = scInfos;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfos = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Applies the new provider type to all entries whose series string equals the argument
        /// exactly.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardInfoPreferredInterfaceProviderByCardSeries(string cardSeriesString, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            lock (_guard)
            {

                try
                {
                    rc = GetSmartCardInfoByCardSeries(cardSeriesString, out scInfos);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByCardSeries failed", rc);
                    }

                    foreach (SCardInfo e in scInfos)
                    {
                        e.PreferredProviderType = preferredProviderType;
                    }
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns a list of SC information entries that match the target card series value
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByCardSeries(uint cardSeries, out List<SCardInfo> outSCInfos)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            outSCInfos = null;
            lock (_guard)
            {

                // There is no argument check, because every uint value, including 0, is a valid
                // search key.
                try
                {
                    scInfos = FindAll(s => {
                        try
                        {
                            // Each stored series string is parsed with Convert.ToUInt32, so "0042"
                            // and "42" both match cardSeries 42. "A1", or "4294967296" (one past
                            // the uint range), throws inside the predicate; the empty catch treats
                            // it as a non-match, so one unparsable entry does not stop the search.
                            if (Convert.ToUInt32(s?.CardSeriesString) == cardSeries) { return true; }
                        }
                        catch (Exception)
                        {   
                        }
                        return false; 
                    });

                    if ((scInfos == null) || (scInfos.Count == 0))
                    {
                        throw new HSUtils.CommonException(String.Format("Failed to find Smart Card information with Card Series of '{0}'", cardSeries), HSUtils.CommonReturnCode.NOTFOUND);
                    }

                    outSCInfos = scInfos;

                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfos = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Reports the preferred provider of the first entry with that series. Later entries with
        /// the same series may hold other values and are ignored. UNKNOWN is handed back whenever
        /// the code is not OK.
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoPreferredInterfaceProviderByCardSeries(uint cardSeries, out SmartCardAccessProviders.SCardInterfaceProviderType outPreferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            SmartCardAccessProviders.SCardInterfaceProviderType retProvType = SmartCardAccessProviders.SCardInterfaceProviderType.UNKNOWN;

            lock (_guard)
            {

                try
                {

                    rc = GetSmartCardInfoByCardSeries(cardSeries, out scInfos);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByCardSeries failed", rc);
                    }

                    // Index 0 exists here because the lookup returns NOTFOUND for an empty result.
                    retProvType = scInfos[0].PreferredProviderType;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
                finally
                {
                    outPreferredProviderType = retProvType;
                }
            }
            return rc;
        }

        /// <summary>
        /// Numeric counterpart of the string setter. Every entry whose series string parses to
        /// cardSeries is updated, including ones written with leading zeros.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardInfoPreferredInterfaceProviderByCardSeries(uint cardSeries, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            List<SCardInfo> scInfos = null;
            lock (_guard)
            {

                try
                {
                    rc = GetSmartCardInfoByCardSeries(cardSeries, out scInfos);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByCardSeries failed", rc);
                    }

                    foreach (SCardInfo e in scInfos)
                    {
                        e.PreferredProviderType = preferredProviderType;
                    }
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns a Smart Card information entry that matches the target ATR
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByATR(string ATRstr, out SCardInfo outSCInfo)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;
            string tmpStr = null;
            outSCInfo = null;
            lock (_guard)
            {

                try
                {
                    if (string.IsNullOrEmpty(ATRstr))
                    {
                        throw new HSUtils.CommonException("ATR string argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    // The requested ATR is uppercased and every character that is not a hex digit
                    // is dropped, so "3b 8f:80" becomes "3B8F80". Each stored ATRString is
                    // normalized the same way before comparing, so spacing, separators and letter
                    // case do not affect the match.
                    tmpStr = System.Text.RegularExpressions.Regex.Replace(ATRstr.ToUpper(), "[^A-F0-9]", "");

                    scInfo = Find(s => { 
                        // An entry matches when any one of its interfaces carries the ATR; the
                        // first such entry in list order is returned. Null interfaces and null ATR
                        // strings are skipped. An entry whose CardInterfaces or Interfaces is null
                        // throws, and the call returns EXCEPTION.
                        if (s.CardInterfaces.Interfaces.Find(i => { if ((i?.ATRString != null) && (System.Text.RegularExpressions.Regex.Replace(i.ATRString.ToUpper(), "[^A-F0-9]", "") == tmpStr)) { return true; } return false; }) != null) { return true; }
                        return false; 
                    });

                    if (scInfo == null)
                    {
                        throw new HSUtils.CommonException("Failed to find Smart Card information with ATR of " + ATRstr, HSUtils.CommonReturnCode.NOTFOUND);
                    }

                    outSCInfo = scInfo;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfo = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Sets the preferred provider on the single entry found by the normalized string ATR.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardInfoPreferredInterfaceProviderByATR(string ATRstr, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;
            lock (_guard)
            {

                try
                {
                    rc = GetSmartCardInfoByATR(ATRstr, out scInfo);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByByATR failed", rc);
                    }

                    scInfo.PreferredProviderType = preferredProviderType;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns a Smart Card information entry that matches the target ATR
        /// </summary>
        public HSUtils.CommonReturnCode GetSmartCardInfoByATR(byte[] bATR, out SCardInfo outSCInfo)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;
            outSCInfo = null;
            lock (_guard)
            {

                try
                {
                    // Only null is refused. An empty array is searched for and matches only an
                    // interface whose ATRArray is also empty.
                    if (bATR == null)
                    {
                        throw new HSUtils.CommonException("ATR array argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
                    }

                    scInfo = Find(s => { 
                        // Raw bytes are compared with SequenceEqual, which needs the same length
                        // and byte order, with no normalization. A null ATRArray makes ?. yield
                        // null, and "== true" then treats it as a non-match.
                        if (s.CardInterfaces.Interfaces.Find(i => { if ((i != null) && (i.ATRArray?.SequenceEqual(bATR) == true)) { return true; } return false; }) != null) { return true; }
                        return false; 
                    });

                    if (scInfo == null)
                    {
                        // BitConverter.ToString renders the bytes as dash-separated hex, for
                        // example {0x3B, 0x8F} becomes "3B-8F".
                        throw new HSUtils.CommonException("Failed to find Smart Card information with ATR of '" + BitConverter.ToString(bATR) + "'", HSUtils.CommonReturnCode.NOTFOUND);
                    }

                    outSCInfo = scInfo;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    scInfo = null;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }

        /// <summary>
        /// Byte-array counterpart of the ATR setter; it changes only the first entry whose
        /// interface bytes equal bATR exactly.
        /// </summary>
        public HSUtils.CommonReturnCode SetSmartCardPreferredInterfaceProviderByATR(byte[] bATR, SmartCardAccessProviders.SCardInterfaceProviderType preferredProviderType)
        {
            HSUtils.CommonReturnCode rc = HSUtils.CommonReturnCode.OK;
            SCardInfo scInfo = null;

            lock (_guard)
            {

                try
                {
                    rc = GetSmartCardInfoByATR(bATR, out scInfo);
                    if (rc != HSUtils.CommonReturnCode.OK)
                    {
                        throw new HSUtils.CommonException("GetSmartCardInfoByByATR failed", rc);
                    }

                    scInfo.PreferredProviderType = preferredProviderType;
                }
                catch (Exception exc)
                {
                    string msg = string.Empty;

                    if (exc.GetType() == typeof(HSUtils.CommonException))
                    {
                        rc = (exc as HSUtils.CommonException).returnCode;
                        msg = "Common Exception Occurred: " + exc.Message;

                    }
                    else
                    {
                        rc = HSUtils.CommonReturnCode.EXCEPTION;
                        msg = "Exception Occurred: " + exc.Message;
                    }

                    NLog.LogManager.GetCurrentClassLogger()?.Error(msg);
                }
            }
            return rc;
        }
    }

    /// <summary>
    /// A list of library containers that can also be looked up by each container's unique name.
    /// </summary>
    public class SmartCardDLLEntryRegistry : List<SmartCardDLLContainerEntry>, ISmartCardDLLEntryRegistry
    {
        public SmartCardDLLEntryRegistry() { }
        public SmartCardDLLEntryRegistry(List<SmartCardDLLContainerEntry> dllEnts) : base(dllEnts) { }

        public SmartCardDLLContainerEntry this[string uniqueName]
        {
            get
            {
                // Exact, case-sensitive match returning the first container with that name. It
                // returns null, not an exception, when none matches, and a null element in the
                // list throws.
                return Find(s => { if (s.UniqueName == uniqueName) { return true; } return false; });
            }
        }
    }
    /// <summary>
    /// Groups library entries under one unique name and lets callers pick an entry by position or
    /// by provider type.
    /// </summary>
    public class SmartCardDLLContainerEntry : ISmartCardDLLContainerEntry
    {
        public SmartCardDLLEntry this[int index]
        {
            get
            {
                // Checks only the upper bound. With three entries, index 3 fails 3 > 2 and throws
                // IndexOutOfRangeException, and an empty list gives Count - 1 = -1, so index 0
                // throws too. A negative index passes this test and is left to the List indexer,
                // which throws ArgumentOutOfRangeException.
                if (SmartCardDLLEntries == null || index > (SmartCardDLLEntries?.Count - 1))
                {
                    throw new IndexOutOfRangeException();
                }
                return SmartCardDLLEntries?[index];
            }
        }
        public SmartCardDLLEntry this[SmartCardAccessProviders.SCardInterfaceProviderType pType]
        {
            get
            {
                if (SmartCardDLLEntries == null)
                {
                    throw new IndexOutOfRangeException();
                }

                // Returns the first non-null entry with the requested provider type, or null when
                // none has it. A missing list throws IndexOutOfRangeException even though no index
                // is involved.
                return SmartCardDLLEntries.Find(ent => { if (ent == null) { return false; } if (ent.ProviderType == pType) { return true; } return false; });
            }
        }

        public string UniqueName { get; set; }

        public List<SmartCardDLLEntry> SmartCardDLLEntries { get; set; }


        /// <summary>
        /// Reports 0 instead of throwing when SmartCardDLLEntries is null, unlike the two indexers.
        /// </summary>
        public int Count
        {
            get
            {
                int retCount = 0;
                if (SmartCardDLLEntries != null)
                {
                    retCount = SmartCardDLLEntries.Count;
                }
                return retCount;
            }
        }
    }

    /// <summary>
    /// Holds one provider's library details. No checks are made, so any property may be null,
    /// including the back-reference to its container.
    /// </summary>
    public class SmartCardDLLEntry : ISmartCardDLLEntry
    {
        public ISmartCardDLLContainerEntry ParentContainer { get; set; }
        public SmartCardAccessProviders.SCardInterfaceProviderType ProviderType { get; set; }
        public string ClassName { get; set; }
        public string UniqueID { get; set; }
        public string DLLPath { get; set; }
        public Dictionary<string, string> Settings { get; set; }
        public object Tag { get; set; }
    }

    /// <summary>
    /// Gives typed, culture-aware access to two message strings stored in the assembly's
    /// "SmartCardInfo.SmartCardInfo" resources.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class SmartCardInfo
    {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal SmartCardInfo()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // The manager is created on first use, not under a lock. Two threads arriving
                // together may each build one, and the later assignment is the one kept.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SmartCardInfo.SmartCardInfo", typeof(SmartCardInfo).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                // Null until set. ResourceManager.GetString treats a null culture as the current
                // UI culture.
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string ATRSTRTOBYTEARRAYFAILED
        {
            get
            {
                // GetString returns null if the resource set has no entry under this key.
                return ResourceManager.GetString("ATRSTRTOBYTEARRAYFAILED", resourceCulture);
            }
        }

        internal static string CARDSERIESCONVERTFAILED
        {
            get
            {
                return ResourceManager.GetString("CARDSERIESCONVERTFAILED", resourceCulture);
            }
        }
    }
    /// <summary>
    /// Describes an applet's identity, key sizes and key container counts. Values are checked once
    /// in the constructor and cannot change afterwards.
    /// </summary>
    public class SCardApplet : IAppletInfo
    {
        protected int _availKeyCont;

        public SCardApplet(
            int tID,
            string tName,
            KeySizes tKeySizes,
            int tMaxKeyCont,
            int tAvailKeyConts
            )
        {
            // The checks run in this order and the first failure wins. ID 0 and an available count
            // of 0 are accepted, but a maximum of 0 is not.
            if (tID < 0)
            {
                throw new HSUtils.CommonException("Applet ID is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }
            if (string.IsNullOrEmpty(tName))
            {
                throw new HSUtils.CommonException("Applet Name argument is invalid", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }
            if (tMaxKeyCont <= 0)
            {
                throw new HSUtils.CommonException("Maximum Key Container Count must be greater than 0", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }
            if (tAvailKeyConts < 0)
            {
                throw new HSUtils.CommonException("Available Key Container Count must be greater than or equal to 0", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }
            // For example, maximum 4 with available 5 is refused with INVALIDDATA. Available -1
            // never gets this far, because the earlier check reports ARGUMENTINVALID.
            if (tAvailKeyConts > tMaxKeyCont)
            {
                throw new HSUtils.CommonException("Available Key Container Count is greater than Maximum Key Container Count", HSUtils.CommonReturnCode.INVALIDDATA);
            }
            if (tKeySizes == KeySizes.Unknown)
            {
                throw new HSUtils.CommonException("Key Size not defined or unsupported", HSUtils.CommonReturnCode.ARGUMENTINVALID);
            }

            // The properties are get-only, so these constructor assignments are the only way the
            // values are set.
            ID = tID;
            Name = tName;
            SupportedKeySizes = tKeySizes;
            MaxKeyContainers = tMaxKeyCont;
            AvailableKeyContainers = tAvailKeyConts;
        }

        public int ID { get; }
        public string Name { get; }
        public KeySizes SupportedKeySizes { get; }
        public int MaxKeyContainers { get; }
        public int AvailableKeyContainers { get; }
    }

    /// <summary>
    /// Holds the applet definitions a card offers and the one currently active. Both start null
    /// until assigned.
    /// </summary>
    public class SCardFeatures : ISCardFeatures
    {
        protected List<ISupportedApplets> _availableAppletDefinitions;
        protected ISupportedApplets _activeAppletDefinition;

        protected object _guard = new object();


        public SCardFeatures()
        {

        }

        /// <summary>
        /// The lock guards only the swap of the list reference. The list a caller gets back can
        /// still be changed without it, and other threads' changes to it are not locked either.
        /// </summary>
        public List<ISupportedApplets> AvailableAppletDefinitions
        {
            get
            {
                lock (_guard)
                {
                    return _availableAppletDefinitions;
                }
            }
            set
            {
                lock (_guard)
                {
                    _availableAppletDefinitions = value;
                }
            }
        }

        /// <summary>
        /// Nothing ties this value to AvailableAppletDefinitions, so the active definition may be
        /// one that is not in that list.
        /// </summary>
        public ISupportedApplets ActiveAppletDefinition
        {
            get
            {
                lock (_guard)
                {
                    return _activeAppletDefinition;
                }
            }
            set
            {
                lock (_guard)
                {
                    _activeAppletDefinition = value;
                }
            }
        }
    }
}
