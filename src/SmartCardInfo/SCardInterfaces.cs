using System.Collections.Generic;


namespace SmartCardInfo
{
    /// <summary>
    /// Smart Card information for all the card interfaces available:
    /// 
    /// Example: CCID, USB-CCID, serial, etc.
    ///
    /// </summary>
    public class SCardInterfaces : ICardInterfaces
    {
        public SCardInterfaces()
        {
            Interfaces = null;
        }

        public SCardInterfaces(List<ICardInterface> interfaces)
        {
            Interfaces = interfaces;
        }

        /// <summary>
        /// A list of interfaces (only one is allowed per ATR and details).
        /// </summary>
        public List<ICardInterface> Interfaces { get; set; }
    }
}
