// Stand-in for the Torvinix devices and their SDK: the device registry, each device's state and the
// helpers every API file uses. This is a simulation for running the plug-in here, not the product.
// Devices come from the JSON file named by TORVINIX_DEVICES (see README) or from DeviceSimulator.AddDevice.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Torvinix
{
    /// <summary>Stand-in-only controls: what a person or the network would do to the simulated devices.</summary>
    public static class DeviceSimulator
    {
        /// <summary>Adds (or replaces) a device. A device that dials in connects to a context initialized with its server port.</summary>
        public static SimDevice AddDevice(uint id, BS2DeviceTypeEnum type, string ip, ushort port = 51211, bool dialsIn = false, ushort serverPort = 51212)
        {
            SimDevice d;
            lock (Sim.Sync)
            {
                if (Sim.Devices.TryGetValue(id, out var old)) Sim.Disconnect(old, true);
                d = new SimDevice(id, type, ip, port, dialsIn, serverPort);
                Sim.Devices[id] = d;
            }
            Sim.Flush();
            Sim.DialInLater();
            return d;
        }

        /// <summary>Takes a device off the network (a connected one is disconnected).</summary>
        public static bool RemoveDevice(uint id)
        {
            bool removed;
            lock (Sim.Sync)
            {
                if (removed = Sim.Devices.TryGetValue(id, out var d)) { Sim.Disconnect(d, true); Sim.Devices.Remove(id); }
            }
            Sim.Flush();
            return removed;
        }

        /// <summary>The state of a simulated device, or null.</summary>
        public static SimDevice Device(uint id)
        {
            lock (Sim.Sync) return Sim.Devices.TryGetValue(id, out var d) ? d : null;
        }

        /// <summary>Adds the devices of a JSON file: [{"id":1,"type":"FACE_READER","ip":"127.0.0.2","port":51211,"dialsIn":false,"serverPort":51212,"slaves":[{"id":2,"type":"DOOR_MODULE_20","channel":0}],"wiegandDevices":[3]}].</summary>
        public static void LoadDevices(string path)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var d = AddDevice(e.GetProperty("id").GetUInt32(), ParseType(e.GetProperty("type")), e.GetProperty("ip").GetString(),
                    e.TryGetProperty("port", out var p) ? p.GetUInt16() : (ushort)51211,
                    e.TryGetProperty("dialsIn", out var di) && di.GetBoolean(),
                    e.TryGetProperty("serverPort", out var sp) ? sp.GetUInt16() : (ushort)51212);
                if (e.TryGetProperty("slaves", out var slaves))
                    foreach (var s in slaves.EnumerateArray())
                        d.AddSlave(s.GetProperty("id").GetUInt32(), ParseType(s.GetProperty("type")), s.TryGetProperty("channel", out var ch) ? ch.GetByte() : (byte)0);
                if (e.TryGetProperty("wiegandDevices", out var wds))
                    foreach (var w in wds.EnumerateArray()) d.AddWiegandDevice(w.GetUInt32());
            }
        }

        /// <summary>A card is held to the device's reader: the device decides (granted, denied, or unknown card),
        /// logs the event and pushes it to the monitoring callback. Returns the logged event.</summary>
        public static BS2Event PresentCard(uint deviceId, byte[] cardData, uint doorId = 0)
        {
            BS2Event ev;
            lock (Sim.Sync)
            {
                if (!Sim.Devices.TryGetValue(deviceId, out var d)) throw new ArgumentException("No simulated device " + deviceId);
                ev = d.DecideCard(cardData, doorId);
            }
            Sim.Flush();
            return ev;
        }

        private static BS2DeviceTypeEnum ParseType(JsonElement e) =>
            e.ValueKind == JsonValueKind.Number ? (BS2DeviceTypeEnum)e.GetUInt16() : Enum.Parse<BS2DeviceTypeEnum>(e.GetString(), true);
    }

    /// <summary>What a device model has (stand-in's own table).</summary>
    internal sealed class Profile
    {
        public string Product, Model;
        public byte Inputs, Outputs, Relays, Rs485Channels;
        public bool Display, Card, Pin, Finger, Face, FaceEx, Thermal, Voip, VoipEx, Wlan, Wiegand, Rs485Ex, Extended;
        public int CardModel = -1;

        public static readonly Dictionary<BS2DeviceTypeEnum, Profile> All = new Dictionary<BS2DeviceTypeEnum, Profile>
        {
            [BS2DeviceTypeEnum.UNKNOWN] = new Profile { Product = "Unknown Device", Model = "TVX-UNKNOWN" },
            [BS2DeviceTypeEnum.CARD_READER] = new Profile { Product = "Torvinix Card Reader", Model = "TVX-CR2", Card = true, Pin = true, Wiegand = true, Inputs = 2, Relays = 1, Rs485Channels = 1, CardModel = 1 },
            [BS2DeviceTypeEnum.FINGER_READER] = new Profile { Product = "Torvinix Fingerprint Reader", Model = "TVX-FP2", Display = true, Card = true, Pin = true, Finger = true, Wlan = true, Wiegand = true, Inputs = 2, Relays = 1, Rs485Channels = 1, CardModel = 5 },
            [BS2DeviceTypeEnum.FACE_READER] = new Profile { Product = "Torvinix Face Reader", Model = "TVX-FR2", Display = true, Card = true, Pin = true, Face = true, Voip = true, Wiegand = true, Inputs = 2, Relays = 1, Rs485Channels = 1, Extended = true, CardModel = 0 },
            [BS2DeviceTypeEnum.VISUAL_FACE_READER] = new Profile { Product = "Torvinix Visual Face Reader", Model = "TVX-VF2", Display = true, Card = true, Pin = true, Face = true, FaceEx = true, Finger = true, Thermal = true, VoipEx = true, Wlan = true, Wiegand = true, Inputs = 2, Relays = 1, Rs485Channels = 1, Extended = true, CardModel = 4 },
            [BS2DeviceTypeEnum.DOOR_MODULE_20] = new Profile { Product = "Torvinix Door Module 20", Model = "TVX-DM20", Inputs = 4, Relays = 2, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.DOOR_MODULE_21] = new Profile { Product = "Torvinix Door Module 21", Model = "TVX-DM21", Inputs = 4, Relays = 2, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.SECURE_IO_2] = new Profile { Product = "Torvinix Secure I/O 2", Model = "TVX-SIO2", Inputs = 2, Relays = 1, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.OUTPUT_MODULE] = new Profile { Product = "Torvinix Output Module", Model = "TVX-OM", Outputs = 8, Relays = 8, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.INPUT_MODULE] = new Profile { Product = "Torvinix Input Module", Model = "TVX-IM", Inputs = 8, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.IO_DEVICE] = new Profile { Product = "Torvinix I/O Device", Model = "TVX-IO", Inputs = 4, Outputs = 4, Relays = 2, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.IM_120] = new Profile { Product = "Torvinix Input Module 120", Model = "TVX-IM120", Inputs = 8, Outputs = 2, Rs485Channels = 1 },
            [BS2DeviceTypeEnum.CORESTATION_40] = new Profile { Product = "Torvinix CoreStation 40", Model = "TVX-CS40", Wiegand = true, Rs485Ex = true, Inputs = 8, Outputs = 8, Relays = 4, Rs485Channels = 4 },
        };
    }

    internal sealed class SimUser
    {
        public byte[] Id;
        public BS2User User;
        public BS2UserSetting Setting;
        public BS2UserSettingEx SettingEx;
        public byte[] Name, Pin;
        public uint[] AccessGroups;
        public List<BS2CSNCard> Cards = new List<BS2CSNCard>();
        public List<BS2Fingerprint> Fingers = new List<BS2Fingerprint>();
        public List<BS2Face> Faces = new List<BS2Face>();
        public List<BS2FaceExWarped> FacesEx = new List<BS2FaceExWarped>();
    }

    /// <summary>One simulated device: what it keeps. Tests may read it (Config, Events, ...); the SDK calls change it.</summary>
    public sealed class SimDevice
    {
        public uint Id { get; }
        public BS2DeviceTypeEnum Type { get; }
        internal readonly Profile P;
        internal readonly Dictionary<Type, object> Configs = new Dictionary<Type, object>();
        internal long ClockOffset;
        internal readonly SortedDictionary<uint, BS2Door> Doors = new SortedDictionary<uint, BS2Door>();
        internal readonly Dictionary<uint, BS2EventCodeEnum> DoorState = new Dictionary<uint, BS2EventCodeEnum>();
        internal readonly SortedDictionary<uint, CSP_BS2Schedule> Schedules = new SortedDictionary<uint, CSP_BS2Schedule>();
        internal readonly SortedDictionary<uint, BS2AccessLevel> AccessLevels = new SortedDictionary<uint, BS2AccessLevel>();
        internal readonly SortedDictionary<uint, BS2AccessGroup> AccessGroups = new SortedDictionary<uint, BS2AccessGroup>();
        internal readonly List<SimUser> Users = new List<SimUser>();
        internal readonly Dictionary<string, byte> OperatorLevels = new Dictionary<string, byte>();
        internal readonly List<BS2Rs485SlaveDeviceEX> Slaves = new List<BS2Rs485SlaveDeviceEX>();
        internal readonly List<uint> WiegandOnBus = new List<uint>(), WiegandAdded = new List<uint>();
        internal readonly List<BS2Event> EventLog = new List<BS2Event>();
        internal readonly Dictionary<uint, byte[]> Images = new Dictionary<uint, byte[]>();
        internal readonly Dictionary<(byte type, byte index), byte[]> Resources = new Dictionary<(byte, byte), byte[]>();
        internal uint NextEventId, ScanCounter;
        internal SimContext Context;
        internal API.OnLogReceivedEx Monitor;

        internal SimDevice(uint id, BS2DeviceTypeEnum type, string ip, ushort port, bool dialsIn, ushort serverPort)
        {
            Id = id;
            Type = type;
            P = Profile.All.TryGetValue(type, out var p) ? p : Profile.All[BS2DeviceTypeEnum.UNKNOWN];
            var ipc = Sim.New<BS2IpConfig>();
            ipc.connectionMode = (byte)(dialsIn ? 1 : 0);
            Sim.Text(ipc.ipAddress, ip);
            Sim.Text(ipc.subnetMask, "255.0.0.0");
            Sim.Text(ipc.gateway, "127.0.0.1");
            Sim.Text(ipc.serverAddr, "127.0.0.1");
            ipc.port = port;
            ipc.serverPort = serverPort;
            ipc.sslServerPort = (ushort)(serverPort + 1);
            ipc.mtuSize = 1500;
            ipc.baseband = 100;
            Configs[typeof(BS2IpConfig)] = ipc;
            Configs[typeof(BS2IpConfigExt)] = Sim.New<BS2IpConfigExt>();
            var f = Sim.New<BS2FactoryConfig>();
            f.deviceID = id;
            BitConverter.GetBytes(id).CopyTo(f.macAddr, 2);
            f.macAddr[0] = 0x02;
            Sim.Text(f.modelName, P.Model);
            f.boardVer = new BS2Version { major = 1 };
            f.kernelVer = new BS2Version { major = 4, minor = 1 };
            f.firmwareVer = new BS2Version { major = 1, minor = 0, ext = 0 };
            Sim.Text(f.kernelRev, "k100");
            Sim.Text(f.firmwareRev, "r100");
            Configs[typeof(BS2FactoryConfig)] = f;
            FactoryDefaults();
        }

        // ---- read access for tests and the stand-in's own users ----
        public bool Connected { get { lock (Sim.Sync) return Context != null; } }
        public bool Monitored { get { lock (Sim.Sync) return Monitor != null; } }
        /// <summary>A copy of a configuration the device keeps (default(T) if it has none of that kind).</summary>
        public T Config<T>() where T : struct { lock (Sim.Sync) return Configs.TryGetValue(typeof(T), out var o) ? Sim.Copy((T)o) : default; }
        public List<BS2Event> Events { get { lock (Sim.Sync) return EventLog.Select(e => Sim.Copy(e)).ToList(); } }
        public int UserCount { get { lock (Sim.Sync) return Users.Count; } }
        public int DoorCount { get { lock (Sim.Sync) return Doors.Count; } }
        public byte[] Resource(byte type, byte index) { lock (Sim.Sync) return Resources.TryGetValue((type, index), out var b) ? (byte[])b.Clone() : null; }
        public uint Time => Sim.Now(this);
        /// <summary>The operator level the device gives a user (0: none).</summary>
        public byte OperatorLevel(string userId) { lock (Sim.Sync) return OperatorLevels.TryGetValue(Convert.ToBase64String(Sim.Copy(new BS2AuthOperatorLevel { userID = Encoding.UTF8.GetBytes(userId) }).userID), out var l) ? l : (byte)0; }
        /// <summary>Whether the device has enabled an RS-485 slave of its bus (null: no such slave).</summary>
        public bool? SlaveEnabled(uint slaveId) { lock (Sim.Sync) return Slaves.Where(s => s.deviceID == slaveId).Select(s => (bool?)(s.enableOSDP == 1)).FirstOrDefault(); }

        /// <summary>Puts an RS-485 slave device on one of its channels.</summary>
        public void AddSlave(uint id, BS2DeviceTypeEnum type, byte channel = 0)
        {
            lock (Sim.Sync) Slaves.Add(new BS2Rs485SlaveDeviceEX { deviceID = id, deviceType = (ushort)type, connected = 1, channelInfo = channel });
        }

        /// <summary>Puts a Wiegand device on its Wiegand input.</summary>
        public void AddWiegandDevice(uint id)
        {
            lock (Sim.Sync) if (!WiegandOnBus.Contains(id)) WiegandOnBus.Add(id);
        }

        // ---- behaviour (called under Sim.Sync) ----
        internal void FactoryDefaults()
        {
            var keep = new[] { typeof(BS2IpConfig), typeof(BS2IpConfigExt), typeof(BS2FactoryConfig) };
            foreach (var t in Configs.Keys.Except(keep).ToList()) Configs.Remove(t);
            ClockOffset = 0;
            Doors.Clear(); DoorState.Clear(); Schedules.Clear(); AccessLevels.Clear(); AccessGroups.Clear();
            Users.Clear(); OperatorLevels.Clear(); WiegandAdded.Clear(); EventLog.Clear(); Images.Clear(); Resources.Clear();
            for (int i = 0; i < Slaves.Count; i++) { var s = Slaves[i]; s.enableOSDP = 0; Slaves[i] = s; }

            Configs[typeof(BS2SystemConfig)] = new BS2SystemConfig { timezone = 0, syncTime = 1 };
            var a = Sim.New<BS2AuthConfig>(); a.matchTimeout = 3; a.authTimeout = 10; Configs[typeof(BS2AuthConfig)] = a;
            var ax = Sim.New<BS2AuthConfigExt>(); ax.matchTimeout = 3; ax.authTimeout = 10; Configs[typeof(BS2AuthConfigExt)] = ax;
            var rs = Sim.New<BS2Rs485Config>();
            rs.mode = 1; rs.numOfChannels = P.Rs485Channels;
            for (int i = 0; i < rs.channels.Length; i++) { rs.channels[i].baudRate = 115200; rs.channels[i].channelIndex = (byte)i; }
            Configs[typeof(BS2Rs485Config)] = rs;
            if (P.Rs485Ex)
            {
                var rx = Sim.New<BS2Rs485ConfigEX>();
                rx.numOfChannels = P.Rs485Channels;
                for (int i = 0; i < rx.channels.Length; i++) { rx.mode[i] = 1; rx.channels[i].baudRate = 115200; rx.channels[i].channelIndex = (byte)i; }
                Configs[typeof(BS2Rs485ConfigEX)] = rx;
            }
            if (P.Display)
                Configs[typeof(BS2DisplayConfig)] = new BS2DisplayConfig { volume = 50, menuTimeout = 20, msgTimeout = 2000, backlightTimeout = 20, displayDateTime = 1, useVoice = 1 };
            if (P.Card || P.Finger || P.Face)
            {
                var st = Sim.New<BS2StatusConfig>();
                for (int i = 0; i < st.led.Length; i++) { st.led[i].enabled = 1; st.led[i].count = 1; st.led[i].signal[0] = new BS2LedSignal { color = (byte)(i % 7 + 1), duration = 500 }; }
                for (int i = 0; i < st.buzzer.Length; i++) { st.buzzer[i].enabled = 1; st.buzzer[i].count = 1; st.buzzer[i].signal[0] = new BS2BuzzerSignal { tone = 1, duration = 100 }; }
                Configs[typeof(BS2StatusConfig)] = st;
            }
            if (P.Card)
            {
                var c = Sim.New<BS2CardConfig>(); c.mifare.startBlockIndex = 4; Configs[typeof(BS2CardConfig)] = c;
            }
            if (P.Wiegand)
            {
                var w = Sim.New<BS2WiegandConfig>(); w.outPulseWidth = 40; w.outPulseInterval = 10000; w.format.length = 26;
                Configs[typeof(BS2WiegandConfig)] = w;
                Configs[typeof(BS2WiegandMultiConfig)] = Sim.New<BS2WiegandMultiConfig>();
            }
            if (P.Finger)
                Configs[typeof(BS2FingerprintConfig)] = new BS2FingerprintConfig { securityLevel = 2, sensitivity = 7, templateFormat = 0, scanTimeout = 10, advancedEnrollment = 1, lfdLevel = 0 };
            if (P.Face)
                Configs[typeof(BS2FaceConfig)] = new BS2FaceConfig { securityLevel = 2, enrollThreshold = 4, detectSensitivity = 2, enrollTimeout = 60, faceWidth = new BS2FaceWidth { min = 66, max = 250 }, searchRange = new BS2FaceSearchRange { x = 144, width = 432 }, detectDistance = new BS2FaceDetectDistance { min = 30, max = 100 } };
            if (P.FaceEx || P.Thermal)
                Configs[typeof(BS2FaceConfigExt)] = new BS2FaceConfigExt { thermalFormat = 1, thermalThresholdLow = 3200, thermalThresholdHigh = 3800, maskDetectionLevel = 1 };
            if (P.Thermal)
                Configs[typeof(BS2ThermalCameraConfig)] = new BS2ThermalCameraConfig { distance = 100, emissionRate = 98, roi = new BS2ThermalCameraROI { x = 47, y = 15, width = 24, height = 29 } };
            if (P.Wlan) Configs[typeof(BS2WlanConfig)] = Sim.New<BS2WlanConfig>();
            if (P.Voip) Configs[typeof(BS2VoipConfig)] = Sim.New<BS2VoipConfig>();
            if (P.VoipEx) { var v = Sim.New<BS2VoipConfigExt>(); v.volume = new BS2VoipVolume { speaker = 50, mic = 50 }; Configs[typeof(BS2VoipConfigExt)] = v; }
            if (P.Inputs > 0)
            {
                var ic = Sim.New<BS2InputConfig>(); ic.numInputs = P.Inputs;
                for (int i = 0; i < ic.supervised_inputs.Length; i++) ic.supervised_inputs[i].portIndex = (byte)i;
                Configs[typeof(BS2InputConfig)] = ic;
            }
            Configs[typeof(BS2EventConfig)] = Sim.New<BS2EventConfig>();
            Configs[typeof(BS2TriggerActionConfig)] = Sim.New<BS2TriggerActionConfig>();
        }

        internal SimUser FindUser(byte[] id) => Users.FirstOrDefault(u => Sim.SameId(u.Id, id));

        internal BS2Event AddEvent(BS2EventCodeEnum code, byte[] userId = null, byte[] card = null, uint doorId = 0, byte param = 0)
        {
            var ev = Sim.New<BS2Event>();
            ev.id = ++NextEventId;
            ev.dateTime = Sim.Now(this);
            ev.deviceID = Id;
            ev.code = (ushort)code;
            ev.doorID = doorId;
            ev.param = param;
            if (userId != null) Array.Copy(userId, ev.userID, Math.Min(userId.Length, ev.userID.Length));
            if (card != null) Array.Copy(card, ev.cardID, Math.Min(card.Length, ev.cardID.Length));
            var filter = Config<BS2EventConfig>();
            for (int i = 0; i < filter.numImageEventFilter && i < filter.imageEventFilter.Length; i++)
                if (filter.imageEventFilter[i].mainEventCode == (byte)((ushort)code >> 8))
                {
                    ev.image = 1;
                    Images[ev.id] = Sim.Derive("image", Id, ev.id, 1024);
                }
            EventLog.Add(ev);
            var monitor = Monitor;
            if (monitor != null)
            {
                var copy = ev;
                Sim.Post(() =>
                {
                    IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf<BS2Event>());
                    try { Marshal.StructureToPtr(copy, p, false); monitor(Id, p, P.Thermal ? 365u : 0u); }
                    finally { Marshal.FreeHGlobal(p); }
                });
            }
            return ev;
        }

        internal BS2Event DecideCard(byte[] cardData, uint doorId)
        {
            if (doorId == 0) doorId = Doors.Values.Where(x => x.entryDeviceID == Id).Select(x => x.doorID).FirstOrDefault();
            var user = Users.FirstOrDefault(u => u.Cards.Any(c => Sim.SameId(c.data, cardData)));
            if (user == null) return AddEvent(BS2EventCodeEnum.IDENTIFY_FAIL, null, cardData, doorId);
            uint now = Sim.Now(this);
            bool valid = user.User.flag != 128 && (user.Setting.endTime == 0 || user.Setting.endTime >= now) && user.Setting.startTime <= now;
            bool allowed = valid && user.AccessGroups.Where(g => g != 0 && AccessGroups.ContainsKey(g))
                .SelectMany(g => AccessGroups[g].levelUnion.accessLevels.Take(AccessGroups[g].numOflevelUnion.numAccessLevels))
                .Where(AccessLevels.ContainsKey)
                .SelectMany(l => AccessLevels[l].doorSchedules.Take(AccessLevels[l].numDoorSchedules))
                .Any(ds => (doorId == 0 || ds.doorID == doorId) && InSchedule(ds.scheduleID, now));
            return AddEvent(allowed ? BS2EventCodeEnum.ACCESS_GRANTED : BS2EventCodeEnum.ACCESS_DENIED, user.Id, cardData, doorId);
        }

        /// <summary>Schedule 1 is "always"; otherwise the device's schedule must have a period now (minutes of the day, device local time).</summary>
        private bool InSchedule(uint scheduleId, uint now)
        {
            if (scheduleId == 1) return true;
            if (!Schedules.TryGetValue(scheduleId, out var s)) return false;
            var local = DateTimeOffset.FromUnixTimeSeconds(now + Config<BS2SystemConfig>().timezone).UtcDateTime;
            BS2DaySchedule day;
            if (s.isDaily == 1)
            {
                long index = ((long)now - s.scheduleUnion.daily.startDate) / 86400;
                if (index < 0 || s.scheduleUnion.daily.numDays == 0) return false;
                day = s.scheduleUnion.daily.schedule[index % s.scheduleUnion.daily.numDays];
            }
            else day = s.scheduleUnion.weekly.schedule[(int)local.DayOfWeek];
            int minute = local.Hour * 60 + local.Minute;
            return day.periods.Take(day.numPeriods).Any(p => p.startTime <= minute && minute < p.endTime);
        }
    }

    internal sealed class SimContext
    {
        public IntPtr Handle;
        public ushort ServerPort;
        public bool Initialized;
        public uint SearchTimeout = 3;
        public readonly List<uint> Found = new List<uint>();
        public API.OnDeviceFound Found_;
        public API.OnDeviceAccepted Accepted;
        public API.OnDeviceConnected ConnectedCb;
        public API.OnDeviceDisconnected DisconnectedCb;
    }

    /// <summary>The simulation's shared state and helpers. All state is guarded by Sync; callbacks run after it is released.</summary>
    internal static class Sim
    {
        public static readonly object Sync = new object();
        public static readonly Dictionary<uint, SimDevice> Devices = new Dictionary<uint, SimDevice>();
        public static readonly Dictionary<IntPtr, SimContext> Contexts = new Dictionary<IntPtr, SimContext>();
        private static readonly HashSet<IntPtr> Buffers = new HashSet<IntPtr>();
        [ThreadStatic] private static List<Action> pending;
        public static readonly uint ServerIp = BitConverter.ToUInt32(IPAddress.Loopback.GetAddressBytes(), 0);

        static Sim()
        {
            var file = Environment.GetEnvironmentVariable("TORVINIX_DEVICES");
            if (!string.IsNullOrEmpty(file) && File.Exists(file)) DeviceSimulator.LoadDevices(file);
        }

        public static int Ok => (int)BS2ErrorCode.BS_SDK_SUCCESS;
        public static int Err(BS2ErrorCode e) => (int)e;

        /// <summary>Runs body on a device connected through this context (or only found by it, if foundOk).</summary>
        public static int Run(IntPtr ctx, uint deviceId, Func<SimDevice, int> body, bool foundOk = false)
        {
            int rc;
            lock (Sync)
            {
                if (!Contexts.TryGetValue(ctx, out var c) || !c.Initialized) return Err(BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED);
                if (!Devices.TryGetValue(deviceId, out var d) || !(d.Context == c || foundOk && c.Found.Contains(deviceId)))
                    return Err(BS2ErrorCode.BS_SDK_ERROR_CANNOT_FIND_DEVICE);
                rc = body(d);
            }
            Flush();
            return rc;
        }

        /// <summary>
        /// Hands back, in a new SDK buffer, what list gives of the device (no buffer when it gives nothing);
        /// list gives null where the device does not support the call.
        /// </summary>
        public static int RunList<T>(IntPtr ctx, uint deviceId, Func<SimDevice, IList<T>> list, out IntPtr items, out uint count) where T : struct
        {
            IntPtr p = IntPtr.Zero;
            uint n = 0;
            int rc = Run(ctx, deviceId, d =>
            {
                var all = list(d);
                if (all == null) return Err(BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
                n = (uint)all.Count;
                p = n > 0 ? ToBuffer(all) : IntPtr.Zero;
                return Ok;
            });
            items = p;
            count = n;
            return rc;
        }

        /// <summary>Queues a callback to run once the state lock is released.</summary>
        public static void Post(Action a) => (pending ??= new List<Action>()).Add(a);

        public static void Flush()
        {
            while (pending != null && pending.Count > 0)
            {
                var run = pending;
                pending = null;
                foreach (var a in run) a();
            }
        }

        public static void Connect(SimDevice d, SimContext c)
        {
            if (d.Context == c) return;
            if (d.Context != null) Disconnect(d, true);
            d.Context = c;
            var cb = c.ConnectedCb;
            if (cb != null) Post(() => cb(d.Id));
        }

        public static void Disconnect(SimDevice d, bool fire)
        {
            var c = d.Context;
            if (c == null) return;
            d.Context = null;
            d.Monitor = null;
            var cb = c.DisconnectedCb;
            if (fire && cb != null) Post(() => cb(d.Id));
        }

        /// <summary>The device restarts: its connection drops and comes back (same context).</summary>
        public static void Reboot(SimDevice d)
        {
            var c = d.Context;
            var monitor = d.Monitor;
            Disconnect(d, true);
            if (c != null) { Connect(d, c); d.Monitor = monitor; }
            d.AddEvent(BS2EventCodeEnum.DEVICE_REBOOT);
        }

        /// <summary>Devices in "dial in" mode connect to an initialized context listening on their server port.</summary>
        public static void DialInLater() => Task.Run(() =>
        {
            lock (Sync)
            {
                foreach (var d in Devices.Values.Where(x => x.Context == null))
                {
                    var ip = d.Config<BS2IpConfig>();
                    var c = ip.connectionMode == 1 ? Contexts.Values.FirstOrDefault(x => x.Initialized && x.Accepted != null && x.ServerPort == ip.serverPort) : null;
                    if (c == null) continue;
                    var accepted = c.Accepted;
                    Post(() => accepted(d.Id));
                    Connect(d, c);
                }
            }
            Flush();
        });

        public static uint Now(SimDevice d) => (uint)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() + d.ClockOffset);

        // ---- values ----
        public static void Text(byte[] target, string s)
        {
            Array.Clear(target, 0, target.Length);
            var b = Encoding.UTF8.GetBytes(s ?? "");
            Array.Copy(b, target, Math.Min(b.Length, target.Length));
        }

        public static string Text(byte[] b) => b == null ? "" : Encoding.UTF8.GetString(b).TrimEnd('\0');

        /// <summary>Equal up to trailing zero bytes (IDs and card numbers in fixed buffers).</summary>
        public static bool SameId(byte[] a, byte[] b)
        {
            int la = Trim(a), lb = Trim(b);
            if (la != lb || la == 0) return false;
            for (int i = 0; i < la; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static int Trim(byte[] a)
        {
            int n = a?.Length ?? 0;
            while (n > 0 && a[n - 1] == 0) n--;
            return n;
        }

        /// <summary>Deterministic bytes from a purpose, a device and a counter (templates, images).</summary>
        public static byte[] Derive(string purpose, uint deviceId, uint counter, int length)
        {
            var r = new byte[length];
            using var sha = System.Security.Cryptography.SHA256.Create();
            var seed = Encoding.UTF8.GetBytes($"{purpose}:{deviceId}:{counter}");
            for (int off = 0, block = 0; off < length; block++)
            {
                var h = sha.ComputeHash(seed.Concat(BitConverter.GetBytes(block)).ToArray());
                int n = Math.Min(h.Length, length - off);
                Array.Copy(h, 0, r, off, n);
                off += n;
            }
            return r;
        }

        // ---- structures: every array at its declared length, recursively ----
        private static readonly ConcurrentDictionary<Type, (FieldInfo f, int size)[]> fieldCache = new ConcurrentDictionary<Type, (FieldInfo, int)[]>();

        public static T New<T>() where T : struct => Copy(default(T));

        /// <summary>A deep copy whose arrays have their declared (ByValArray) lengths; missing arrays are allocated.</summary>
        public static T Copy<T>(T value) where T : struct => (T)CopyStruct(typeof(T), value);

        private static object CopyStruct(Type t, object src)
        {
            object r = Activator.CreateInstance(t);
            foreach (var (f, size) in fieldCache.GetOrAdd(t, Fields))
            {
                var v = src == null ? null : f.GetValue(src);
                var ft = f.FieldType;
                if (ft.IsArray)
                {
                    var sa = v as Array;
                    int n = size >= 0 ? size : sa?.Length ?? 0;
                    var et = ft.GetElementType();
                    var arr = Array.CreateInstance(et, n);
                    if (IsComposite(et))
                        for (int i = 0; i < n; i++) arr.SetValue(CopyStruct(et, sa != null && i < sa.Length ? sa.GetValue(i) : null), i);
                    else if (sa != null) Array.Copy(sa, arr, Math.Min(n, sa.Length));
                    f.SetValue(r, arr);
                }
                else if (IsComposite(ft)) f.SetValue(r, CopyStruct(ft, v));
                else if (v != null) f.SetValue(r, v);
            }
            return r;
        }

        private static bool IsComposite(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum && t != typeof(IntPtr) && t != typeof(decimal);

        private static (FieldInfo, int)[] Fields(Type t) => t.GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Select(f => (f, f.GetCustomAttribute<MarshalAsAttribute>()?.SizeConst is int s && s > 0 ? s : -1)).ToArray();

        // ---- SDK-owned buffers: allocated here, freed by BS2_ReleaseObject ----
        public static IntPtr Buffer(int bytes)
        {
            var p = Marshal.AllocHGlobal(Math.Max(1, bytes));
            lock (Buffers) Buffers.Add(p);
            return p;
        }

        public static IntPtr ToBuffer<T>(IList<T> items) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var p = Buffer(size * items.Count);
            for (int i = 0; i < items.Count; i++) Marshal.StructureToPtr(Copy(items[i]), p + i * size, false);
            return p;
        }

        public static IntPtr ToBuffer(byte[] bytes)
        {
            var p = Buffer(bytes.Length);
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return p;
        }

        public static IntPtr ToBuffer(IList<uint> values) => ToBuffer(values.SelectMany(BitConverter.GetBytes).ToArray());

        public static bool Release(IntPtr p)
        {
            lock (Buffers) if (!Buffers.Remove(p)) return false;
            Marshal.FreeHGlobal(p);
            return true;
        }

        public static T[] Read<T>(IntPtr p, uint n) where T : struct
        {
            var r = new T[p == IntPtr.Zero ? 0 : n];
            for (int i = 0; i < r.Length; i++) r[i] = Copy(Marshal.PtrToStructure<T>(p + i * Marshal.SizeOf<T>()));
            return r;
        }

        public static uint[] ReadUInts(IntPtr p, uint n) => Enumerable.Range(0, p == IntPtr.Zero ? 0 : (int)n).Select(i => (uint)Marshal.ReadInt32(p, i * 4)).ToArray();

        public static byte[] ReadBytes(IntPtr p, int length)
        {
            var b = new byte[p == IntPtr.Zero ? 0 : length];
            if (b.Length > 0) Marshal.Copy(p, b, 0, b.Length);
            return b;
        }

        /// <summary>User IDs in 32-byte slots.</summary>
        public static byte[][] ReadIds(IntPtr p, uint n) => Enumerable.Range(0, p == IntPtr.Zero ? 0 : (int)n)
            .Select(i => ReadBytes(p + i * BS2Environment.BS2_USER_ID_SIZE, BS2Environment.BS2_USER_ID_SIZE)).ToArray();
    }
}
