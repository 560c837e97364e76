/*
 * Event data pairing a unit Guid with its cloud-link connection state.
 */
using System;

namespace Torvinix.RIOAPIHelper
{
    public class CloudLinkConnectionEventArgs : EventArgs
    {
        public Guid cloudLinkUnitGuid;
        public bool cloudLinkConnected;
    }
}
