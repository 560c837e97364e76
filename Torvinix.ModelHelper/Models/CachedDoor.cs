/*
 * Cached snapshot of a door: its inside and outside sides, lists of attached hardware Guids,
 * timing values and flags. The comparisons check the scalar settings and both sides, but not the
 * hardware lists.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class CachedDoor
    {
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// Both sides start as empty objects, so CompareData can call into them unless a caller
        /// sets one to null.
        /// </summary>
        public CachedDoorSide inside { get; set; } = new CachedDoorSide();
        public CachedDoorSide outside { get; set; } = new CachedDoorSide();
        public List<Guid> doorlock { get; } = new List<Guid>();
        public List<Guid> doorsensor { get; } = new List<Guid>();
        public List<Guid> doorrex { get; } = new List<Guid>();
        public List<Guid> manualstation { get; } = new List<Guid>();
        public List<Guid> locksensor { get; } = new List<Guid>();
        public List<Guid> buzzer { get; } = new List<Guid>();
        public uint relockdelay { get; set; }
        public uint standardentrytime { get; set; }
        public uint standardgranttime { get; set; }
        public bool relockonclose { get; set; }
        public bool unlockonrex { get; set; }
        public int permissionlevel { get; set; }
        public bool isDoorHeldActive { get; set; }
        public UInt32 doorHeldTriggerTime { get; set; }

        /// <summary>
        /// The name is compared case-sensitively. The six Guid lists are skipped, so adding only a
        /// lock or sensor still compares equal.
        /// </summary>
        public bool CompareData(CachedDoor other)
        {
            if (other == null)
            {
                return false;
            }
            return this.name.Equals(other.name) &&
              this.inside.CompareData(other.inside) &&
              this.outside.CompareData(other.outside) &&
              this.relockdelay == other.relockdelay && 
              this.standardentrytime == other.standardentrytime &&
              this.standardgranttime == other.standardgranttime &&
              this.relockonclose == other.relockonclose &&
              this.unlockonrex == other.unlockonrex &&
              this.permissionlevel == other.permissionlevel &&
              this.isDoorHeldActive == other.isDoorHeldActive &&
              this.doorHeldTriggerTime == other.doorHeldTriggerTime;
        }

    }

    public class CachedDoorSide
    {
        public Guid reader { get; set; } = Guid.Empty;
        public Guid entrySensor { get; set; } = Guid.Empty;
        public Guid rex { get; set; } = Guid.Empty;

        /// <summary>
        /// A side matches when its reader, entrySensor and rex Guids are equal. Guid.Empty counts
        /// as a value, so two unset sides match.
        /// </summary>
        public bool CompareData(CachedDoorSide other)
        {
            if (other == null)
            {
                return false;
            }
            return this.reader == other.reader &&
                   this.entrySensor == other.entrySensor &&
                   this.rex == other.rex;
        }
    }

}
