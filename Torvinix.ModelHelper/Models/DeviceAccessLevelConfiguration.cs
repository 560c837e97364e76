/*
 * An access level as held on a device: an id, a name and door-schedule pairs. Levels are compared
 * without regard to the id or to the order of the pairs.
 */
using System;
using System.Linq;
using System.Text;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceAccessLevelConfiguration
    {
        public uint accessLevelId { get; set; }
        public string name { get; set; }
        public DeviceAccessLevelDoorSchedule[] doorSchedules { get; set; }

        public bool CompareData(DeviceAccessLevelConfiguration other)
        {
            if (other == null)
            {
                return false;
            }
            if (this.doorSchedules == null && other.doorSchedules != null)
            {
                return false;
            }
            if (this.doorSchedules != null && other.doorSchedules == null)
            {
                return false;
            }
            // The name check is case-insensitive and needs both names non-null. A mismatch leaves
            // the flag false while the array checks still run.
            bool _doorSchedulesCompareStatus = this.name.ToUpper().Equals(other.name.ToUpper());
            if (this.doorSchedules != null && other.doorSchedules != null)
            {
                // Equal lengths plus a match for each pair here ignores order. With two pairs
                // each, (d1,s1),(d2,s2) equals (d2,s2),(d1,s1).
                if (this.doorSchedules.Length != other.doorSchedules.Length)
                {
                    return false;
                }
                for (int i = 0; i < this.doorSchedules.Length; i++)
                {
                    if (!other.doorSchedules.Where(x => x.CompareData(this.doorSchedules[i])).Any())
                    {
                        _doorSchedulesCompareStatus = false;
                        break;
                    }
                }
            }
            return _doorSchedulesCompareStatus;
        }
        /// <summary>
        /// Joins the name and each pair's string with no separators; the id is not included.
        /// </summary>
        public override string ToString()
        {
            StringBuilder _accessLevelString = new StringBuilder();
            _accessLevelString.Append(name.ToString());

            if (doorSchedules != null)
            {
                foreach (var _doorSchedule in doorSchedules)
                {
                    _accessLevelString.Append(_doorSchedule.ToString());
                }
            }

            return _accessLevelString.ToString();
        }
    }
}
