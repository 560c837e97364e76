using System.Collections.Generic;
using Genetec.Sdk;
using System;

namespace Torvinix.ModelHelper.Models
{
    public class CachedDevice
    {

        #region Public properties
        /// <summary>
        /// Inhibitor Name based on Inputs
        /// </summary>
        public string name { get; set; } = string.Empty;

        /// <summary>
        /// Device physical name or IP
        /// </summary>
        public string physicalname { get; set; } = string.Empty;
        /// <summary>
        /// BiometricChannelGroup Device Type
        /// </summary>
        public CachedDeviceContactType contacttype { get; set; }

        /// <summary>
        /// Relay Outputs Collections
        /// </summary>
        public List<Guid> accesspoints { get; } = new List<Guid>();

        /// <summary>
        /// The accesspoints list is not compared. The names default to empty strings, but if null
        /// is assigned, Equals throws.
        /// </summary>
        public bool CompareData(CachedDevice other)
        {
            if (other == null)
            {
                return false;
            }
            return this.name.Equals(other.name) &&
                   this.physicalname.Equals(other.physicalname) &&
                   this.contacttype == other.contacttype;
        }

        #endregion
    }
}
