/*
 * Converts schedules between device-side CSP_BS2Schedule structs, the DeviceSchedule model and
 * Genetec Schedule entities. Two extension methods go between struct and model in each direction.
 * A third turns a dictionary of Genetec schedules into models: it looks up each Guid's device
 * schedule id in the repository and drops entries with no id or named "ALWAYS". The IsDaily flag
 * decides whether the daily or the weekly member of ScheduleUnion is filled. Every result is a
 * lazy LINQ sequence, so mapping, repository lookups and logging run again on each enumeration.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Coverages;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

namespace TorvinixDeviceSyncer.Mappers
{
    internal static class ScheduleMapper
    {
        public static IEnumerable<DeviceSchedule> MapFromBS2ScheduleToDeviceSchedule(this Tuple<CSP_BS2Schedule[], uint> resultTuple)
        {

            // Item2 is the number of valid entries at the front of the array, so only those are
            // mapped; for example, a 10-slot array with count 3 yields three models.
            return resultTuple.Item1.Take((int)resultTuple.Item2).Select(schedule =>
            {
                // The raw name bytes are decoded as UTF-8 and then passed through
                // Util.RemoveControlCharactersFromString before being stored.
                var deviceSchedule = new DeviceSchedule(schedule.id)
                {
                    Name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(schedule.name)),
                    IsDaily = schedule.isDaily == 1
                };

                // Weekly: every day schedule in the struct is mapped, and periods whose endTime is
                // 0 are dropped. NumPeriods is copied unchanged, so it can differ from
                // Periods.Length. Daily: only the first numDays day schedules are taken.
                if (deviceSchedule.IsDaily == false)
                    deviceSchedule.ScheduleUnion = new ScheduleUnion()
                    {
                        WeeklySchedule = new WeeklySchedule()
                        {
                            Schedules = schedule.scheduleUnion.weekly.schedule.Select(daySchedule => new DaySchedule()
                            {
                                NumPeriods = daySchedule.numPeriods,
                                Periods = daySchedule.periods.Where(x => x.endTime != 0).Select(period => new TimePeriod()
                                {
                                    StartTime = period.startTime,
                                    EndTime = period.endTime
                                }).ToArray()
                            }).ToArray()
                        }
                    };
                else
                    deviceSchedule.ScheduleUnion = new ScheduleUnion()
                    {
                        DailySchedule = new DailySchedule()
                        {
                            StartDate = schedule.scheduleUnion.daily.startDate,
                            NumDays = schedule.scheduleUnion.daily.numDays,
                            Schedules = schedule.scheduleUnion.daily.schedule.Take(schedule.scheduleUnion.daily.numDays).Select(daySchedule => new DaySchedule()
                            {
                                NumPeriods = daySchedule.numPeriods,
                                Periods = daySchedule.periods.Where(x => x.endTime != 0).Select(period => new TimePeriod()
                                {
                                    StartTime = period.startTime,
                                    EndTime = period.endTime
                                }).ToArray()
                            }).ToArray()
                        }
                    };
                return deviceSchedule;
            });
        }

        /// <summary>
        /// Reverse of the struct-to-model mapping: the name is encoded to UTF-8 bytes, and periods
        /// are copied one to one with no filtering of zero end times.
        /// </summary>
        public static IEnumerable<CSP_BS2Schedule> MapFromDeviceScheduleToBS2Schedule(this IEnumerable<DeviceSchedule> deviceSchedules)
        {
            return deviceSchedules.Select(deviceSchedule =>
            {
                var schedule = new CSP_BS2Schedule
                {
                    id = deviceSchedule.Id,
                    name = Encoding.UTF8.GetBytes(deviceSchedule.Name),
                    isDaily = (byte)(deviceSchedule.IsDaily == true ? 1 : 0)
                };

                // When ScheduleUnion or the member matching IsDaily is null, the struct's union
                // keeps its default values.
                if(deviceSchedule.IsDaily == true)
                {
                    if (deviceSchedule.ScheduleUnion != null && deviceSchedule.ScheduleUnion.DailySchedule != null)
                    {
                        schedule.scheduleUnion.daily.startDate = deviceSchedule.ScheduleUnion.DailySchedule.StartDate;
                        schedule.scheduleUnion.daily.numDays = deviceSchedule.ScheduleUnion.DailySchedule.NumDays;
                        schedule.scheduleUnion.daily.schedule = deviceSchedule.ScheduleUnion.DailySchedule.Schedules.Select(daySchedule => new BS2DaySchedule
                        {
                            numPeriods = daySchedule.NumPeriods,
                            periods = daySchedule.Periods.Select(period => new BS2TimePeriod
                            {
                                startTime = period.StartTime,
                                endTime = period.EndTime
                            }).ToArray()
                        }).ToArray();
                    }
                }
                else
                {
                    if (deviceSchedule.ScheduleUnion != null && deviceSchedule.ScheduleUnion.WeeklySchedule != null)
                    {
                        schedule.scheduleUnion.weekly.schedule = deviceSchedule.ScheduleUnion.WeeklySchedule.Schedules.Select(daySchedule => new BS2DaySchedule
                        {
                            numPeriods = daySchedule.NumPeriods,
                            periods = daySchedule.Periods.Select(period => new BS2TimePeriod
                            {
                                startTime = period.StartTime,
                                endTime = period.EndTime
                            }).ToArray()
                        }).ToArray();
                    }
                }

                return schedule;
            });
        }


        /// <summary>
        /// Entries for which createDeviceSchedule returns null are filtered out, so the result can
        /// be shorter than the dictionary.
        /// </summary>
        public static IEnumerable<DeviceSchedule> MapFromGenetecSchedulesToDeviceSchedules(this IReadOnlyDictionary<Guid, Genetec.Sdk.Entities.Schedule> genetecSchedules, IGscRepository repository, Logger logger)
        {
            return genetecSchedules.Select(scheduleKvp => createDeviceSchedule(scheduleKvp, repository, logger)).Where(deviceSchedule => deviceSchedule != null);
        }

        private static DeviceSchedule createDeviceSchedule(
            KeyValuePair<Guid, Genetec.Sdk.Entities.Schedule> scheduleKvp,
            IGscRepository repository,
            Logger logger)
        {
            // A returned id of 0 means the Genetec schedule has no device counterpart; it is
            // logged and skipped.
            var torvinixScheduleId = repository.GetTorvinixScheduleId(scheduleKvp.Key);
            if (torvinixScheduleId == 0)
            {
                logger.TraceError("No Torvinix Schedule Id found for Genetec Schedule Id {0}", scheduleKvp.Key);
                return null;
            }

            // The "ALWAYS" check is case-insensitive via ToUpper. It runs after the id lookup, so
            // an unmapped "ALWAYS" schedule still logs an error.
            if (scheduleKvp.Value.Name.ToUpper().Equals("ALWAYS"))
            {
                return null;
            }

            // IsDaily is true only for DailyCoverage. For any coverage that is neither daily nor
            // weekly, ScheduleUnion is null and IsDaily is false.
            return new DeviceSchedule(torvinixScheduleId)
            {
                Name = scheduleKvp.Value.Name,
                IsDaily = scheduleKvp.Value.Coverage is DailyCoverage,
                ScheduleUnion = createScheduleUnion(scheduleKvp.Value)
            };
        }

        private static ScheduleUnion createScheduleUnion(Genetec.Sdk.Entities.Schedule schedule)
        {
            if (schedule.Coverage is DailyCoverage dailyCoverage)
            {
                // A daily coverage becomes a single-day schedule: NumDays is 1 and there is
                // exactly one DaySchedule. StartDate comes from the entity's CreatedOn.
                return new ScheduleUnion
                {
                    DailySchedule = new DailySchedule
                    {
                        StartDate = convertToUnixTimestamp(schedule.CreatedOn),
                        NumDays = 1,
                        Schedules =
                        [
                            new DaySchedule
                            {
                                // The coverage item count is cast to byte, matching the device
                                // field width.
                                NumPeriods = (byte) dailyCoverage.CoverageItems.Count,
                                Periods = dailyCoverage.CoverageItems.Select(CreateTimePeriod).ToArray()
                            }
                        ]
                    }
                };
            }

            if (schedule.Coverage is WeeklyCoverage weeklyCoverage)
            {
                return new ScheduleUnion
                {
                    WeeklySchedule = new WeeklySchedule
                    {
                        Schedules = Enumerable.Range(0, 7).Select(day => createDaySchedule(weeklyCoverage, day)).ToArray()
                    }
                };
            }

            // Reached for any coverage type other than daily or weekly.
            return null;
        }
        private static uint convertToUnixTimestamp(DateTime date)
        {
            // Seconds since 1970-01-01 with no time-zone adjustment of the input. For example,
            // 1970-01-02 00:00 gives 86400.
            return (uint)date.Subtract(new DateTime(1970, 1, 1)).TotalSeconds ;
        }
        private static TimePeriod CreateTimePeriod(CoverageItem coverageItem)
        {
            // Times become minutes since midnight: 08:30 gives 8*60+30 = 510. An end hour of 24 is
            // clamped to 23:59, giving 1439, so the end time stays within a single day.
            return new TimePeriod
            {
                StartTime = (ushort)(coverageItem.SdkStartTime.Hour * 60 + coverageItem.SdkStartTime.Minute),
                EndTime = (ushort)((coverageItem.SdkEndTime.Hour == 24 ? 23 : coverageItem.SdkEndTime.Hour) * 60 + (coverageItem.SdkEndTime.Hour == 24 ? 59 : coverageItem.SdkEndTime.Minute))
            };
        }
        private static DaySchedule createDaySchedule(WeeklyCoverage coverage, int day)
        {
            // Only 0–6 are passed by createScheduleUnion; any other index throws
            // ArgumentOutOfRangeException.
            var dailyCoverage = day switch
            {
                0 => coverage.SundayCoverage,
                1 => coverage.MondayCoverage,
                2 => coverage.TuesdayCoverage,
                3 => coverage.WednesdayCoverage,
                4 => coverage.ThursdayCoverage,
                5 => coverage.FridayCoverage,
                6 => coverage.SaturdayCoverage,
                _ => throw new ArgumentOutOfRangeException(nameof(day), "Invalid day index")
            };

            // Built the same way as the single daily DaySchedule: the count is cast to byte and
            // each coverage item becomes a TimePeriod.
            return new DaySchedule
            {
                NumPeriods = (byte)dailyCoverage.CoverageItems.Count,
                Periods = dailyCoverage.CoverageItems.Select(CreateTimePeriod).ToArray()
            };
        }
    }
}
