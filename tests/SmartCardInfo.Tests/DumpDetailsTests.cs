/*
 * Checks the text that DumpDetails writes for a card, for the whole DLL container registry and for
 * one DLL entry, by looking for expected lines in it. It also checks the answer to a null
 * argument. Each dump method returns a CommonReturnCode and hands its text out through an out
 * parameter.
 */
using HSUtils;
using SmartCardAccessProviders;
using SmartCardInfo;
using Xunit;

namespace SmartCardInfo.Tests
{
    public class DumpDetailsTests
    {
        [Fact]
        public void WritesACardItsContainersAndADLLEntry()
        {
            SmartCardRegistry registry = Fixtures.Registry();
            // Looking up the first fixture card by ATR for PKCS11 yields both the card and its
            // PKCS11 DLL entry, and the three dumps below use them.
            Assert.Equal(CommonReturnCode.OK, registry.GetSmartCardDLLEntryByATR(Fixtures.PivAtr, SCardInterfaceProviderType.PKCS11, out SCardInfo info, out SmartCardDLLEntry entry));

            Assert.Equal(CommonReturnCode.OK, DumpDetails.DumpSCardInfoToString(info, out string text));
            Assert.Contains("Category:                PIVCIV\n", text);
            Assert.Contains("Unique ID:               ACME-PIV-7000\n", text);
            Assert.Contains("ATR:     " + Fixtures.PivAtr + "\n", text);
            Assert.Contains("Card Series:             7000\n", text);
            Assert.Contains("Applet Definition [2]\n", text);
            Assert.Contains("Name:            GIDS\n", text);
            Assert.Contains("        Key Sizes:       KeySize 1024bit, KeySize 2048bit\n", text);
            Assert.Contains("ACME.Alt (Middleware)\n", text);

            Assert.Equal(CommonReturnCode.OK, DumpDetails.DumpSmartCardDLLContainerEntryToString(registry.SCardDLLEntryReg, out text));
            // The third container from Fixtures.Containers follows a "[3]" line, so the containers
            // are numbered from 1. Only PKCS11 entries carry the slot setting that the next line
            // looks for.
            Assert.Contains("[3]\nUnique Name: Contoso.Config\n", text);
            Assert.Contains("Argument: 'slot' | Value: '0'\n", text);

            Assert.Equal(CommonReturnCode.OK, DumpDetails.DumpSmartCardDLLEntryToString(entry, out text));
            Assert.Contains("Provider Type:           PKCS11\n", text);
            Assert.Contains("DLL Path:                ACME.Config.PKCS11.dll\n", text);
            Assert.Contains("Agrument: 'slot' | Value: 0\n", text);
        }

        [Fact]
        public void RefusesANullArgument()
        {
            // On a null card the out text is set to an empty string, not left null.
            Assert.Equal(CommonReturnCode.ARG_INVALID, DumpDetails.DumpSCardInfoToString(null, out string text));
            Assert.Equal(string.Empty, text);
            Assert.Equal(CommonReturnCode.ARG_INVALID, DumpDetails.DumpSmartCardDLLEntry(null));
        }
    }
}
