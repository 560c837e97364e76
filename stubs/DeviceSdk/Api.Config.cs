// Stand-in for the Torvinix device SDK (a device, not the product): configuration get/set. The device
// keeps what is set and returns it on get; a configuration its model lacks answers BS_SDK_ERROR_NOT_SUPPORTED.
using System;

namespace Torvinix
{
    public static partial class API
    {
        private static int Get<T>(IntPtr context, uint deviceId, out T config) where T : struct
        {
            T result = Sim.New<T>();
            int rc = Sim.Run(context, deviceId, d =>
            {
                if (!d.Configs.TryGetValue(typeof(T), out var o)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                result = Sim.Copy((T)o);
                return Sim.Ok;
            });
            config = result;
            return rc;
        }

        private static int Set<T>(IntPtr context, uint deviceId, T config) where T : struct => Sim.Run(context, deviceId, d =>
        {
            if (!d.Configs.ContainsKey(typeof(T))) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
            d.Configs[typeof(T)] = Sim.Copy(config);
            return Sim.Ok;
        });

        /// <summary>Fills the parts of configs the device has (factory, system, display).</summary>
        public static int BS2_GetConfig(IntPtr context, uint deviceId, ref BS2Configs configs)
        {
            var c = Sim.Copy(configs);
            int rc = Sim.Run(context, deviceId, d =>
            {
                c.factoryConfig = d.Config<BS2FactoryConfig>();
                c.systemConfig = d.Config<BS2SystemConfig>();
                if (d.Configs.ContainsKey(typeof(BS2DisplayConfig))) c.displayConfig = d.Config<BS2DisplayConfig>();
                return Sim.Ok;
            });
            configs = c;
            return rc;
        }

        public static int BS2_GetFactoryConfig(IntPtr context, uint deviceId, out BS2FactoryConfig config) => Get(context, deviceId, out config);
        public static int BS2_GetSystemConfig(IntPtr context, uint deviceId, out BS2SystemConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetSystemConfig(IntPtr context, uint deviceId, ref BS2SystemConfig config) => Set(context, deviceId, config);
        public static int BS2_GetDisplayConfig(IntPtr context, uint deviceId, out BS2DisplayConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetDisplayConfig(IntPtr context, uint deviceId, ref BS2DisplayConfig config) => Set(context, deviceId, config);
        public static int BS2_GetIPConfig(IntPtr context, uint deviceId, out BS2IpConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetIPConfig(IntPtr context, uint deviceId, ref BS2IpConfig config) => Set(context, deviceId, config);
        public static int BS2_GetIPConfigExt(IntPtr context, uint deviceId, out BS2IpConfigExt config) => Get(context, deviceId, out config);
        public static int BS2_SetIPConfigExt(IntPtr context, uint deviceId, ref BS2IpConfigExt config) => Set(context, deviceId, config);
        public static int BS2_GetWlanConfig(IntPtr context, uint deviceId, out BS2WlanConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetWlanConfig(IntPtr context, uint deviceId, ref BS2WlanConfig config) => Set(context, deviceId, config);
        public static int BS2_GetRS485Config(IntPtr context, uint deviceId, out BS2Rs485Config config) => Get(context, deviceId, out config);
        public static int BS2_SetRS485Config(IntPtr context, uint deviceId, ref BS2Rs485Config config) => Set(context, deviceId, config);
        public static int BS2_GetAuthConfig(IntPtr context, uint deviceId, out BS2AuthConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetAuthConfig(IntPtr context, uint deviceId, ref BS2AuthConfig config) => Set(context, deviceId, config);
        public static int BS2_GetAuthConfigExt(IntPtr context, uint deviceId, out BS2AuthConfigExt config) => Get(context, deviceId, out config);
        public static int BS2_SetAuthConfigExt(IntPtr context, uint deviceId, ref BS2AuthConfigExt config) => Set(context, deviceId, config);
        public static int BS2_GetFingerprintConfig(IntPtr context, uint deviceId, out BS2FingerprintConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetFingerprintConfig(IntPtr context, uint deviceId, ref BS2FingerprintConfig config) => Set(context, deviceId, config);
        public static int BS2_GetFaceConfig(IntPtr context, uint deviceId, out BS2FaceConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetFaceConfig(IntPtr context, uint deviceId, ref BS2FaceConfig config) => Set(context, deviceId, config);
        public static int BS2_GetFaceConfigExt(IntPtr context, uint deviceId, out BS2FaceConfigExt config) => Get(context, deviceId, out config);
        public static int BS2_SetFaceConfigExt(IntPtr context, uint deviceId, ref BS2FaceConfigExt config) => Set(context, deviceId, config);
        public static int BS2_GetStatusConfig(IntPtr context, uint deviceId, out BS2StatusConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetStatusConfig(IntPtr context, uint deviceId, ref BS2StatusConfig config) => Set(context, deviceId, config);
        public static int BS2_GetWiegandConfig(IntPtr context, uint deviceId, out BS2WiegandConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetWiegandConfig(IntPtr context, uint deviceId, ref BS2WiegandConfig config) => Set(context, deviceId, config);
        public static int BS2_SetWiegandMultiConfig(IntPtr context, uint deviceId, ref BS2WiegandMultiConfig config) => Set(context, deviceId, config);
        public static int BS2_GetCardConfig(IntPtr context, uint deviceId, out BS2CardConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetCardConfig(IntPtr context, uint deviceId, ref BS2CardConfig config) => Set(context, deviceId, config);
        public static int BS2_GetInputConfig(IntPtr context, uint deviceId, out BS2InputConfig config) => Get(context, deviceId, out config);
        public static int BS2_GetThermalCameraConfig(IntPtr context, uint deviceId, out BS2ThermalCameraConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetThermalCameraConfig(IntPtr context, uint deviceId, ref BS2ThermalCameraConfig config) => Set(context, deviceId, config);
        public static int BS2_GetVoipConfig(IntPtr context, uint deviceId, out BS2VoipConfig config) => Get(context, deviceId, out config);
        public static int BS2_SetVoipConfig(IntPtr context, uint deviceId, ref BS2VoipConfig config) => Set(context, deviceId, config);
        public static int BS2_GetVoipConfigExt(IntPtr context, uint deviceId, out BS2VoipConfigExt config) => Get(context, deviceId, out config);
        public static int BS2_SetVoipConfigExt(IntPtr context, uint deviceId, ref BS2VoipConfigExt config) => Set(context, deviceId, config);
        /// <summary>The image-log filter: events whose main code is listed get an image (BS2_GetImageLog).</summary>
        public static int BS2_SetEventConfig(IntPtr context, uint deviceId, ref BS2EventConfig config) => Set(context, deviceId, config);
        public static int BS2_SetTriggerActionConfig(IntPtr context, uint deviceId, ref BS2TriggerActionConfig config) => Set(context, deviceId, config);

        /// <summary>The RS-485 extended configuration, with the slave devices on each channel.</summary>
        public static int BS2_GetRS485ConfigEx(IntPtr context, uint deviceId, out BS2Rs485ConfigEX config)
        {
            int rc = Get(context, deviceId, out config);
            if (rc != Sim.Ok) return rc;
            var c = config;
            Sim.Run(context, deviceId, d =>
            {
                for (int ch = 0; ch < c.channels.Length; ch++)
                {
                    var slaves = d.Slaves.FindAll(s => s.channelInfo == ch);
                    c.channels[ch].numOfDevices = (byte)Math.Min(slaves.Count, c.channels[ch].slaveDevices.Length);
                    for (int i = 0; i < c.channels[ch].numOfDevices; i++) c.channels[ch].slaveDevices[i] = slaves[i];
                }
                return Sim.Ok;
            });
            config = c;
            return rc;
        }

        /// <summary>Device clock, seconds since 1970 (UTC).</summary>
        public static int BS2_GetDeviceTime(IntPtr context, uint deviceId, out uint gmtTime)
        {
            uint t = 0;
            int rc = Sim.Run(context, deviceId, d => { t = Sim.Now(d); return Sim.Ok; });
            gmtTime = t;
            return rc;
        }

        public static int BS2_SetDeviceTime(IntPtr context, uint deviceId, uint gmtTime) => Sim.Run(context, deviceId, d =>
        {
            d.ClockOffset = gmtTime - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            d.AddEvent(BS2EventCodeEnum.DEVICE_TIME_SET);
            return Sim.Ok;
        });
    }
}
