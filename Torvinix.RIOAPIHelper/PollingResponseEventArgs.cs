/*
 * Event data pairing a unit Guid with a long-polling response.
 */
using System;

namespace Torvinix.RIOAPIHelper
{
    public class PollingResponseEventArgs : EventArgs
    {
        public Guid cloudLinkUnitGuid;
        public LongPollingResponse pollingResp;
    }
}
