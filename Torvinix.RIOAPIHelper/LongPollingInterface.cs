/*
 * Defines a plain data holder for one long-polling result: reader and output names, timing values
 * kept as strings, an access-granted flag, and two URIs.
 */
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;

namespace Torvinix.RIOAPIHelper
{
    #region Class : LongPollingResponse

    public class LongPollingResponse
    {
        public string readerInterface { get; set; }
        public string outputLabel { get; set; }
        public string startTime { get; set; }
        public string duration { get; set; }
        public string readerLabel { get; set; }
        public string outputInterface { get; set; }
        /// <summary>
        /// A second start-time string, kept apart from startTime; nothing here ties the two
        /// together.
        /// </summary>
        public string startTime_1 { get; set; }
        public string outputAction { get; set; }
        /// <summary>
        /// Defaults to false when never set, so an unfilled response reads as not granted.
        /// </summary>
        public bool isAccessGranted { get; set; }
        public string longPollingUri { get; set; }
        public string hangupUri { get; set; }
    }

    #endregion
}
