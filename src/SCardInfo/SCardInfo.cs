/*
 * Turns an SCardInfoInitializer into a card description whose properties are fixed once built,
 * except the preferred provider type and the custom information. The constructor rejects bad input
 * first, then copies each field and derives the numeric card series from its string form.
 * Reference values such as the association list and the interfaces are shared with the
 * initializer, not copied.
 */
using HSUtils;
using NLog;
using System;
using System.Collections.Generic;
using SmartCardAccessProviders;
using SCardCategories;

namespace SmartCardInfo
{
    public class SCardInfo : ISCardInfo
    {

        public SCardInfo(SCardInfoInitializer info)
        {
            // Each check throws CommonException with NG, in this order: null initializer, UNKNOWN
            // category, blank or whitespace unique ID, null interfaces; all other fields may stay
            // null.
            if (info == null)
            {
                throw new CommonException("Smart Card Information Initializer argument is invalid", CommonReturnCode.NG);

            }
            if (info.Category == SCardCategory.UNKNOWN)
            {
                throw new CommonException("Smart Card Information Initializer contains an invalid Category", CommonReturnCode.NG);

            }
            if (string.IsNullOrWhiteSpace(info.UniqueId))
            {
                throw new CommonException("Smart Card Information Initializer contains an invalid Unique ID", CommonReturnCode.NG);
            }
            if (info.CardInterfaces == null)
            {
                throw new CommonException("Smart Card Information Initializer contains no smart card interfaces", CommonReturnCode.NG);
            }
            UniqueId = info.UniqueId;
            Category = info.Category;
            Associations = info.Associations;
            PreferredProviderType = info.PreferredProviderType;            
            CardInterfaces = info.CardInterfaces;
            Manufacturer = info.Manfacturer;
            CardSeriesString = info.CardSeriesString;
            CardSeriesDescription = info.CardSeriesDesc;
            CardFeatures = info.CardFeatures;
            SerialStart = info.SerialStart;
            SerialEnd = info.SerialEnd;
            HasSerialRange = info.HasSerial;
            HasCustomInformation = info.HasCustomInformation;
            CustomInformation = info.CustomInformation;
            // A series string that Convert.ToUInt32 cannot parse, such as "abc" or "-1", is logged
            // as a warning with the unique ID and gives 0; a null string also gives 0 without a
            // warning, while "42" gives 42.
            try
            {
                CardSeries = Convert.ToUInt32(info.CardSeriesString);
            }
            catch (Exception)
            {
                var logger = LogManager.GetCurrentClassLogger();
                logger?.Warn(String.Format(SmartCardInfo.CARDSERIESCONVERTFAILED, info.UniqueId));
                CardSeries = 0;
            }

        }
        public SCardCategory Category { get; }
        public string UniqueId { get; }

        /// <summary>
        /// This is the only property read and written under the _guard lock, so each read and write
        /// after construction is serialized with the others.
        /// </summary>
        public SmartCardAccessProviders.SCardInterfaceProviderType PreferredProviderType
        {
            get {
                lock (_guard)
                {
                    return _preferedProviderType;
                }

            }
            set {
                lock (_guard)
                {
                    _preferedProviderType = value;
                }

            }

        }
        public List<IDllAssociation> Associations { get; }
        public ICardInterfaces CardInterfaces { get; }
        public Boolean HasSerialRange { get; }
        public String SerialStart { get; }
        public String SerialEnd { get; }

        public string Manufacturer { get; }
        public string CardType { get; }
        public string CardSeriesString { get; }
        public uint CardSeries { get; }
        public string CardSeriesDescription { get; }
        public ISCardFeatures CardFeatures { get; }
        private SmartCardAccessProviders.SCardInterfaceProviderType _preferedProviderType;

        /// <summary>
        /// Protected so that derived classes can lock the same object as the PreferredProviderType
        /// accessors.
        /// </summary>
        protected object _guard = new object();

        public Boolean HasCustomInformation { get; set; }
        public Object CustomInformation { get; set; }
    }

}
