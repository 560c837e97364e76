/*
 * Converts access levels between the device's native struct array and the model type. Reading
 * copies each struct out of an unmanaged buffer and checks its door and schedule IDs against the
 * supplied door and schedule collections. Writing builds the native struct with a fixed-size name
 * buffer and a door-schedule array.
 */
using TorvinixDeviceSyncer.Models;
using Torvinix.SDKHelper;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System;

namespace TorvinixDeviceSyncer.Mappers
{
    internal static class AccessLevelMapper
    {
        public static IEnumerable<DeviceAccessLevel> MapFromBS2AccessLevelToDeviceAccessLevel(this Tuple<IntPtr, uint> resultTuple, IEnumerable<DeviceDoor> deviceDoors, IEnumerable<DeviceSchedule> deviceSchedules)
        {
            var resultingDeviceAccessLevels = new List<DeviceAccessLevel>();

            // A zero count returns an empty list without reading the pointer.
            if (resultTuple.Item2 > 0)
            {                
                var curDeviceAccessLevelObj = resultTuple.Item1;
                var structSize = Marshal.SizeOf(typeof(BS2AccessLevel));

                for (int i = 0; i < resultTuple.Item2; i++)
                {
                    var accessLevelResult = (BS2AccessLevel)Marshal.PtrToStructure(curDeviceAccessLevelObj, typeof(BS2AccessLevel));                    
                    
                    var resultDeviceAccessLevel = new DeviceAccessLevel(accessLevelResult.id);

                    resultDeviceAccessLevel.Name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(accessLevelResult.name));

                    resultDeviceAccessLevel.DoorSchedules = new DoorSchedule[accessLevelResult.numDoorSchedules];

                    for (int j = 0; j < accessLevelResult.numDoorSchedules; j++)
                    {                        
                        resultDeviceAccessLevel.DoorSchedules[j] = new DoorSchedule();
                        // The door ID is kept only if a matching door exists in deviceDoors.
                        // Otherwise FirstOrDefault yields 0.
                        resultDeviceAccessLevel.DoorSchedules[j].DoorId = deviceDoors.Where(x => x.Id == accessLevelResult.doorSchedules[j].doorID).Select(y => y.Id).FirstOrDefault();
                        // Schedule ID 1 passes through without lookup. Any other ID must appear in
                        // deviceSchedules, or it becomes 0.
                        resultDeviceAccessLevel.DoorSchedules[j].ScheduleId = accessLevelResult.doorSchedules[j].scheduleID == 1 ? 1 : deviceSchedules.Where(x => x.Id == accessLevelResult.doorSchedules[j].scheduleID).Select(y => y.Id).FirstOrDefault();
                    }                    
                    resultingDeviceAccessLevels.Add(resultDeviceAccessLevel);
                    // Advancing by the marshalled size steps to the next struct. With a size of S,
                    // element i starts at Item1 + i*S.
                    curDeviceAccessLevelObj = curDeviceAccessLevelObj + structSize;
                }
            }
            return resultingDeviceAccessLevels;
        }
        

        public static IEnumerable<BS2AccessLevel> MapFromDeviceAccessLevelToBS2AccessLevel(this IEnumerable<DeviceAccessLevel> deviceAccessLevels)
        {
            // The projection is lazy, so each enumeration builds new structs.
            return deviceAccessLevels.Select(deviceAccessLevel =>
            {
                var bs2AccessLevel = new BS2AccessLevel
                {
                    id = deviceAccessLevel.Id,
                    name = new byte[BS2Environment.BS2_ACCESS_LEVEL_NAME_LEN],
                    numDoorSchedules = (byte)deviceAccessLevel.DoorSchedules.Length,
                    doorSchedules = new BS2DoorSchedule[128],
                };
                // The encoded name is copied into a zero-filled buffer of
                // BS2_ACCESS_LEVEL_NAME_LEN bytes, so any unused bytes stay zero.
                Encoding.UTF8.GetBytes(deviceAccessLevel.Name).CopyTo(bs2AccessLevel.name, 0);
                // At most 128 door schedules are converted into the native array.
                bs2AccessLevel.doorSchedules = deviceAccessLevel.DoorSchedules.Select(ds =>
                    new BS2DoorSchedule
                    {
                        doorID = ds.DoorId,
                        scheduleID = ds.ScheduleId
                    }).Take(128).ToArray();
                return bs2AccessLevel;
            });
        }
    }
}
