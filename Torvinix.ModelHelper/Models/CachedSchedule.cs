/*
 * Cached schedule tree. A schedule holds a daily flag and a union that carries both a daily and a
 * weekly form. Each form is a list of day schedules, and each day is a list of start and end time
 * periods. Equality cascades downward, with each level's CompareData calling the next level's. Day
 * lists are matched by position, while periods within a day may appear in any order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Torvinix.ModelHelper.Models
{
    public class CachedSchedule
    {
        public string name { get; set; } = string.Empty;
        public bool isDaily { get; set; }
        /// <summary>
        /// Both halves of the union exist by default, and CompareData compares both whatever
        /// isDaily says.
        /// </summary>
        public CachedScheduleUnion scheduleUnion { get; set; } = new CachedScheduleUnion();

        public bool CompareData(CachedSchedule other)
        {
            if (other == null)
            {
                return false;
            }
            return this.name.Equals(other.name) &&  this.isDaily == other.isDaily && this.scheduleUnion.CompareData(other.scheduleUnion);
        }
    }

    public class CachedScheduleUnion
    {
        public CachedDailySchedule dailySchedule { get; set; } = new CachedDailySchedule();
        public CachedWeeklySchedule weeklySchedule { get; set; } = new CachedWeeklySchedule();

        public bool CompareData(CachedScheduleUnion other)
        {
            if (other == null)
            {
                return false;
            }
            // A half that is set on one side but null on the other is a mismatch. The return below
            // relies on this check: after it, a non-null half on one side means a non-null half on
            // the other.
            if ((this.dailySchedule == null && other.dailySchedule != null) || (this.dailySchedule != null && other.dailySchedule == null) ||
                (this.weeklySchedule == null && other.weeklySchedule != null) || (this.weeklySchedule != null && other.weeklySchedule == null))
            {
                return false;
            }

            return (this.dailySchedule == null && other.dailySchedule == null || this.dailySchedule.CompareData(other.dailySchedule)) && 
                   (this.weeklySchedule == null && other.weeklySchedule == null || this.weeklySchedule.CompareData(other.weeklySchedule));
        }
    }

    public class CachedDailySchedule
    {        
        public uint startDate { get; set; }
        public byte numDays { get; set; }
        public List<CachedDaySchedule> schedules { get; } = new List<CachedDaySchedule>(); //DAY_SCHEDULE*numDays

        /// <summary>
        /// Days are matched by index, so element i here must equal element i there. The loop runs
        /// only over this list's count, so the count check catches a longer other list. For
        /// example, with 2 days here and 3 there, the loop passes and then 2 against 3 returns
        /// false.
        /// </summary>
        public bool CompareData(CachedDailySchedule other)
        {
            if (other == null)
            {
                return false;
            }
            bool commonEq = true;
            if ((this.schedules == null && other.schedules != null) || (this.schedules != null && other.schedules == null))
            {
                return false;
            }
            if (this.schedules != null && other.schedules != null)
            {
                for (int i = 0; i < this.schedules.Count; i++)
                {
                    if (i >= other.schedules.Count || !other.schedules[i].CompareData(this.schedules[i]))
                    {
                        commonEq = false;
                        break;
                    }
                }
            }
            return this.startDate == other.startDate &&
                this.numDays == other.numDays &&
            this.schedules.Count == other.schedules.Count && commonEq;
        }

    }

    public class CachedWeeklySchedule
    {
        public List<CachedDaySchedule> schedules { get; } = new List<CachedDaySchedule>(); //DAY_SCHEDULE*numDays

        /// <summary>
        /// Same index-by-index rule as the daily form, without a start date or day count.
        /// </summary>
        public bool CompareData(CachedWeeklySchedule other)
        {
            if (other == null)
            {
                return false;
            }
            bool commonEq = true;
            if ((this.schedules == null && other.schedules != null) || (this.schedules != null && other.schedules == null))
            {
                return false;
            }
            if (this.schedules != null && other.schedules != null)
            {
                for (int i = 0; i < this.schedules.Count; i++)
                {
                    if (i >= other.schedules.Count || !other.schedules[i].CompareData(this.schedules[i]))
                    {
                        commonEq = false; 
                        break;
                    }
                }
            }
            return this.schedules.Count == other.schedules.Count && commonEq;
        }
    }

    public class CachedDaySchedule
    {    
        public byte numPeriods { get; set; } 
        public List<CachedTimePeriod> periods { get; } = new List<CachedTimePeriod>(); //TIME_PERIOD*numPeriods

        /// <summary>
        /// Each period here must equal some period anywhere in the other list, so order is ignored:
        /// with equal counts, (100,200),(300,400) matches (300,400),(100,200). Repeats are not
        /// counted, so (100,200),(100,200) against (100,200),(300,400) passes the loop and the
        /// count check. numPeriods is compared separately from the list's real count.
        /// </summary>
        public bool CompareData(CachedDaySchedule other)
        {
            if (other == null)
            {
                return false;
            }
            bool commonEq = true;
            if((this.periods == null && other.periods != null) || (this.periods != null && other.periods == null))
            {
                return false;
            }
            if (this.periods != null && other.periods != null)
            {
                for (int i = 0; i < this.periods.Count; i++)
                {
                    if (!other.periods.Where(x => x.CompareData(this.periods[i])).Any())
                    {
                        commonEq = false;
                        break;
                    }
                }
            }
            return this.numPeriods == other.numPeriods && this.periods.Count == other.periods.Count && commonEq;
        }
    }

    public class CachedTimePeriod
    {
        public ushort startTime { get; set; }
        public ushort endTime { get; set; }

        /// <summary>
        /// Two periods match only when both start and end are exactly equal.
        /// </summary>
        public bool CompareData(CachedTimePeriod other)
        {
            if (other == null)
            {
                return false;
            }
            return startTime == other.startTime && endTime == other.endTime;
        }
    }
}
