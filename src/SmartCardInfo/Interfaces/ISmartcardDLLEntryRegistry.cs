/*
 * Declares a two-level lookup of DLL entries: the registry finds a container by unique name, and
 * each container finds its entries by position or by provider type. Every entry points back to its
 * container and carries a class name, DLL path, string settings and an untyped tag.
 */
using SmartCardAccessProviders;
using System;
using System.Collections.Generic;

namespace SmartCardInfo
{
    public interface ISmartCardDLLContainerEntry
    {
        string UniqueName { get; set; }
        List<SmartCardDLLEntry> SmartCardDLLEntries { get; set; }

        SmartCardDLLEntry this[int index] { get; }
        SmartCardDLLEntry this[SCardInterfaceProviderType pType] { get; }
        int Count { get; }
    }
    public interface ISmartCardDLLEntry
    {
        ISmartCardDLLContainerEntry ParentContainer { get; set; }
        SCardInterfaceProviderType ProviderType { get; set; }
        String ClassName { get; set; }
        String UniqueID { get; set; }
        String DLLPath { get; set; }
        Dictionary<String, String> Settings { get; set; }
        object Tag { get; set; }
    }
    
    public interface ISmartCardDLLEntryRegistry
    {
        SmartCardDLLContainerEntry this[String uniqueName] { get;}
    }
}
