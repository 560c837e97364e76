using System;
using System.Collections.Concurrent;

namespace Torvinix.ModelHelper.Models
{
    public class CachedTorvinixDevice
    {
        #region Public properties

        public Guid torvinixGuid { get; set; }       
        public string name { get; set; }
        public uint deviceId { get; set; }
        /// <summary>
        /// Communication Service Guid for cloudlink device
        ///  Channel Guid for RS485 device 
        /// </summary>
        public Guid ownerGuid { get; set; }      
        /// <summary>
        /// There is no initializer, so this stays null until assigned.
        /// DeviceConfiguration.CreateDefault returns an empty instance.
        /// </summary>
        public DeviceConfiguration deviceConfiguration { get; set; }
        #endregion
    }
}
