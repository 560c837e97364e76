namespace Torvinix.SDKHelper
{
    /// <summary>
    /// The access-control system the devices are set up for (card layout and Wiegand formats)
    /// </summary>
    public enum IntegrationClients
    {
        NEXTAGE = 0,
        GENETEC = 1,
        /// <summary>
        /// Same value as GENETEC, so ToString on 1 may yield either name.
        /// </summary>
        Genetec = GENETEC,
        INGEM = 2,
        Axis = 3
    }
}
