/*
 * Gives each test its own SDK server port, loopback addresses and device ids from static counters,
 * so sites in one process do not collide. It records every connection event the SDK raises in
 * Changes. Dispose releases the SDK first and then removes each device this site added to the
 * simulator.
 */
using System;
using System.Collections.Generic;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // One test's simulated devices (loopback addresses) and an initialized SDKHelperClass; both go away on Dispose.
    internal sealed class DeviceSite : IDisposable
    {
        private static uint nextId = 7000001;
        private static int nextHost = 100;
        private static ushort nextServerPort = 53001;
        private readonly List<uint> ids = new List<uint>();
        public readonly SDKHelperClass Sdk = new SDKHelperClass();
        /// <summary>
        /// The field initializer runs once per instance, so each site takes the next port, starting
        /// at 53001.
        /// </summary>
        public readonly ushort ServerPort = nextServerPort++;
        public readonly List<(uint id, bool connected)> Changes = new List<(uint, bool)>();

        public DeviceSite()
        {
            // Subscribed before InitializeSDK, so no connection event raised after initialization
            // is lost.
            Sdk.DeviceConnectionEvent += (sender, e) =>
            {
                var args = (DeviceConnectionEventArgs)e;
                lock (Changes) Changes.Add((args.deviceID, args.deviceConnected));
            };
            Assert.True(Sdk.InitializeSDK(ServerPort));
        }

        public (uint id, string ip) Add(BS2DeviceTypeEnum type, bool dialsIn = false)
        {
            var (id, ip) = (nextId++, "127.0.0." + nextHost++);
            // The site's ServerPort goes with the device, so a device that dials in reaches this
            // site's SDK.
            DeviceSimulator.AddDevice(id, type, ip, 51211, dialsIn, ServerPort);
            ids.Add(id);
            return (id, ip);
        }

        public uint Connected(BS2DeviceTypeEnum type)
        {
            // Adds a device and connects to it by IP. It asserts success and returns the id the
            // SDK reports.
            Assert.True(Sdk.ConnectDevice(Add(type).ip, out uint id));
            return id;
        }

        public void Dispose()
        {
            Sdk.ReleaseSDK();
            ids.ForEach(id => DeviceSimulator.RemoveDevice(id));
        }
    }
}
