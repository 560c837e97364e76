/*
 * Models an access level as synced by id: a name and the door and schedule pairs it opens.
 * Equality leaves Id out and compares the name and the door schedules through
 * ModelValues.SameItems, so two levels count as equal by content alone.
 */
using System;

namespace TorvinixDeviceSyncer.Models
{
    public class DeviceAccessLevel : IdSyncable
    {
        public DeviceAccessLevel(uint id) : base(id)
        {
            this.Name = string.Empty;
            // Starts as an empty array, so Equals and ToString are not handed a null list by
            // default.
            this.DoorSchedules = Array.Empty<DoorSchedule>();
        }

        public string Name { get; set; }

        public DoorSchedule[] DoorSchedules { get; set; }

        public override bool Equals(object obj)
        {
            // Comparing exact types means a subclass instance is never equal to a
            // DeviceAccessLevel.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var deviceAccessLevel = (DeviceAccessLevel)obj;

            return this.Name == deviceAccessLevel.Name &&
                ModelValues.SameItems(this.DoorSchedules, deviceAccessLevel.DoorSchedules);
        }

        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            // Hashes the name only, so equal levels always share a hash even though the door
            // schedules are not in it.
            return (this.Name ?? string.Empty).GetHashCode();
        }

        public override string ToString()
        {
            return $"Access Level ID: {this.Id}, Name: {this.Name}, Door Schedules: {ModelValues.Join(this.DoorSchedules)}";
        }
    }

    /// <summary>A door opened by an access level during a schedule.</summary>
    public class DoorSchedule
    {
        public uint DoorId { get; set; }

        public uint ScheduleId { get; set; }

        public override bool Equals(object obj)
        {
            // Two pairs are equal only when both the door and the schedule match.
            return obj is DoorSchedule doorSchedule && this.DoorId == doorSchedule.DoorId && this.ScheduleId == doorSchedule.ScheduleId;
        }

        public override int GetHashCode()
        {
            // XOR is symmetric, so door 3 on schedule 5 hashes like door 5 on schedule 3; this
            // only causes a collision.
            return this.DoorId.GetHashCode() ^ this.ScheduleId.GetHashCode();
        }

        public override string ToString()
        {
            return $"door {this.DoorId} on schedule {this.ScheduleId}";
        }
    }
}
