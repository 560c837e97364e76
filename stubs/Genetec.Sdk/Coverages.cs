// Stand-in for the Genetec Security Center SDK schedule coverages: a daily coverage (the same periods every
// day) or a weekly one (periods per day of the week); a period may end at 24:00.
using System.Collections.Generic;

namespace Genetec.Sdk.Entities.Coverages
{
    public abstract class Coverage
    {
    }

    public class DailyCoverage : Coverage
    {
        public List<CoverageItem> CoverageItems { get; } = new List<CoverageItem>();
    }

    public class WeeklyCoverage : Coverage
    {
        public DailyCoverage SundayCoverage { get; } = new DailyCoverage();
        public DailyCoverage MondayCoverage { get; } = new DailyCoverage();
        public DailyCoverage TuesdayCoverage { get; } = new DailyCoverage();
        public DailyCoverage WednesdayCoverage { get; } = new DailyCoverage();
        public DailyCoverage ThursdayCoverage { get; } = new DailyCoverage();
        public DailyCoverage FridayCoverage { get; } = new DailyCoverage();
        public DailyCoverage SaturdayCoverage { get; } = new DailyCoverage();
    }

    public class CoverageItem
    {
        public CoverageItem(int startHour, int startMinute, int endHour, int endMinute)
        {
            SdkStartTime = new SdkTime(startHour, startMinute);
            SdkEndTime = new SdkTime(endHour, endMinute);
        }

        public SdkTime SdkStartTime { get; }
        public SdkTime SdkEndTime { get; }
    }

    /// <summary>A time of day; Hour runs 0..24.</summary>
    public struct SdkTime
    {
        public SdkTime(int hour, int minute)
        {
            Hour = hour;
            Minute = minute;
        }

        public int Hour { get; }
        public int Minute { get; }
    }
}
