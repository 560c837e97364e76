/*
 * An access group as held on a device: an id, a name, access levels and floor numbers. The
 * comparison ignores the id and ignores order inside both arrays. ToString concatenates the parts.
 */
using System;
using System.Linq;
using System.Text;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceAccessGroupConfiguration
    {
        public uint accessGroupId { get; set; }
        public string name { get; set; }
        public DeviceAccessLevelConfiguration[] accessLevels { get; set; }
        public uint[] floorLevels { get; set; }

        public bool CompareData(DeviceAccessGroupConfiguration other)
        {
            if (other == null)
            {
                return false;
            }
            // Names are compared case-insensitively through ToUpper, and both must be non-null. A
            // name mismatch does not return at once: the flag starts false, and the later checks
            // can only keep it false or return false.
            bool _accessLevelsCompareStatus = this.name.ToUpper().Equals(other.name.ToUpper());

            if (this.accessLevels == null && other.accessLevels != null)
            {
                return false;
            }
            if (this.accessLevels != null && other.accessLevels == null)
            {
                return false;
            }
            if (this.accessLevels != null && other.accessLevels != null)
            {
                // Equal lengths plus "each of mine has a match in yours" stand in for set
                // equality. Repeats are not counted, so levels A,A against A,B pass.
                if (this.accessLevels.Length != other.accessLevels.Length)
                {
                    return false;
                }
                for (int i = 0; i < this.accessLevels.Length; i++)
                {
                    if (!other.accessLevels.Where(x => x.CompareData(this.accessLevels[i])).Any())
                    {
                        _accessLevelsCompareStatus = false;
                        break;
                    }
                }
            }
            if (this.floorLevels == null && other.floorLevels != null)
            {
                return false;
            }
            if (this.floorLevels != null && other.floorLevels == null)
            {
                return false;
            }
            if (this.floorLevels != null && other.floorLevels != null)
            {
                if (this.floorLevels.Length != other.floorLevels.Length)
                {
                    return false;
                }
                // Floors follow the same rule: with two floors each, 3,5 matches 5,3.
                for (int i = 0; i < this.floorLevels.Length; i++)
                {
                    if (!other.floorLevels.Where(x => x == this.floorLevels[i]).Any())
                    {
                        _accessLevelsCompareStatus = false;
                        break;
                    }
                }
            }
            return _accessLevelsCompareStatus;
        }

        /// <summary>
        /// Joins the name, each level's string and each floor number with no separators, and leaves
        /// out accessGroupId. For example, name "G" with no levels and floors 1 and 23 gives
        /// "G123".
        /// </summary>
        public override string ToString()
        {
            StringBuilder _accessGroupString = new StringBuilder();
            _accessGroupString.Append(name);

            if (accessLevels != null)
            {
                foreach (var _level in accessLevels)
                {
                    _accessGroupString.Append(_level.ToString());
                }
            }
            if (floorLevels != null)
            {
                foreach (var _floor in floorLevels)
                {
                    _accessGroupString.Append(_floor.ToString());
                }
            }

            return _accessGroupString.ToString();
        }
    }
}
