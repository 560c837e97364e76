/*
 * A door id and a schedule id held as strings, compared without regard to case and joined for
 * ToString.
 */
using System;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceAccessLevelDoorSchedule
    {
        public string doorID { get; set; }
        public string scheduleID { get; set; }  // GUID

        public bool CompareData(DeviceAccessLevelDoorSchedule other)
        {
            if (other == null)
            {
                return false;
            }
            // Both ids must be non-null on both sides, because ToUpper is called on each of them.
            return this.doorID.ToUpper().Equals(other.doorID.ToUpper()) && this.scheduleID.ToUpper().Equals(other.scheduleID.ToUpper());
        }

        public override string ToString()
        {
            return doorID.ToString() + scheduleID.ToString();
        }
    }
}
