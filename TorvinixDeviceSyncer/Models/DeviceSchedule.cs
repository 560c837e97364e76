/*
 * Models a device schedule as a name, a daily flag and a union that holds a weekly or a daily list
 * of days, where each day is a list of time periods. Every class overrides Equals with value
 * equality down the whole tree, so a schedule read from a device can be compared with the one to
 * sync. ModelValues.SameItems compares the arrays item by item, in order, with null standing for
 * empty. Hash codes use only scalar fields or lengths, which equal objects always share, so they
 * stay consistent with Equals. ToString renders the same tree for logging.
 */
using System;

namespace TorvinixDeviceSyncer.Models
{
    /// <summary>
    /// Equals never compares the Id passed to the base, so two schedules match on content alone.
    /// </summary>
    public class DeviceSchedule : IdSyncable
    {
        public DeviceSchedule(uint id) : base(id)
        {
            this.Name = string.Empty;
        }

        public string Name { get; set; }

        public bool IsDaily { get; set; }

        public ScheduleUnion ScheduleUnion { get; set; }

        public override bool Equals(object obj)
        {
            // The exact type check runs first, so an instance of a subclass never equals a
            // DeviceSchedule; the ReferenceEquals test after it is only a shortcut.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var deviceSchedule = (DeviceSchedule)obj;

            // The static object.Equals counts two null unions as equal and otherwise calls
            // ScheduleUnion.Equals.
            return this.Name == deviceSchedule.Name &&
                this.IsDaily == deviceSchedule.IsDaily &&
                Equals(this.ScheduleUnion, deviceSchedule.ScheduleUnion);
        }

        /// <summary>
        /// Sends the Syncable comparison through the object override, so both paths give the same
        /// answer.
        /// </summary>
        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            // ScheduleUnion is left out of the hash, so schedules that differ only in their days
            // collide, which is still consistent with Equals.
            return (this.Name ?? string.Empty).GetHashCode() ^ this.IsDaily.GetHashCode();
        }

        public override string ToString()
        {
            return $"Schedule ID: {this.Id}, Name: {this.Name}, Daily: {this.IsDaily}, {this.ScheduleUnion}";
        }
    }

    /// <summary>A weekly schedule (seven days from Sunday) or a daily one (a cycle of days from a start date).</summary>
    public class ScheduleUnion
    {
        public WeeklySchedule WeeklySchedule { get; set; }

        public DailySchedule DailySchedule { get; set; }

        public override bool Equals(object obj)
        {
            // Two unions with both parts null are equal, while a union with only a weekly part
            // never equals one with only a daily part.
            return obj is ScheduleUnion union && Equals(this.WeeklySchedule, union.WeeklySchedule) && Equals(this.DailySchedule, union.DailySchedule);
        }

        public override int GetHashCode()
        {
            return (this.WeeklySchedule?.GetHashCode() ?? 0) ^ (this.DailySchedule?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // When both parts are set, the daily one is shown; "no days" appears only when neither
            // is set.
            return this.DailySchedule != null ? this.DailySchedule.ToString() : this.WeeklySchedule?.ToString() ?? "no days";
        }
    }

    public class WeeklySchedule
    {
        public DaySchedule[] Schedules { get; set; } = Array.Empty<DaySchedule>();

        public override bool Equals(object obj)
        {
            return obj is WeeklySchedule weekly && ModelValues.SameItems(this.Schedules, weekly.Schedules);
        }

        public override int GetHashCode()
        {
            // Length is equal whenever SameItems holds, and a null array hashes as 0 like an empty
            // one, matching SameItems' null-as-empty rule.
            return this.Schedules?.Length ?? 0;
        }

        public override string ToString()
        {
            return $"Weekly: [{ModelValues.Join(this.Schedules)}]";
        }
    }

    public class DailySchedule
    {
        public uint StartDate { get; set; }

        public byte NumDays { get; set; }

        public DaySchedule[] Schedules { get; set; } = Array.Empty<DaySchedule>();

        public override bool Equals(object obj)
        {
            // NumDays is checked apart from Schedules.Length, so a count that disagrees with the
            // array makes two schedules unequal even when the days match.
            return obj is DailySchedule daily && this.StartDate == daily.StartDate && this.NumDays == daily.NumDays && ModelValues.SameItems(this.Schedules, daily.Schedules);
        }

        public override int GetHashCode()
        {
            return this.StartDate.GetHashCode() ^ this.NumDays.GetHashCode();
        }

        public override string ToString()
        {
            return $"Daily from {this.StartDate}, {this.NumDays} day(s): [{ModelValues.Join(this.Schedules)}]";
        }
    }

    public class DaySchedule
    {
        public byte NumPeriods { get; set; }

        public TimePeriod[] Periods { get; set; } = Array.Empty<TimePeriod>();

        public override bool Equals(object obj)
        {
            // As with DailySchedule.NumDays, the stored count is compared as well as the array
            // itself.
            return obj is DaySchedule day && this.NumPeriods == day.NumPeriods && ModelValues.SameItems(this.Periods, day.Periods);
        }

        public override int GetHashCode()
        {
            return this.NumPeriods.GetHashCode();
        }

        public override string ToString()
        {
            return $"({ModelValues.Join(this.Periods)})";
        }
    }

    /// <summary>Minutes from midnight.</summary>
    public class TimePeriod
    {
        public ushort StartTime { get; set; }

        public ushort EndTime { get; set; }

        public override bool Equals(object obj)
        {
            return obj is TimePeriod period && this.StartTime == period.StartTime && this.EndTime == period.EndTime;
        }

        public override int GetHashCode()
        {
            // XOR makes 480-1020 and 1020-480 hash alike; Equals still tells them apart because it
            // compares each field on its own.
            return this.StartTime.GetHashCode() ^ this.EndTime.GetHashCode();
        }

        public override string ToString()
        {
            return $"{this.StartTime}-{this.EndTime}";
        }
    }
}
