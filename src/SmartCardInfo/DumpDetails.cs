/*
 * Builds readable text dumps of smart card information, lists of DLL container entries and single
 * DLL entries, and reports the outcome as a CommonReturnCode instead of throwing. Each Dump method
 * is a thin wrapper: it calls its ToString counterpart and writes the text to the console only
 * when the code is OK. Each ToString method builds its text by string concatenation inside a try
 * block. A null argument is raised as a CommonException with ARG_INVALID, and every exception is
 * caught, logged through NLog and mapped to a return code. The finally block always hands back the
 * text built so far.
 */
using System;
using System.Collections.Generic;
using HSUtils;

namespace SmartCardInfo
{
    /// <summary>
    /// Expressive class for dumping the SCardInfo class contents and internals.
    /// 
    /// These dump functions are for developers.
    /// </summary>
    public static class DumpDetails
    {
        /// <summary>
        /// On failure nothing is printed; the error has already been logged by
        /// DumpSCardInfoToString, so the caller only sees the returned code.
        /// </summary>
        public static CommonReturnCode DumpSCardInfo(ISCardInfo scInfo)
        {
            string writeMessage = String.Empty;

            // The empty initial value is always replaced, because the out parameter is assigned in
            // the callee's finally block.
            CommonReturnCode returnCode = DumpSCardInfoToString(scInfo, out writeMessage);

            if(returnCode == CommonReturnCode.OK)
            {
                Console.WriteLine(writeMessage);
            }

            return returnCode;
        }

        public static CommonReturnCode DumpSCardInfoToString(ISCardInfo scInfo, out string outSCardInfoString)
        {
            // The result starts as OK, and only the catch block below can change it.
            CommonReturnCode result = CommonReturnCode.OK;
            string writeMessage = String.Empty;

            try
            {
                // Throwing here, rather than returning early, sends the null case through the
                // shared catch, which yields ARG_INVALID and an empty output string.
                if (scInfo == null)
                {
                    throw new CommonException("Smart Card Infomation argument is invalid", CommonReturnCode.ARG_INVALID);
                }

                writeMessage += "[Smart Card Information]\n";

                // Category goes through String.Format, so its text is whatever its ToString
                // produces.
                writeMessage += String.Format("Category:                {0}\n", scInfo.Category);
                writeMessage += "Unique ID:               " + scInfo.UniqueId + "\n";
                writeMessage += "Card Interfaces:\n";
                writeMessage += "    Available Card Interfaces:\n";

                // CardInterfaces and its Interfaces list are read without null checks. If either
                // is null, the exception lands in the catch as GENERAL_EXCEPTION, and the output
                // ends after the "Available Card Interfaces:" heading. Interfaces are numbered
                // from one, so the first prints as "Card Interface [1]".
                for (int index = 0; index < scInfo.CardInterfaces.Interfaces.Count; index++)
                {
                    writeMessage += String.Format("        Card Interface [{0}]:\n", index + 1);

                    writeMessage += "            ATR:     " + scInfo.CardInterfaces.Interfaces[index].ATRString + "\n";
                    writeMessage += "            Details: " + scInfo.CardInterfaces.Interfaces[index].InterfaceDetails + "\n";
                }

                writeMessage += "Manufacturer:            " + scInfo.Manufacturer + "\n";
                writeMessage += "Card Series:             " + scInfo.CardSeriesString + "\n";
                writeMessage += "Card Series Description: " + scInfo.CardSeriesDescription + "\n";
                writeMessage = writeMessage + "Card Features:\n";

                // The full list of definitions is printed only when there are two or more. With
                // one or none, this section is skipped, and only the active definition below
                // appears.
                if (scInfo.CardFeatures.AvailableAppletDefinitions.Count > 1)
                {
                    writeMessage = writeMessage + "    Available Applet Definitions:\n";

                    for (int defIndex = 0;
                        defIndex < scInfo.CardFeatures.AvailableAppletDefinitions.Count;
                        defIndex++)
                    {
                        // Definitions are numbered from one, but the applets inside them are
                        // numbered from zero. For example, the first definition's first applet
                        // prints as "[1]" followed by "Applet(0)".
                        writeMessage += String.Format("        Applet Definition [{0}]\n", defIndex + 1);

                        for (int appletIndex = 0;
                            appletIndex < scInfo.CardFeatures.AvailableAppletDefinitions[defIndex].Applets.Count;
                            appletIndex++)
                        {
                            IAppletInfo applet = scInfo.CardFeatures.AvailableAppletDefinitions[defIndex].Applets[appletIndex];

                            writeMessage += String.Format("                Applet({0})\n", appletIndex);
                            writeMessage += String.Format("                ID:              {0}\n", applet.ID);
                            writeMessage += "                Name:            " + applet.Name + "\n";
                            writeMessage += String.Format("                Max Containers:  {0}\n", applet.MaxKeyContainers);
                            // The key-size collection is turned into a single line of text by
                            // Utilities.enumerationToString.
                            writeMessage += "                Key Sizes:       " + Utilities.enumerationToString(applet.SupportedKeySizes) + "\n";
                        }
                    }
                }

                // The active definition is printed every time, whether or not the list above
                // appeared. ActiveAppletDefinition and its Applets must be non-null, or the
                // exception ends the dump in the catch.
                writeMessage += "    Active Applet Definitions:\n";

                for (int appletIndex = 0; appletIndex < scInfo.CardFeatures.ActiveAppletDefinition.Applets.Count; appletIndex++)
                {
                    IAppletInfo activedefinition = scInfo.CardFeatures.ActiveAppletDefinition.Applets[appletIndex];

                    writeMessage += String.Format("        Applet({0})\n", appletIndex);
                    writeMessage += String.Format("        ID:              {0}\n", activedefinition.ID);
                    writeMessage += "        Name:            " + activedefinition.Name + "\n";
                    writeMessage += String.Format("        Max Containers:  {0}\n", activedefinition.MaxKeyContainers);
                    writeMessage += "        Key Sizes:       " + Utilities.enumerationToString(activedefinition.SupportedKeySizes) + "\n";
                }

                // With a range, the start and end values are printed on separate indented lines,
                // start first.
                if (scInfo.HasSerialRange)
                {
                    writeMessage += "Serial Range:\n";
                    writeMessage += "                         " + scInfo.SerialStart + "\n";
                    writeMessage += "                         " + scInfo.SerialEnd + "\n";
                }
                else
                {
                    writeMessage = writeMessage + "No Serial Range.";
                    writeMessage += "\n";
                }

                if (scInfo.HasCustomInformation)
                {
                    writeMessage += "Custom Information present:\n";
                    // The runtime type is compared exactly: only a string is printed as text, and
                    // any other object shows just its full type name. If HasCustomInformation is
                    // true while CustomInformation is null, GetType throws, and the dump ends with
                    // GENERAL_EXCEPTION.
                    if (scInfo.CustomInformation.GetType() == typeof(string))
                    {
                        writeMessage += "    " + (string)scInfo.CustomInformation + "\n";
                    }
                    else
                    {
                        writeMessage += "    Object instance of type '" + scInfo.CustomInformation.GetType().FullName + "' present.\n";
                    }
                }
                else
                {
                    writeMessage += "No Custom Information\n";
                }

                writeMessage += String.Format("Preferred Provider Type: {0}\n", scInfo.PreferredProviderType);

                // A null list prints "No Driver Associations." without a trailing newline. An
                // empty list prints only the "Associations:" heading.
                if(scInfo.Associations != null)
                {
                    writeMessage += "Associations:\n";

                    foreach(var association in scInfo.Associations)
                    {
                        // Each association prints as its ID followed by its provider type in
                        // parentheses.
                        writeMessage += String.Format("                         {0} ({1})\n", association.AssociationID, association.ProviderType);
                    }
                }
                else
                {
                    writeMessage += "No Driver Associations.";
                }
            }
            catch (Exception ex)
            {
                string errorMessage = null;

                // The exact type test means a subclass of CommonException takes the general branch
                // and is reported as GENERAL_EXCEPTION, not with its own code.
                if (ex.GetType() == typeof(CommonException))
                {
                    result = (ex as CommonException).returnCode;

                    errorMessage = "Common Exception Occurred: " + ex.Message;
                }
                else
                {
                    if (result == CommonReturnCode.OK)
                    {
                        result = CommonReturnCode.GENERAL_EXCEPTION;
                    }

                    errorMessage = "Exception Occurred: " + ex.Message + ".";
                }

                // The null-conditional call skips logging if no logger is returned.
                NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }
            finally
            {
                // This runs on every path, so a failure partway through still returns the partial
                // text. For example, if the second card interface throws, the caller still
                // receives the header and the first interface.
                outSCardInfoString = writeMessage;
            }

            return result;
        }

        /// <summary>
        /// Same pattern as DumpSCardInfo: the text is printed only when the conversion reports OK.
        /// </summary>
        public static CommonReturnCode DumpSmartCardDLLContainerEntry(List<SmartCardDLLContainerEntry> scDLLContEntsReg)
        {
            string writeMessage = String.Empty;
            
            CommonReturnCode returnCode = DumpSmartCardDLLContainerEntryToString(scDLLContEntsReg, out writeMessage);

            if (returnCode == CommonReturnCode.OK)
            {
                Console.WriteLine(writeMessage);
            }

            return returnCode;
        }

        public static CommonReturnCode DumpSmartCardDLLContainerEntryToString(List<SmartCardDLLContainerEntry> scDLLContEntsReg, out string outSmartCardDLLContainerEntryString)
        {
            CommonReturnCode result = CommonReturnCode.OK;
            string writeMessage = String.Empty;

            try
            {
                // A null list is rejected, but an empty list is valid and produces an empty string
                // with OK.
                if (scDLLContEntsReg == null)
                {
                    throw new CommonException("Smart Card DLL Entry argument is invalid", CommonReturnCode.ARG_INVALID);
                }

                // The counter is incremented before it is printed, so containers are numbered from
                // one: "[1]", "[2]", and so on.
                int index = 0;

                foreach (var DLLContainerEntry in scDLLContEntsReg)
                {
                    index++;

                    writeMessage += String.Format("[{0}]\n", index);

                    writeMessage += "Unique Name: " + DLLContainerEntry.UniqueName + "\n";
                    writeMessage += "Smart Card DLL Entries:\n";

                    // SmartCardDLLEntries is iterated without a null check. A null collection ends
                    // the dump in the catch with GENERAL_EXCEPTION, after this container's heading
                    // lines.
                    foreach (var DLLEntry in DLLContainerEntry.SmartCardDLLEntries)
                    {
                        writeMessage += "    [Smart Card DLL Entry]\n";

                        writeMessage += String.Format("    Provider Type:           {0}\n", DLLEntry.ProviderType);
                        writeMessage += "    Unique ID:               " + DLLEntry.UniqueID + "\n";
                        writeMessage += "    DLL Path:                " + DLLEntry.DLLPath + "\n";
                        writeMessage += "    Class Name:              " + DLLEntry.ClassName + "\n";

                        // A null Settings collection and an empty one are treated alike, and both
                        // print the "No specific DLL Settings." line.
                        if (DLLEntry.Settings != null && DLLEntry.Settings.Count > 0)
                        {
                            writeMessage += "    Settings:\n";

                            foreach (var dllSetting in DLLEntry.Settings)
                            {
                                // In this container listing, both the key and the value are
                                // wrapped in single quotes.
                                writeMessage += "        Argument: '" + dllSetting.Key + "' | Value: '" + dllSetting.Value + "'\n";
                            }
                        }
                        else
                        {
                            writeMessage += "    No specific DLL Settings.\n";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMessage = null;

                // The same exact-type mapping as in DumpSCardInfoToString applies: only a plain
                // CommonException keeps its own return code.
                if (ex.GetType() == typeof(CommonException))
                {
                    result = (ex as CommonException).returnCode;

                    errorMessage = "Common Exception Occurred: " + ex.Message;
                }
                else
                {
                    if (result == CommonReturnCode.OK)
                    {
                        result = CommonReturnCode.GENERAL_EXCEPTION;
                    }

                    errorMessage = "Exception Occurred: " + ex.Message + ".";
                }

                NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }
            finally
            {
                // The out string is assigned here on every path, including after an exception, so
                // partial output for earlier containers is kept.
                outSmartCardDLLContainerEntryString = writeMessage;
            }

            return result;
        }

        /// <summary>
        /// Dumps a Smart Card DLL Entry.
        /// </summary>
        /// <param name="scDllEntry">ISmartCardDLLEntry where the dump should occur to.</param>
        /// <returns>Returns CommonReturnCode.OK if successful.</returns>
        public static CommonReturnCode DumpSmartCardDLLEntry(ISmartCardDLLEntry scDllEntry)
        {
            string writeMessage = String.Empty;

            // The out parameter always receives the built text, even on failure, but it is printed
            // only when the code is OK.
            CommonReturnCode returnCode = DumpSmartCardDLLEntryToString(scDllEntry, out writeMessage);

            if(returnCode == CommonReturnCode.OK)
            {
                Console.WriteLine(writeMessage);
            }

            return returnCode;
        }

        /// <summary>
        /// Dumps a Smart Card DLL Entry.
        /// </summary>
        /// <param name="scDllEntry">SmartCardDLLEntry where the dump should occur to.</param>
        /// <param name="outSmartCardDLLString">The smart card DLL string.</param>
        /// <returns>Returns CommonReturnCode.OK if successful.</returns>
        public static CommonReturnCode DumpSmartCardDLLEntryToString(ISmartCardDLLEntry scDllEntry, out string outSmartCardDLLString)
        {
            CommonReturnCode result = CommonReturnCode.OK;
            string writeMessage = String.Empty;

            try
            {
                // Throwing here routes a null entry through the catch, giving ARG_INVALID and an
                // empty string.
                if (scDllEntry == null)
                {
                    throw new CommonException("Smart Card DLL Entry argument is invalid", CommonReturnCode.ARG_INVALID);
                }

                // Unlike the container listing, these lines have no indentation, because this dump
                // describes a single entry.
                writeMessage += "[Smart Card DLL Entry]\n";

                writeMessage += String.Format("Provider Type:           {0}\n", scDllEntry.ProviderType);
                writeMessage += "Unique ID:               " + scDllEntry.UniqueID + "\n";
                writeMessage += "DLL Path:                " + scDllEntry.DLLPath + "\n";
                writeMessage += "Class Name:              " + scDllEntry.ClassName + "\n";

                // As in the container listing, a null or empty Settings collection leads to the
                // "No specific DLL Settings." line.
                if (scDllEntry.Settings != null && scDllEntry.Settings.Count > 0)
                {
                    writeMessage += "DLL Settings:\n";

                    foreach (var arg in scDllEntry.Settings)
                    {
                        // Only the key is quoted here; the value is appended bare, unlike the
                        // quoted value in the container listing.
                        writeMessage += "    Agrument: '" + arg.Key + "' | Value: " + arg.Value + "\n";
                    }
                }
                else
                {
                    writeMessage += "No specific DLL Settings.\n";
                }
            }
            catch (Exception ex)
            {
                string errorMessage = null;

                // Only an exception whose exact type is CommonException keeps its own code;
                // anything else becomes GENERAL_EXCEPTION.
                if (ex.GetType() == typeof(CommonException))
                {
                    result = (ex as CommonException).returnCode;

                    errorMessage = "Common Exception Occurred: " + ex.Message;
                }
                else
                {
                    if (result == CommonReturnCode.OK)
                    {
                        result = CommonReturnCode.GENERAL_EXCEPTION;
                    }

                    errorMessage = "Exception Occurred: " + ex.Message + ".";
                }

                // The error is logged here rather than rethrown, so callers learn of the failure
                // only through the returned code.
                NLog.LogManager.GetCurrentClassLogger()?.Error(errorMessage);
            }
            finally
            {
                // The text is handed back on every path, so the caller gets whatever was built
                // before any exception.
                outSmartCardDLLString = writeMessage;
            }

            return result;
        }
    }
}
