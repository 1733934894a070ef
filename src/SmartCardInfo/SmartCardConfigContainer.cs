namespace SmartCardInfo
{
    /// <summary>
    /// Internal class to smart card configuring host to keep track of resource and active smart card processing modules.
    /// </summary>
    public class SmartCardConfigContainer
    {
        public object tag;                             //Some generic tagging mechanism to help identify smart cards with.
        public SCardInfo smartCardInfo;                //Smart Card Info for a particular smart card.
        public SmartCardDLLEntry activeSmartCardProcessor; //Reference to what has been detected to be actively processing that smart card for configuration.
    }
}
