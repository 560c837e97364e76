/*
 * Builds small configurations with local factories and checks that CompareData returns true for
 * copies that match and false as soon as one setting differs or is missing. Names are compared
 * without regard to case. A period, schedule kind, day count, timeout, relay port, sensor, floor
 * list, access level or door schedule does count as a change. Each factory call builds new
 * objects, so changing one copy leaves the copy it is compared with untouched.
 */
using System.Linq;
using Torvinix.ModelHelper.Models;
using Xunit;

namespace Torvinix.Tests
{
    // Change detection of the device configuration models (CompareData).
    public class ConfigurationCompareTests
    {
        /// <summary>
        /// Builds seven identical days, each holding exactly one period from start to end, so two
        /// calls differ only in name or times.
        /// </summary>
        private static DeviceScheduleConfiguration Weekly(string name, ushort start, ushort end)
        {
            var days = new DaySchedule[7];
            for (int i = 0; i < 7; i++)
            {
                days[i] = new DaySchedule { numPeriods = 1, periods = new[] { new TimePeriod { startTime = start, endTime = end } } };
            }
            return new DeviceScheduleConfiguration { scheduleId = 1, name = name, scheduleUnion = new ScheduleUnion { weeklySchedule = new WeeklySchedule { schedules = days } } };
        }

        [Fact]
        public void ScheduleComparesNameCaseInsensitivelyAndPeriods()
        {
            // Only the case of the name differs, and the result is still true.
            Assert.True(Weekly("Office", 480, 1020).CompareData(Weekly("OFFICE", 480, 1020)));
            // Only the end of each day's period differs, and that alone is a change.
            Assert.False(Weekly("Office", 480, 1020).CompareData(Weekly("Office", 480, 1080)));
            Assert.False(Weekly("Office", 480, 1020).CompareData(Weekly("Night", 480, 1020)));
            // Same name, but a daily union with no day schedules in place of the weekly one, so
            // the schedule kind alone tells them apart.
            var daily = new DeviceScheduleConfiguration { name = "Office", isDaily = true, scheduleUnion = new ScheduleUnion { dailySchedule = new DailySchedule { numDays = 1, schedules = new DaySchedule[0] } } };
            Assert.False(Weekly("Office", 480, 1020).CompareData(daily));
            // A null argument returns false rather than throwing.
            Assert.False(Weekly("Office", 480, 1020).CompareData(null));

            // Fewer days, or a day off moved to another day of the week, is another schedule.
            DeviceScheduleConfiguration Off(int day, int days = 7)
            {
                var schedule = Weekly("Office", 480, 1020);
                // Take keeps only the first days entries, so the day index must stay below that
                // count.
                schedule.scheduleUnion.weeklySchedule.schedules = schedule.scheduleUnion.weeklySchedule.schedules.Take(days).ToArray();
                // Clears one day by giving it zero periods and an empty array.
                schedule.scheduleUnion.weeklySchedule.schedules[day] = new DaySchedule { numPeriods = 0, periods = new TimePeriod[0] };
                return schedule;
            }
            // Both have day 0 off, but one has five days and the other seven, so the length alone
            // makes them unequal.
            Assert.False(Off(0, 5).CompareData(Off(0)));
            // Same length and the same number of days off, so the comparison goes by day position
            // and not by count.
            Assert.False(Off(0).CompareData(Off(1)));
        }

        [Fact]
        public void DoorComparesSettingsAndHardware()
        {
            DeviceDoorConfiguration Door() => new DeviceDoorConfiguration
            {
                doorID = 1, name = "Main", entryDeviceID = 10, autoLockTimeout = 5, heldOpenTimeout = 10,
                relay = new DeviceDoorRelay { deviceID = 10, port = 0 },
                sensor = new DeviceDoorSensor { deviceID = 10, port = 1, switchType = 0 }
            };
            Assert.True(Door().CompareData(Door()));
            var changedTimeout = Door();
            changedTimeout.autoLockTimeout = 7;
            // A single changed timeout is enough for inequality.
            Assert.False(Door().CompareData(changedTimeout));
            var otherRelayPort = Door();
            otherRelayPort.relay.port = 2;
            // A change inside the nested relay counts too, so the relay is compared by value.
            Assert.False(Door().CompareData(otherRelayPort));
            var noSensor = Door();
            noSensor.sensor = null;
            // A present sensor compared with a null one gives false rather than throwing.
            Assert.False(Door().CompareData(noSensor));
        }

        [Fact]
        public void AccessGroupComparesNameLevelsAndFloors()
        {
            DeviceAccessGroupConfiguration Group(string door) => new DeviceAccessGroupConfiguration
            {
                accessGroupId = 1, name = "Staff", floorLevels = new uint[] { 1 },
                accessLevels = new[] { new DeviceAccessLevelConfiguration { name = "Level", doorSchedules = new[] { new DeviceAccessLevelDoorSchedule { doorID = door, scheduleID = "Always" } } } }
            };
            // Door IDs in the door schedules also compare without regard to case.
            Assert.True(Group("Main").CompareData(Group("MAIN")));
            Assert.False(Group("Main").CompareData(Group("Back")));
            var otherFloor = Group("Main");
            otherFloor.floorLevels = new uint[] { 2 };
            Assert.False(Group("Main").CompareData(otherFloor));
            var noLevels = Group("Main");
            // Null access levels on one side compare unequal.
            noLevels.accessLevels = null;
            Assert.False(Group("Main").CompareData(noLevels));

            // Other levels, floors or door schedules besides the same ones make another group or level.
            var moreLevels = Group("Main");
            // Keeps the same first level and appends a second one, so a superset of levels is not
            // accepted as equal.
            moreLevels.accessLevels = moreLevels.accessLevels.Concat(Group("Back").accessLevels).ToArray();
            Assert.False(Group("Main").CompareData(moreLevels));
            var moreFloors = Group("Main");
            // A floor list that contains the original floor plus another still differs.
            moreFloors.floorLevels = new uint[] { 1, 2 };
            Assert.False(Group("Main").CompareData(moreFloors));
            // A fresh group's level, so appending to it does not touch the level compared on the
            // next lines.
            var moreDoors = Group("Main").accessLevels[0];
            moreDoors.doorSchedules = moreDoors.doorSchedules.Concat(Group("Back").accessLevels[0].doorSchedules).ToArray();
            Assert.False(Group("Main").accessLevels[0].CompareData(moreDoors));
        }
    }
}
