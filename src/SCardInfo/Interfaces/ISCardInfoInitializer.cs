/*
 * Declares the settable fields used to build a card description before it is checked and copied
 * into SCardInfo. Some names differ from ISCardInfo: CardSeriesDesc, HasSerial and Manfacturer
 * feed CardSeriesDescription, HasSerialRange and Manufacturer, and no numeric card series is set
 * here.
 */
using System;
using System.Collections.Generic;
using SmartCardAccessProviders;
using SCardCategories;

namespace SmartCardInfo
{
    internal interface ISCardInfoInitializer
    {
        SCardInterfaceProviderType PreferredProviderType { get; set; }
        List<IDllAssociation> Associations { get; set; }
        ICardInterfaces CardInterfaces { get; set; }       
        SCardFeatures CardFeatures { get; set; }
        string CardSeriesDesc { get; set; }
        string CardSeriesString { get; set; }
        bool HasSerial { get; set; }
        string Manfacturer { get; set; }
        string SerialEnd { get; set; }
        string SerialStart { get; set; }
        string UniqueId { get; set; }
        SCardCategories.SCardCategory Category { get; set; }
        Boolean HasCustomInformation { get; set; }
        Object CustomInformation { get; set; }
    }
}
