// Stand-in for the Torvinix device SDK (a device, not the product): the event log, image logs,
// real-time monitoring (new events are pushed to the callback) and the server's anti-passback answer.
using System;
using System.Linq;

namespace Torvinix
{
    public static partial class API
    {
        /// <summary>Events after eventId (by id), at most amount of them (0: all).</summary>
        public static int BS2_GetLog(IntPtr context, uint deviceId, uint eventId, uint amount, out IntPtr logObjs, out uint numLog) =>
            Sim.RunList(context, deviceId, d => d.EventLog.Where(e => e.id > eventId).Take(amount == 0 ? int.MaxValue : (int)amount).ToList(), out logObjs, out numLog);

        public static int BS2_ClearLog(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.EventLog.Clear();
            d.Images.Clear();
            return Sim.Ok;
        });

        /// <summary>The image taken with an event (see BS2_SetEventConfig).</summary>
        public static int BS2_GetImageLog(IntPtr context, uint deviceId, uint eventId, out IntPtr imageObj, out uint imageSize)
        {
            IntPtr p = IntPtr.Zero;
            uint n = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.Images.TryGetValue(eventId, out var image)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                p = Sim.ToBuffer(image);
                n = (uint)image.Length;
                return Sim.Ok;
            });
            imageObj = p;
            imageSize = n;
            return rc;
        }

        /// <summary>From now on each new event of the device is passed to the callback.</summary>
        public static int BS2_StartMonitoringLogEx(IntPtr context, uint deviceId, OnLogReceivedEx cbLogReceived) => Sim.Run(context, deviceId, d =>
        {
            d.Monitor = cbLogReceived;
            return Sim.Ok;
        });

        public static int BS2_StopMonitoringLog(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.Monitor = null;
            return Sim.Ok;
        });

        /// <summary>The server's answer to the device's global anti-passback query: a non-zero result is a violation, which the device logs.</summary>
        public static int BS2_CheckGlobalAPBViolation(IntPtr context, uint deviceId, ushort seq, int handleResult, uint zoneId) => Sim.Run(context, deviceId, d =>
        {
            if (handleResult != 0) d.AddEvent(BS2EventCodeEnum.APB_VIOLATION, param: (byte)handleResult);
            return Sim.Ok;
        });
    }
}
