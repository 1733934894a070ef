using System.Collections.Generic;


namespace SmartCardInfo
{
    /// <summary>
    /// Smart Card informational class with the list of applets supported.
    /// </summary>
    public class SCardAssociatedApplets : ISupportedApplets
    {
        protected List<IAppletInfo> _applets = null;
        protected object _guard = new object();

        /// <summary>
        /// Properties/Getter of all associated applets for this particular instance of SCardInfo.
        /// </summary>
        public List<IAppletInfo> Applets
        {
            get
            {
                lock (_guard)
                {
                    return _applets;
                }
            }

            set
            {
                lock (_guard)
                {
                    _applets = value;
                }
            }
        }
    }
}
