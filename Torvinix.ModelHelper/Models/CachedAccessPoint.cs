/*
 * Cached snapshot of an access point with its door, device and access rule Guids.
 */
using Genetec.Sdk;
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class CachedAccessPoint
    {
        public string name { get; set; } = string.Empty;
        public AccessPointType accessPointType { get; set; }     
        public List<Guid> accessrules { get; } = new List<Guid>();
        public Guid door { get; set; } = Guid.Empty;               
        public Guid device { get; set; } = Guid.Empty;               

        /// <summary>
        /// A null other gives false. Otherwise it compares the name case-sensitively, then door,
        /// device and type. The accessrules list is not compared, so points that differ only in
        /// their rules still match.
        /// </summary>
        public bool CompareData(CachedAccessPoint other)
        {
            if (other == null)
            {
                return false;
            }
            return this.name.Equals(other.name) &&
                   this.door == other.door &&
                   this.device == other.device &&
                   this.accessPointType == other.accessPointType;
        }

    }
}
