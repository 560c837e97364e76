/*
 * Cached snapshot of an access rule with its member, access point and schedule Guids.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class CachedAccessRule
    {
        public string name { get; set; } = string.Empty;
        public List<Guid> cardholders { get; } = new List<Guid>();
        public List<Guid> cardholdergroups { get; } = new List<Guid>();
        public List<Guid> accesspoints { get; } = new List<Guid>();
        public bool isdenyingrule { get; set; }
        public Guid schedule { get; set; } = Guid.Empty;

        /// <summary>
        /// A null other gives false. Only the name, deny flag and schedule are compared, so changes
        /// to the three Guid lists alone still return true.
        /// </summary>
        public bool CompareData(CachedAccessRule other)
        {
            if (other == null)
            {
                return false;
            }
            return this.name.Equals(other.name) &&
                   this.isdenyingrule == other.isdenyingrule &&
                   this.schedule == other.schedule;
        }
    }
}
