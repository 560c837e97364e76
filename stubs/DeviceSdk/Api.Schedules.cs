// Stand-in for the Torvinix device SDK (a device, not the product): access schedules, exchanged as managed arrays.
using System;
using System.Linq;

namespace Torvinix
{
    public static partial class API
    {
        public static BS2ErrorCode CSP_BS2_SetAccessSchedule(IntPtr context, uint deviceId, CSP_BS2Schedule[] schedules, uint scheduleCount)
        {
            if (schedules == null || scheduleCount > schedules.Length) return BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM;
            var copies = schedules.Take((int)scheduleCount).Select(s => Sim.Copy(s)).ToArray();
            return (BS2ErrorCode)Sim.Run(context, deviceId, d =>
            {
                if (copies.Any(s => s.id == 0)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                foreach (var s in copies) d.Schedules[s.id] = s;
                return Sim.Ok;
            });
        }

        public static BS2ErrorCode CSP_BS2_GetAllAccessSchedule(IntPtr context, uint deviceId, out CSP_BS2Schedule[] schedules, out uint numSchedule)
        {
            var list = new CSP_BS2Schedule[0];
            int rc = Sim.Run(context, deviceId, d =>
            {
                list = d.Schedules.Values.Select(s => Sim.Copy(s)).ToArray();
                return Sim.Ok;
            });
            schedules = list;
            numSchedule = (uint)list.Length;
            return (BS2ErrorCode)rc;
        }

        public static BS2ErrorCode CSP_BS2_RemoveAccessSchedule(IntPtr context, uint deviceId, uint[] scheduleIds, uint scheduleIdCount)
        {
            var ids = (scheduleIds ?? new uint[0]).Take((int)scheduleIdCount).ToArray();
            return (BS2ErrorCode)Sim.Run(context, deviceId, d =>
            {
                foreach (var id in ids) d.Schedules.Remove(id);
                return Sim.Ok;
            });
        }

        public static int BS2_RemoveAllAccessSchedule(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.Schedules.Clear();
            return Sim.Ok;
        });
    }
}
