/*
 * Exercises schedule storage on a simulated face reader through two interfaces. One is model-based
 * create, update, read and remove calls that report failure in their result tuples. The other is
 * V2 calls on raw CSP_BS2Schedule structures that throw on failure. Small builders assemble the
 * model schedules from pairs of period bounds. Both tests create schedules, read them back, delete
 * chosen entries, clear everything and finish by aiming calls at device 4242, which the site never
 * connected. The V2 test also reads through the model call, showing that both interfaces see the
 * same stored schedules.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Torvinix.ModelHelper.Models;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: weekly and daily schedules on a simulated device.
    [Collection("Devices")]
    public class SdkScheduleTests
    {
        /// <summary>
        /// Consecutive pairs of bounds become periods, so Day(0, 360, 1320, 1440) yields the two
        /// periods 0–360 and 1320–1440, and Day() yields none. An odd trailing bound is dropped by
        /// the integer division.
        /// </summary>
        private static DaySchedule Day(params ushort[] bounds) => new DaySchedule
        {
            numPeriods = (byte)(bounds.Length / 2),
            periods = Enumerable.Range(0, bounds.Length / 2).Select(i => new TimePeriod { startTime = bounds[2 * i], endTime = bounds[2 * i + 1] }).ToArray(),
        };

        /// <summary>
        /// Days 0 to 4 each get one period from 480 to end, and days 5 and 6 get none. Varying end
        /// lets a test tell an update apart from the original.
        /// </summary>
        internal static DeviceScheduleConfiguration Weekly(string name, ushort end) => new DeviceScheduleConfiguration
        {
            name = name,
            scheduleUnion = new ScheduleUnion { weeklySchedule = new WeeklySchedule { schedules = Enumerable.Range(0, 7).Select(d => d < 5 ? Day(480, end) : Day()).ToArray() } },
        };

        /// <summary>
        /// Two days from the same start date: the first has two periods and the second is empty.
        /// </summary>
        private static DeviceScheduleConfiguration Daily(string name) => new DeviceScheduleConfiguration
        {
            name = name, isDaily = true,
            scheduleUnion = new ScheduleUnion { dailySchedule = new DailySchedule { startDate = 1735689600, numDays = 2, schedules = new[] { Day(0, 360, 1320, 1440), Day() } } },
        };

        [Fact]
        public void CreatesUpdatesReadsAndRemovesSchedules()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.FACE_READER);

            Assert.Equal((true, null, 2u), sdk.CreateOrUpdateScheduleInDevice(dev, Weekly("Office", 1020)).ToValueTuple()); // 1 is "always"
            Assert.Equal((true, null, 3u), sdk.CreateOrUpdateScheduleInDevice(dev, Daily("Night shift")).ToValueTuple());
            // This has the same name in a different case and a later end bound. The expected ID 2
            // shows the existing schedule is updated rather than a new one added, and the read
            // below returns the lowercase name.
            Assert.Equal((true, null, 2u), sdk.CreateOrUpdateScheduleInDevice(dev, Weekly("office", 1080)).ToValueTuple());

            var (ok, _, schedules) = sdk.GetAllSchedules(dev);
            Assert.True(ok);
            Assert.Equal(new[] { (2u, "office", false), (3u, "Night shift", true) }, schedules.Select(s => (s.scheduleId, s.name, s.isDaily)));
            // CompareData passes for the updated 1080 bound and fails for the original 1020, so it
            // compares the periods.
            Assert.True(schedules[0].CompareData(Weekly("Office", 1080)));
            Assert.False(schedules[0].CompareData(Weekly("Office", 1020)));
            Assert.True(schedules[1].CompareData(Daily("Night shift")));

            Assert.True(sdk.RemoveScheduleFromDevice(dev, 2).Item1);
            Assert.Equal(new[] { 3u }, sdk.GetAllSchedules(dev).deviceScheduleConfigurations.Select(s => s.scheduleId));
            Assert.True(sdk.DeleteAllSCHsInDevice(dev).Item1);
            Assert.Empty(sdk.GetAllSchedules(dev).deviceScheduleConfigurations);

            Assert.False(sdk.CreateOrUpdateScheduleInDevice(dev, new DeviceScheduleConfiguration { name = "Empty" }).Item1); // no union
            // Device 4242 was never connected, so the failure carries the SDK's device-not-found
            // error text.
            Assert.Contains("BS_SDK_ERROR_CANNOT_FIND_DEVICE", sdk.CreateOrUpdateScheduleInDevice(4242, Daily("X")).Item2.Message);
            Assert.False(sdk.GetAllSchedules(4242).status);
            Assert.False(sdk.RemoveScheduleFromDevice(4242, 2).Item1);
        }

        [Fact]
        public async Task SetsReadsAndDeletesSchedulesV2()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            var weekly = Util.AllocateStructure<CSP_BS2Schedule>();
            weekly.id = 5;
            Encoding.UTF8.GetBytes("Weekdays").CopyTo(weekly.name, 0);
            weekly.scheduleUnion.weekly.schedule[1].numPeriods = 2;
            weekly.scheduleUnion.weekly.schedule[1].periods[0] = new BS2TimePeriod { startTime = 420, endTime = 720 };
            weekly.scheduleUnion.weekly.schedule[1].periods[1] = new BS2TimePeriod { startTime = 780, endTime = 1080 };
            var daily = Util.AllocateStructure<CSP_BS2Schedule>();
            daily.id = 7;
            daily.isDaily = 1;
            Encoding.UTF8.GetBytes("Rota").CopyTo(daily.name, 0);
            daily.scheduleUnion.daily.startDate = 1735689600;
            daily.scheduleUnion.daily.numDays = 3;
            daily.scheduleUnion.daily.schedule[2].numPeriods = 1;
            daily.scheduleUnion.daily.schedule[2].periods[0] = new BS2TimePeriod { startTime = 60, endTime = 120 };

            // Both structures go in one call, and the read-back keeps the order 5 then 7 along
            // with each period value set above.
            await sdk.setSchedulesV2(dev, new[] { weekly, daily });
            var (read, n) = await sdk.GetAllSchedulesV2(dev);
            Assert.Equal(2u, n);
            Assert.Equal(new uint[] { 5, 7 }, read.Select(s => s.id));
            Assert.Equal(780, read[0].scheduleUnion.weekly.schedule[1].periods[1].startTime);
            Assert.Equal((1735689600u, (byte)3, (ushort)120), (read[1].scheduleUnion.daily.startDate, read[1].scheduleUnion.daily.numDays, read[1].scheduleUnion.daily.schedule[2].periods[0].endTime));
            // The model-based read sees the schedule written through V2, with its name decoded
            // from the byte buffer.
            Assert.Equal("Rota", sdk.GetAllSchedules(dev).deviceScheduleConfigurations[1].name);

            // ID 99 does not exist, yet the call completes and still removes 5, leaving only 7.
            await sdk.DeleteSchedulesV2(dev, new uint[] { 5, 99 });
            Assert.Equal(new uint[] { 7 }, (await sdk.GetAllSchedulesV2(dev)).Item1.Select(s => s.id));
            await sdk.DeleteAllSchedulesV2(dev);
            Assert.Equal(0u, (await sdk.GetAllSchedulesV2(dev)).Item2);

            // Unlike the model calls, which return a false status, the V2 calls throw for an
            // unconnected device.
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetAllSchedulesV2(4242));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.setSchedulesV2(4242, new[] { weekly }));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.DeleteAllSchedulesV2(4242));
        }
    }
}
