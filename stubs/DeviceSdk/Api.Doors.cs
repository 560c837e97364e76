// Stand-in for the Torvinix device SDK (a device, not the product): doors and door control.
// Door commands log an event per door and push it to the monitoring callback.
using System;
using System.Linq;

namespace Torvinix
{
    public static partial class API
    {
        public static int BS2_SetDoor(IntPtr context, uint deviceId, IntPtr doorObjs, uint doorCount)
        {
            var doors = Sim.Read<BS2Door>(doorObjs, doorCount);
            return Sim.Run(context, deviceId, d =>
            {
                if (doors.Any(x => x.doorID == 0)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var door in doors) d.Doors[door.doorID] = door;
                return Sim.Ok;
            });
        }

        public static int BS2_GetAllDoor(IntPtr context, uint deviceId, out IntPtr doorObjs, out uint numDoor) =>
            Sim.RunList(context, deviceId, d => d.Doors.Values.ToList(), out doorObjs, out numDoor);

        public static int BS2_RemoveDoor(IntPtr context, uint deviceId, IntPtr doorIds, uint doorIdCount)
        {
            var ids = Sim.ReadUInts(doorIds, doorIdCount);
            return Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids) { d.Doors.Remove(id); d.DoorState.Remove(id); }
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAllDoor(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.Doors.Clear();
            d.DoorState.Clear();
            return Sim.Ok;
        });

        public static int BS2_ReleaseDoor(IntPtr context, uint deviceId, byte flag, IntPtr doorIds, uint doorIdCount) =>
            DoorCommand(context, deviceId, flag, doorIds, doorIdCount, BS2EventCodeEnum.DOOR_RELEASED);

        public static int BS2_LockDoor(IntPtr context, uint deviceId, byte flag, IntPtr doorIds, uint doorIdCount) =>
            DoorCommand(context, deviceId, flag, doorIds, doorIdCount, BS2EventCodeEnum.DOOR_LOCKED);

        public static int BS2_UnlockDoor(IntPtr context, uint deviceId, byte flag, IntPtr doorIds, uint doorIdCount) =>
            DoorCommand(context, deviceId, flag, doorIds, doorIdCount, BS2EventCodeEnum.DOOR_UNLOCKED);

        private static int DoorCommand(IntPtr context, uint deviceId, byte flag, IntPtr doorIds, uint doorIdCount, BS2EventCodeEnum what)
        {
            var ids = Sim.ReadUInts(doorIds, doorIdCount);
            return Sim.Run(context, deviceId, d =>
            {
                if (ids.Length == 0 || ids.Any(id => !d.Doors.ContainsKey(id))) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var id in ids)
                {
                    d.DoorState[id] = what;
                    d.AddEvent(what, doorId: id, param: flag);
                }
                return Sim.Ok;
            });
        }
    }
}
