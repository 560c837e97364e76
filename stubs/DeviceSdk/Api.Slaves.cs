// Stand-in for the Torvinix device SDK (a device, not the product): RS-485 slave devices and Wiegand devices
// attached to a device (those on its bus come from TORVINIX_DEVICES or SimDevice.AddSlave / AddWiegandDevice).
using System;
using System.Linq;

namespace Torvinix
{
    public static partial class API
    {
        public static int BS2_GetSlaveDevice(IntPtr context, uint deviceId, out IntPtr slaveDeviceObjs, out uint slaveDeviceCount) =>
            Sim.RunList(context, deviceId, d => d.P.Rs485Channels == 0 ? null
                : d.Slaves.Select(s => new BS2Rs485SlaveDevice { deviceID = s.deviceID, deviceType = s.deviceType, enableOSDP = s.enableOSDP, connected = s.connected }).ToList(),
                out slaveDeviceObjs, out slaveDeviceCount);

        /// <summary>Takes the enabled flags of the listed slaves (the others stay as they are).</summary>
        public static int BS2_SetSlaveDevice(IntPtr context, uint deviceId, IntPtr slaveDeviceObjs, uint slaveDeviceCount)
        {
            var given = Sim.Read<BS2Rs485SlaveDevice>(slaveDeviceObjs, slaveDeviceCount);
            return Sim.Run(context, deviceId, d => SetSlaves(d, given.Select(s => (s.deviceID, s.enableOSDP))));
        }

        /// <summary>Slaves on one channel (channelPort 255: all channels).</summary>
        public static int BS2_GetSlaveExDevice(IntPtr context, uint deviceId, uint channelPort, out IntPtr slaveDeviceObjs, out uint outchannelPort, out uint slaveDeviceCount)
        {
            outchannelPort = channelPort;
            return Sim.RunList(context, deviceId, d => !d.P.Rs485Ex ? null : d.Slaves.Where(s => channelPort == 255 || s.channelInfo == channelPort).ToList(),
                out slaveDeviceObjs, out slaveDeviceCount);
        }

        public static int BS2_SetSlaveExDevice(IntPtr context, uint deviceId, byte channelPort, IntPtr slaveDeviceObjs, uint slaveDeviceCount)
        {
            var given = Sim.Read<BS2Rs485SlaveDeviceEX>(slaveDeviceObjs, slaveDeviceCount);
            return Sim.Run(context, deviceId, d => !d.P.Rs485Ex ? Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED)
                : SetSlaves(d, given.Select(s => (s.deviceID, s.enableOSDP))));
        }

        private static int SetSlaves(SimDevice d, System.Collections.Generic.IEnumerable<(uint id, byte enable)> given)
        {
            foreach (var (id, enable) in given)
            {
                int i = d.Slaves.FindIndex(s => s.deviceID == id);
                if (i < 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                var s = d.Slaves[i];
                s.enableOSDP = enable;
                d.Slaves[i] = s;
            }
            return Sim.Ok;
        }

        public static int BS2_SearchWiegandDevices(IntPtr context, uint deviceId, out IntPtr wiegandDeviceObjs, out uint numWiegandDevice)
        {
            IntPtr p = IntPtr.Zero;
            uint n = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Wiegand) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                n = (uint)d.WiegandOnBus.Count;
                p = n > 0 ? Sim.ToBuffer(d.WiegandOnBus) : IntPtr.Zero;
                return Sim.Ok;
            });
            wiegandDeviceObjs = p;
            numWiegandDevice = n;
            return rc;
        }

        public static int BS2_AddWiegandDevices(IntPtr context, uint deviceId, IntPtr wiegandDeviceIds, uint numWiegandDevice)
        {
            var ids = Sim.ReadUInts(wiegandDeviceIds, numWiegandDevice);
            return Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Wiegand) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                if (ids.Any(id => !d.WiegandOnBus.Contains(id))) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND);
                d.WiegandAdded.AddRange(ids.Where(id => !d.WiegandAdded.Contains(id)));
                return Sim.Ok;
            });
        }

        public static int BS2_GetWiegandDevices(IntPtr context, uint deviceId, out IntPtr wiegandDeviceObjs, out uint numWiegandDevice)
        {
            IntPtr p = IntPtr.Zero;
            uint n = 0;
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Wiegand) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                n = (uint)d.WiegandAdded.Count;
                p = n > 0 ? Sim.ToBuffer(d.WiegandAdded) : IntPtr.Zero;
                return Sim.Ok;
            });
            wiegandDeviceObjs = p;
            numWiegandDevice = n;
            return rc;
        }

        public static int BS2_RemoveWiegandDevices(IntPtr context, uint deviceId, IntPtr wiegandDeviceIds, uint numWiegandDevice)
        {
            var ids = Sim.ReadUInts(wiegandDeviceIds, numWiegandDevice);
            return Sim.Run(context, deviceId, d =>
            {
                if (!d.P.Wiegand) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                d.WiegandAdded.RemoveAll(ids.Contains);
                return Sim.Ok;
            });
        }
    }
}
