using System.Text.RegularExpressions;
using HSUtils;

namespace SmartCardInfo
{
    /// <summary>
    /// A Smart Card interface described by its ATR and interface details.
    /// </summary>
    public class SCardInterface : ICardInterface
    {
        public SCardInterface(string inATRString, string inInterfaceDetails)
        {
            if (string.IsNullOrWhiteSpace(inATRString))
            {
                throw new CommonException("ATR String argument is invalid");
            }

            if (string.IsNullOrWhiteSpace(inInterfaceDetails))
            {
                throw new CommonException("Interface Details argument is invalid");
            }

            byte[] atrByteArray = ConversionUtilities.HexStringToByteArray(Regex.Replace(inATRString.ToUpper(), "[^A-F0-9]", ""));

            if (atrByteArray == null)
            {
                throw new CommonException(SmartCardInfo.ATRSTRTOBYTEARRAYFAILED, CommonReturnCode.FAIL);
            }

            ATRString = inATRString;
            ATRArray = atrByteArray;
            InterfaceDetails = inInterfaceDetails;
        }

        /// <summary>
        /// The ATR string
        /// </summary>
        public string ATRString { get; set; }
        /// <summary>
        /// The ATR array.
        /// </summary>
        public byte[] ATRArray { get; set; }
        /// <summary>
        /// The interface details
        /// </summary>
        public string InterfaceDetails { get; set; }
    }
}
