/*
 * Schedule model with value comparison. A DeviceScheduleConfiguration holds a ScheduleUnion, which
 * holds a daily and/or weekly schedule built from DaySchedule entries of TimePeriod start/end
 * pairs. CompareData walks this tree top-down: each level checks its own fields and whether nested
 * parts are null on both sides, then delegates to the level below. ToString walks the same tree
 * and joins the field values with no separators.
 */
using System.Linq;
using System.Text;

namespace Torvinix.ModelHelper.Models
{
	public class DeviceScheduleConfiguration
	{
		public uint scheduleId { get; set; }
		public string name { get; set; }
		public bool isDaily { get; set; }
		public ScheduleUnion scheduleUnion { get; set; }

		/// <summary>
		/// Compares name case-insensitively through ToUpper, along with isDaily and the schedule
		/// union; scheduleId is not compared, so configurations with different ids but equal
		/// content are equal. Example: "Office" and "OFFICE" with the same flag and schedules
		/// return true.
		/// </summary>
		public bool CompareData(DeviceScheduleConfiguration other)
		{
			if (other is null)
			{
				return false;
			}
			return
				name.ToUpper().Equals(other.name.ToUpper()) &&
				isDaily == other.isDaily &&
				scheduleUnion.CompareData(other.scheduleUnion);
		}

		/// <summary>
		/// Joins name, the bool text ("True"/"False") and the union string, so "Shift", true and a
		/// union text X give "ShiftTrueX"; scheduleId is left out.
		/// </summary>
		public override string ToString()
		{
			return name.ToString() + isDaily.ToString() + scheduleUnion.ToString();
		}
	}

	public class ScheduleUnion
	{
		public DailySchedule dailySchedule { get; set; }
		public WeeklySchedule weeklySchedule { get; set; }

		public bool CompareData(ScheduleUnion other)
		{
			if (other is null)
			{
				return false;
			}
			// Rejects the case where a daily or weekly part is set on one side and null on the
			// other, so the next step only meets pairs that are both null or both set.
			if (dailySchedule is null && other.dailySchedule != null || dailySchedule != null && other.dailySchedule is null || weeklySchedule != null && other.weeklySchedule is null || weeklySchedule is null && other.weeklySchedule != null)
			{
				return false;
			}
			// For each slot, two nulls count as equal; otherwise the set side compares itself with
			// the other side's value.
			return
				(dailySchedule == null && other.dailySchedule == null || dailySchedule.CompareData(other.dailySchedule)) &&
				(weeklySchedule == null && other.weeklySchedule == null || weeklySchedule.CompareData(other.weeklySchedule));
		}

		public override string ToString()
		{
			// A missing part adds an empty string, so a union holding only a weekly schedule
			// yields just the weekly text.
			return (dailySchedule != null ? dailySchedule.ToString() : "") + (weeklySchedule != null ? weeklySchedule.ToString() : "");
		}
	}

	public class DailySchedule
	{
		public uint startDate { get; set; }
		public byte numDays { get; set; }
		public DaySchedule[] schedules { get; set; }

		public bool CompareData(DailySchedule other)
		{
			if (other is null)
			{
				return false;
			}
			bool isEqual = true;
			// isEqual starts from the start date and day count; a later schedule mismatch can only
			// make it false, never true again.
			isEqual = (startDate == other.startDate && numDays == other.numDays);
			if (schedules is null && other.schedules != null || schedules != null && other.schedules is null)
			{
				return false;
			}
			else if (schedules != null && other.schedules != null)
			{
				// Day schedules are compared by position, so the same days in a different order
				// can compare unequal.
				if (schedules.Length != other.schedules.Length)
				{
					return false;
				}
				for (int i = 0; i < schedules.Length; i++)
				{
					if (!other.schedules[i].CompareData(schedules[i]))
					{
						isEqual = false;
						break;
					}
				}
			}

			return isEqual;
		}

		public override string ToString()
		{
			// Appends startDate, numDays and then each day's text with no separator; startDate 5
			// and numDays 7 start the string with "57".
			StringBuilder asString = new StringBuilder();
			asString.Append(startDate.ToString());
			asString.Append(numDays.ToString());
			foreach (DaySchedule schedule in schedules)
			{
				asString.Append(schedule.ToString());
			}
			return asString.ToString();
		}
	}

	public class WeeklySchedule
	{
		public DaySchedule[] schedules { get; set; }

		public bool CompareData(WeeklySchedule other)
		{
			if (other is null)
			{
				return false;
			}
			bool isEqual = true;
			// Applies the same positional array check as DailySchedule but has no fields of its
			// own, so two instances with null schedule arrays compare equal.
			if (schedules is null && other.schedules != null || schedules != null && other.schedules is null)
			{
				return false;
			}
			else if (schedules != null && other.schedules != null)
			{
				if (schedules.Length != other.schedules.Length)
				{
					return false;
				}
				for (int i = 0; i < schedules.Length; i++)
				{
					if (!other.schedules[i].CompareData(schedules[i]))
					{
						isEqual = false;
						break;
					}
				}
			}
			return isEqual;
		}

		public override string ToString()
		{
			StringBuilder asString = new StringBuilder();
			foreach (DaySchedule schedule in schedules)
			{
				asString.Append(schedule.ToString());
			}
			return asString.ToString();
		}
	}

	public class DaySchedule
	{
		public byte numPeriods { get; set; }
		public TimePeriod[] periods { get; set; }

		public bool CompareData(DaySchedule other)
		{
			if (other is null)
			{
				return false;
			}
			bool isEqual = true;
			// numPeriods is compared directly. The periods themselves are matched by membership,
			// not position: each period here must equal some period in other, so {1,2},{3,4}
			// matches {3,4},{1,2}.
			isEqual = (numPeriods == other.numPeriods);
			if (periods is null && other.periods != null || periods != null && other.periods is null)
			{
				return false;
			}
			else if (periods != null && other.periods != null)
			{
				for (int i = 0; i < periods.Length; i++)
				{
					if (!other.periods.Where(x => x.CompareData(periods[i])).Any())
					{
						isEqual = false;
						break;
					}
				}
			}
			return isEqual;
		}

		public override string ToString()
		{
			// Writes numPeriods first and then each period's start and end digits run together.
			StringBuilder asString = new StringBuilder();
			asString.Append(numPeriods.ToString());
			foreach (TimePeriod period in periods)
			{
				asString.Append(period.ToString());
			}
			return asString.ToString();
		}
	}

	public class TimePeriod
	{
		public ushort startTime { get; set; }
		public ushort endTime { get; set; }

		public bool CompareData(TimePeriod other)
		{
			if (other is null)
			{
				return false;
			}

			// Equal only when both bounds match exactly; overlapping or nested periods are not
			// equal.
			return startTime == other.startTime && endTime == other.endTime;
		}

		public override string ToString()
		{
			// startTime 900 and endTime 1700 give "9001700".
			return startTime.ToString() + endTime.ToString();
		}
	}
}
