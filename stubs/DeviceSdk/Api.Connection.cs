// Stand-in for the Torvinix device SDK (a device, not the product): context, discovery, connection,
// device information and SDK buffers. Connection callbacks fire as a device's would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Torvinix
{
    public static partial class API
    {
        public delegate void OnDeviceFound(uint deviceId);
        public delegate void OnDeviceAccepted(uint deviceId);
        public delegate void OnDeviceConnected(uint deviceId);
        public delegate void OnDeviceDisconnected(uint deviceId);
        public delegate void OnCheckGlobalAPBViolation(uint deviceId, ushort seq);
        /// <summary>A device event: device id, a BS2Event valid during the call, the measured temperature (x10 °C, 0 if none).</summary>
        public delegate void OnLogReceivedEx(uint deviceId, IntPtr log, uint temperature);
        public delegate void OnProgressChanged(uint deviceId, uint progressPercentage);
        public delegate void OnReadyToScan(uint deviceId, uint sequence);
        public delegate int IsAcceptableUserID(IntPtr userId);

        /// <summary>Product name of every device type the simulator reports.</summary>
        public static readonly Dictionary<BS2DeviceTypeEnum, string> productNameDictionary =
            Profile.All.ToDictionary(x => x.Key, x => x.Value.Product);

        public static IntPtr BS2_AllocateContext()
        {
            lock (Sim.Sync)
            {
                var c = new SimContext { Handle = Marshal.AllocHGlobal(1) };
                Sim.Contexts[c.Handle] = c;
                return c.Handle;
            }
        }

        public static void BS2_ReleaseContext(IntPtr context)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c)) return;
                foreach (var d in Sim.Devices.Values.Where(x => x.Context == c)) Sim.Disconnect(d, false);
                Sim.Contexts.Remove(context);
                Marshal.FreeHGlobal(context);
            }
        }

        public static int BS2_SetServerPort(IntPtr context, ushort serverPort)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                c.ServerPort = serverPort;
                return Sim.Ok;
            }
        }

        public static int BS2_Initialize(IntPtr context)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c)) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                c.Initialized = true;
                return Sim.Ok;
            }
        }

        public static int BS2_SetDeviceEventListener(IntPtr context, OnDeviceFound found, OnDeviceAccepted accepted, OnDeviceConnected connected, OnDeviceDisconnected disconnected)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                c.Found_ = found; c.Accepted = accepted; c.ConnectedCb = connected; c.DisconnectedCb = disconnected;
            }
            Sim.DialInLater();
            return Sim.Ok;
        }

        public static int BS2_SetDeviceSearchingTimeout(IntPtr context, uint seconds)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                if (seconds == 0) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM);
                c.SearchTimeout = seconds;
                return Sim.Ok;
            }
        }

        /// <summary>Every simulated device answers the search at once; OnDeviceFound fires for each before this returns.</summary>
        public static int BS2_SearchDevices(IntPtr context)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                c.Found.Clear();
                c.Found.AddRange(Sim.Devices.Keys.OrderBy(x => x));
                var cb = c.Found_;
                if (cb != null) foreach (var id in c.Found) Sim.Post(() => cb(id));
            }
            Sim.Flush();
            return Sim.Ok;
        }

        public static int BS2_GetDevices(IntPtr context, out IntPtr deviceListObj, out uint numDevice)
        {
            deviceListObj = IntPtr.Zero;
            numDevice = 0;
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                var ids = c.Found.Where(Sim.Devices.ContainsKey).ToList();
                deviceListObj = Sim.ToBuffer(ids);
                numDevice = (uint)ids.Count;
                return Sim.Ok;
            }
        }

        /// <summary>Connects a device found by the last search (or already connected here).</summary>
        public static int BS2_ConnectDevice(IntPtr context, uint deviceId)
        {
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                if (!Sim.Devices.TryGetValue(deviceId, out var d) || d.Context != c && !c.Found.Contains(deviceId))
                    return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_CANNOT_FIND_DEVICE);
                Sim.Connect(d, c);
            }
            Sim.Flush();
            return Sim.Ok;
        }

        /// <summary>Connects the device at this address and port; BS_SDK_ERROR_EXIST when it is already connected here.</summary>
        public static int BS2_ConnectDeviceViaIP(IntPtr context, IntPtr deviceAddress, ushort devicePort, out uint deviceId)
        {
            deviceId = 0;
            string ip = Marshal.PtrToStringAnsi(deviceAddress);
            int rc;
            lock (Sim.Sync)
            {
                if (!Sim.Contexts.TryGetValue(context, out var c) || !c.Initialized) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                var d = Sim.Devices.Values.FirstOrDefault(x =>
                {
                    var ipc = x.Config<BS2IpConfig>();
                    return Sim.Text(ipc.ipAddress) == ip && ipc.port == devicePort;
                });
                if (d == null) return Sim.Err(BS2ErrorCode.BS_SDK_ERROR_CANNOT_CONNECT_SOCKET);
                deviceId = d.Id;
                rc = d.Context == c ? Sim.Err(BS2ErrorCode.BS_SDK_ERROR_EXIST) : Sim.Ok;
                Sim.Connect(d, c);
            }
            Sim.Flush();
            return rc;
        }

        public static int BS2_DisconnectDevice(IntPtr context, uint deviceId) => Sim.Run(context, deviceId, d =>
        {
            Sim.Disconnect(d, true);
            return Sim.Ok;
        });

        /// <summary>Works on devices found by a search as well as on connected ones.</summary>
        public static int BS2_GetDeviceInfo(IntPtr context, uint deviceId, out BS2SimpleDeviceInfo deviceInfo)
        {
            var info = new BS2SimpleDeviceInfo();
            int rc = Sim.Run(context, deviceId, d => { info = Info(d); return Sim.Ok; }, true);
            deviceInfo = info;
            return rc;
        }

        public static int BS2_GetDeviceInfoEx(IntPtr context, uint deviceId, out BS2SimpleDeviceInfo deviceInfo, out BS2SimpleDeviceInfoEx deviceInfoEx)
        {
            var info = new BS2SimpleDeviceInfo();
            var ex = new BS2SimpleDeviceInfoEx();
            int rc = Sim.Run(context, deviceId, d =>
            {
                info = Info(d);
                ex.supported = (d.P.Finger ? 0x10000u : 0) | (d.P.Face ? 0x20000u : 0) | (d.P.FaceEx ? 0x40000u : 0);
                return Sim.Ok;
            }, true);
            deviceInfo = info;
            deviceInfoEx = ex;
            return rc;
        }

        public static int BS2_GetDeviceCapabilities(IntPtr context, uint deviceId, out BS2DeviceCapabilities capabilities)
        {
            var cap = Sim.New<BS2DeviceCapabilities>();
            int rc = Sim.Run(context, deviceId, d =>
            {
                var p = d.P;
                cap.maxUsers = p.Card || p.Finger || p.Face ? 10000u : 0u;
                cap.maxInputPorts = p.Inputs;
                cap.maxOutputPorts = p.Outputs;
                cap.maxRelays = p.Relays;
                cap.maxRS485Channels = p.Rs485Channels;
                cap.systemSupported = (uint)((p.FaceEx ? BS2SystemFunctionSupported.CAMERA | BS2SystemFunctionSupported.FACE_EX : 0)
                    | (p.Card || p.Finger || p.Face ? BS2SystemFunctionSupported.TAMPER : 0) | (p.Wlan ? BS2SystemFunctionSupported.WIRELESS_LAN : 0)
                    | (p.Display ? BS2SystemFunctionSupported.DISPLAY : 0) | (p.Thermal ? BS2SystemFunctionSupported.THERMAL | BS2SystemFunctionSupported.WEARING_MASK_DETECTION : 0)
                    | (p.VoipEx ? BS2SystemFunctionSupported.VOIP_EX : 0));
                cap.functionSupported = (uint)((p.FaceEx ? BS2CommFunctionSupported.RTSP | BS2CommFunctionSupported.VISUAL_QR : 0) | (p.Finger || p.Face ? BS2CommFunctionSupported.LFD : 0));
                cap.functionExSupported = (uint)(p.Rs485Ex ? BS2MainBoardFunctionSupported.SECUREIO_SETTABLE | BS2MainBoardFunctionSupported.SECUREIO_CENTALIZED : 0);
                cap.authSupported.extendedMode = (byte)(p.Extended ? 1 : 0);
                if (p.Extended)
                {
                    BitConverter.GetBytes(p.Face ? 0x3Fu : 0u).CopyTo(cap.authSupported.auth, 0);       // face
                    BitConverter.GetBytes(p.Finger ? 0x3Fu : 0u).CopyTo(cap.authSupported.auth, 4);     // fingerprint
                    BitConverter.GetBytes(p.Card ? 0x3Fu : 0u).CopyTo(cap.authSupported.auth, 8);       // card
                    BitConverter.GetBytes(p.Pin ? 0x07u : 0u).CopyTo(cap.authSupported.auth, 12);       // id
                }
                else
                {
                    cap.authSupported.auth[0] = (byte)(p.Finger ? 0x0F : 0);
                    cap.authSupported.auth[1] = (byte)(p.Card ? 0x0F : 0);
                    cap.authSupported.auth[2] = (byte)(p.Pin ? 0x07 : 0);
                }
                return Sim.Ok;
            });
            capabilities = cap;
            return rc;
        }

        /// <summary>Card model of a model name (0, 1, 4, 5: MIFARE-capable readers); no context.</summary>
        public static int BS2_GetCardModel(IntPtr modelName, out ushort cardModel)
        {
            string name = Marshal.PtrToStringAnsi(modelName);
            var p = Profile.All.Values.FirstOrDefault(x => x.Model == name);
            cardModel = (ushort)(p != null && p.CardModel >= 0 ? p.CardModel : 0);
            return p != null && p.CardModel >= 0 ? Sim.Ok : Sim.Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
        }

        /// <summary>Frees a buffer this SDK returned; anything else is left alone.</summary>
        public static void BS2_ReleaseObject(IntPtr obj) => Sim.Release(obj);

        private static BS2SimpleDeviceInfo Info(SimDevice d)
        {
            var ip = d.Config<BS2IpConfig>();
            var p = d.P;
            return new BS2SimpleDeviceInfo
            {
                id = d.Id,
                type = (ushort)d.Type,
                connectionMode = ip.connectionMode,
                ipv4Address = IPAddress.TryParse(Sim.Text(ip.ipAddress), out var a) ? BitConverter.ToUInt32(a.GetAddressBytes(), 0) : 0,
                port = ip.port,
                connectedIP = d.Context != null ? Sim.ServerIp : 0,
                maxNumOfUser = p.Card || p.Finger || p.Face ? 10000u : 0u,
                userNameSupported = (byte)(p.Display ? 1 : 0),
                pinSupported = (byte)(p.Pin ? 1 : 0),
                cardSupported = (byte)(p.Card ? 1 : 0),
                fingerSupported = (byte)(p.Finger ? 1 : 0),
                faceSupported = (byte)(p.Face ? 1 : 0),
                wlanSupported = (byte)(p.Wlan ? 1 : 0),
                wiegandSupported = (byte)(p.Wiegand ? 1 : 0),
                voipSupported = (byte)(p.Voip ? 1 : 0),
                rs485ExSupported = (byte)(p.Rs485Ex ? 1 : 0),
            };
        }
    }
}
