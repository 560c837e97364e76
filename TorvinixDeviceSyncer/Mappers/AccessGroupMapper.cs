/*
 * Converts access groups between the device's native struct array and the model type, in both
 * directions. Reading walks an unmanaged buffer of Item2 consecutive structs starting at Item1.
 * Writing yields one native struct per model.
 */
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
            var curAccessGroupObj = resultTuple.Item1;
            var structSize = Marshal.SizeOf<BS2AccessGroup>();            
            // ToList makes the projection run exactly once and in index order. The pointer
            // advanced inside the lambda depends on that, because a lazy query enumerated twice
            // would keep stepping past the buffer.
            return Enumerable.Range(0, (int)resultTuple.Item2).Select(idx =>
            {
                var resultAccessGroup = Marshal.PtrToStructure<BS2AccessGroup>(curAccessGroupObj);
                curAccessGroupObj = curAccessGroupObj + structSize;
                return new DeviceAccessGroup(resultAccessGroup.id)
                {
                    Name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(resultAccessGroup.name)),
                    AccessLevels = resultAccessGroup.levelUnion.accessLevels.Take(resultAccessGroup.numOflevelUnion.numAccessLevels).ToArray()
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
