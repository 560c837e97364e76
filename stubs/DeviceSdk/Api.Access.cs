// Stand-in for the Torvinix device SDK (a device, not the product): access levels, access groups and operator levels.
using System;
using System.Linq;

namespace Torvinix
{
    public static partial class API
    {
        public static int BS2_SetAccessLevel(IntPtr context, uint deviceId, IntPtr accessLevelObjs, uint accessLevelCount)
        {
            var levels = Sim.Read<BS2AccessLevel>(accessLevelObjs, accessLevelCount);
            return Sim.Run(context, deviceId, d =>
            {
                if (levels.Any(x => x.id == 0)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var l in levels) d.AccessLevels[l.id] = l;
                return Sim.Ok;
            });
        }

        public static int BS2_GetAllAccessLevel(IntPtr context, uint deviceId, out IntPtr accessLevelObjs, out uint numAccessLevel) =>
            Sim.RunList(context, deviceId, d => d.AccessLevels.Values.ToList(), out accessLevelObjs, out numAccessLevel);

        public static int BS2_RemoveAccessLevel(IntPtr context, uint deviceId, IntPtr accessLevelIds, uint accessLevelIdCount)
        {
            var ids = Sim.ReadUInts(accessLevelIds, accessLevelIdCount);
            return Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids) d.AccessLevels.Remove(id);
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAllAccessLevel(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.AccessLevels.Clear();
            return Sim.Ok;
        });

        public static int BS2_SetAccessGroup(IntPtr context, uint deviceId, IntPtr accessGroupObjs, uint accessGroupCount)
        {
            var groups = Sim.Read<BS2AccessGroup>(accessGroupObjs, accessGroupCount);
            return Sim.Run(context, deviceId, d =>
            {
                if (groups.Any(x => x.id == 0)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var g in groups) d.AccessGroups[g.id] = g;
                return Sim.Ok;
            });
        }

        public static int BS2_GetAllAccessGroup(IntPtr context, uint deviceId, out IntPtr accessGroupObjs, out uint numAccessGroup) =>
            Sim.RunList(context, deviceId, d => d.AccessGroups.Values.ToList(), out accessGroupObjs, out numAccessGroup);

        public static int BS2_RemoveAccessGroup(IntPtr context, uint deviceId, IntPtr accessGroupIds, uint accessGroupIdCount)
        {
            var ids = Sim.ReadUInts(accessGroupIds, accessGroupIdCount);
            return Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids) d.AccessGroups.Remove(id);
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAllAccessGroup(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.AccessGroups.Clear();
            return Sim.Ok;
        });

        public static int BS2_SetAuthOperatorLevelEx(IntPtr context, uint deviceId, IntPtr operatorLevelObjs, uint operatorLevelCount)
        {
            var levels = Sim.Read<BS2AuthOperatorLevel>(operatorLevelObjs, operatorLevelCount);
            return Sim.Run(context, deviceId, d =>
            {
                if (levels.Any(l => d.FindUser(l.userID) == null)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND); // operators are users of the device
                foreach (var l in levels) d.OperatorLevels[Convert.ToBase64String(l.userID)] = l.level;
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAuthOperatorLevelEx(IntPtr context, uint deviceId, IntPtr userIds, uint userIdCount)
        {
            var ids = Sim.ReadIds(userIds, userIdCount);
            return Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids) d.OperatorLevels.Remove(Convert.ToBase64String(id));
                return Sim.Ok;
            });
        }
    }
}
