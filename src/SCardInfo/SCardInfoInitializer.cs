/*
 * Mutable holder that callers fill in before passing it to the SCardInfo constructor. Its defaults
 * leave Category at UNKNOWN, UniqueId null and CardInterfaces null, and that constructor rejects
 * each of these, so all three must be set first. The serial bounds start as empty strings rather
 * than null, and HasSerial starts false.
 */
using HSUtils;
using SmartCardAccessProviders;
using SCardCategories;
using System;
using System.Collections.Generic;
namespace SmartCardInfo
{
    public class SCardInfoInitializer : ISCardInfoInitializer
    {
        public SCardInfoInitializer()
        {
            PreferredProviderType = SCardInterfaceProviderType.UNKNOWN;
            Associations = null;
            CardFeatures = null;
            CardSeriesDesc = null;
            CardSeriesString = null;
            HasSerial = false;
            Manfacturer = null;
            SerialEnd = string.Empty;
            SerialStart = string.Empty;
            UniqueId = null;
            Category = SCardCategory.UNKNOWN;
            HasCustomInformation = false;
            CustomInformation = null;        
        }
        public SCardInterfaceProviderType PreferredProviderType { get; set; }
        public List<IDllAssociation> Associations { get; set; }
        public ICardInterfaces CardInterfaces { get; set; }
        /// <summary>
        /// Typed as the concrete SCardFeatures, though SCardInfo exposes it through ISCardFeatures.
        /// </summary>
        public SCardFeatures CardFeatures { get; set; }
        public string CardSeriesDesc { get; set; }
        public string CardSeriesString { get; set; }
        public bool HasSerial { get; set; }
        public string Manfacturer { get; set; }
        public string SerialEnd { get; set; }
        public string SerialStart { get; set; }
        public string UniqueId { get; set; }
        public SCardCategory Category { get; set; }
        public bool HasCustomInformation { get; set; }
        public Object CustomInformation { get; set; }
    }
}
