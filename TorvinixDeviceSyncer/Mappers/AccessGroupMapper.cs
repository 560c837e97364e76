using TorvinixDeviceSyncer.Models;
using Torvinix.SDKHelper;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System;
using System.Text;

namespace TorvinixDeviceSyncer.Mappers
{
    internal static class AccessGroupMapper
    {
        public static IEnumerable<DeviceAccessGroup> MapFromBS2AccessGroupToDeviceAccessGroup(this Tuple<IntPtr, uint> resultTuple, IEnumerable<DeviceAccessLevel> deviceAccessLevels)
        {
            var curDoorObj = resultTuple.Item1;
            var structSize = Marshal.SizeOf<BS2AccessGroup>();            
            return Enumerable.Range(0, (int)resultTuple.Item2).Select(idx =>
            {
                var resultDoors = Marshal.PtrToStructure<BS2AccessGroup>(curDoorObj);
                curDoorObj = curDoorObj + structSize;
                return new DeviceAccessGroup(resultDoors.id)
                {
                    Name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(resultDoors.name)),
                    AccessLevels = resultDoors.levelUnion.accessLevels.Take(resultDoors.numOflevelUnion.numAccessLevels).ToArray()
                };                
            }).ToList();
        }

        public static IEnumerable<BS2AccessGroup> MapFromDeviceAccessGroupToBS2AccessGroup(this IEnumerable<DeviceAccessGroup> deviceAccessGroups)
        {
            return deviceAccessGroups.Select(accessGroup => new BS2AccessGroup
            {
                id = accessGroup.Id,
                name = Encoding.UTF8.GetBytes(accessGroup.Name.PadRight(48, '\0')),
                numOflevelUnion = new BS2NumOfLevelUnion
                {
                    numAccessLevels = (byte)accessGroup.AccessLevels.Length
                },
                levelUnion = new BS2LevelUnion
                {
                    accessLevels = accessGroup.AccessLevels
                }
            });
        }
    }
}
