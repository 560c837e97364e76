// Stand-in for the Torvinix device SDK (a device, not the product): restart, factory reset, firmware
// upgrade and resource update. A restart drops the connection and brings it back (disconnected, then connected).
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Torvinix
{
    public static partial class API
    {
        public static int BS2_RebootDevice(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            Sim.Reboot(d);
            return Sim.Ok;
        });

        /// <summary>Erases users, doors, schedules, access levels and groups, operators, logs, resources and every
        /// setting (back to factory values); the network settings stay so the device can be reached. Then restarts.</summary>
        public static int BS2_FactoryReset(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            d.FactoryDefaults();
            Sim.Reboot(d);
            return Sim.Ok;
        });

        /// <summary>The stand-in's firmware image starts with a text line "TVXFW major.minor.ext [revision]";
        /// the device then reports that version. Anything else is refused.</summary>
        public static int BS2_UpgradeFirmware(IntPtr context, uint deviceId, IntPtr firmwareData, uint firmwareDataLen, byte keepVerifyingSlaveDevice, OnProgressChanged progressChanged)
        {
            var head = Encoding.ASCII.GetString(Sim.ReadBytes(firmwareData, (int)Math.Min(firmwareDataLen, 64u)));
            var m = Regex.Match(head, @"^TVXFW (\d+)\.(\d+)\.(\d+)(?: (\S+))?");
            return Sim.Run(context, deviceId, d =>
            {
                if (!m.Success) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_FIRMWARE);
                var f = d.Config<BS2FactoryConfig>();
                f.firmwareVer = new BS2Version { major = byte.Parse(m.Groups[1].Value), minor = byte.Parse(m.Groups[2].Value), ext = byte.Parse(m.Groups[3].Value) };
                Sim.Text(f.firmwareRev, m.Groups[4].Success ? m.Groups[4].Value : "");
                d.Configs[typeof(BS2FactoryConfig)] = f;
                if (progressChanged != null) Sim.Post(() => progressChanged(deviceId, 100));
                Sim.Reboot(d);
                d.AddEvent(BS2EventCodeEnum.DEVICE_FIRMWARE_UPGRADED);
                return Sim.Ok;
            });
        }

        /// <summary>Keeps each resource item's bytes under (type, index).</summary>
        public static int BS2_UpdateResource(IntPtr context, uint deviceId, ref BS2ResourceElement resourceElement, byte keepVerifyingSlaveDevice, OnProgressChanged progressChanged)
        {
            var r = Sim.Copy(resourceElement);
            if (r.numResData == 0 || r.numResData > r.resData.Length) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
            var items = new byte[r.numResData][];
            for (int i = 0; i < items.Length; i++)
            {
                if (r.resData[i].data == IntPtr.Zero || r.resData[i].dataLen == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                items[i] = Sim.ReadBytes(r.resData[i].data, (int)r.resData[i].dataLen);
            }
            return Sim.Run(context, deviceId, d =>
            {
                for (int i = 0; i < items.Length; i++)
                {
                    d.Resources[(r.type, r.resData[i].index)] = items[i];
                    uint percent = (uint)((i + 1) * 100 / items.Length);
                    if (progressChanged != null) Sim.Post(() => progressChanged(deviceId, percent));
                }
                d.AddEvent(BS2EventCodeEnum.DEVICE_RESOURCE_UPDATED);
                return Sim.Ok;
            });
        }
    }
}
