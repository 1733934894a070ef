/*
 * Declares the read-only description of a smart card type and the parts it is built from: card
 * interfaces with ATR data, DLL associations per provider type, and applet definitions with key
 * sizes and key container counts. ISCardInfo exposes these as getters, leaving only the preferred
 * provider type and the custom information settable.
 */
using HSUtils;
using SmartCardAccessProviders;
using SCardCategories;
using System;
using System.Collections.Generic;

namespace SmartCardInfo
{
    /// <summary>
    /// Each value equals the key length in bits, so supported sizes combine with bitwise OR; 1024
    /// and 2048 together give 0xC00.
    /// </summary>
    [Flags]
    public enum KeySizes
    {
        /// <summary>
        /// Zero has no StringValue and means no size is known.
        /// </summary>
        Unknown    = 0x00000,
        [StringValue("KeySize 1024bit")]
        KeySize1024 = 0x00400,
        [StringValue("KeySize 2048bit")]
        KeySize2048 = 0x00800,
        [StringValue("KeySize 4096bit")]
        KeySize4096 = 0x01000

    }
    public interface IDllAssociation
    {
        string AssociationID { get; set; }
        SmartCardAccessProviders.SCardInterfaceProviderType ProviderType { get; set; }
    }
    public interface ICardInterface
    {
        string ATRString { get; set; }
        byte[] ATRArray { get; set; }
        string InterfaceDetails { get; set; }
    }
    public interface ICardInterfaces
    {
        List<ICardInterface> Interfaces { get; set; }
    }
    public interface IAppletInfo
    {
        int ID { get; }
        String Name { get; }
        KeySizes SupportedKeySizes { get; }
        int MaxKeyContainers { get; }
        int AvailableKeyContainers { get; }

    }

    public interface ISupportedApplets
    {
        List<IAppletInfo> Applets { get; set; }
    }

    public interface ISCardFeatures
    {
        List<ISupportedApplets> AvailableAppletDefinitions { get; set; }
        /// <summary>
        /// Holds the applet set in use, kept separate from the list of all available sets.
        /// </summary>
        ISupportedApplets ActiveAppletDefinition { get; set; }    
    }

    public interface ISCardInfo
    {
        List<IDllAssociation> Associations { get; }
        SmartCardAccessProviders.SCardInterfaceProviderType PreferredProviderType { get; set; }
        ICardInterfaces CardInterfaces { get; }
        ISCardFeatures CardFeatures { get; }
        UInt32 CardSeries { get; }
        string CardSeriesDescription { get; }
        string CardSeriesString { get; }
        bool HasSerialRange { get; }
        string Manufacturer { get; }
        string SerialEnd { get; }
        string SerialStart { get; }
        string UniqueId { get; }
        SCardCategories.SCardCategory Category { get; }
        Boolean HasCustomInformation { get; set; }
        Object CustomInformation { get; set; }

    }

}
