/*
 * Converts doors between the device's native struct array and the model type. Reading copies each
 * struct out of an unmanaged buffer of Item2 entries. It maps the relay, sensor and exit button to
 * model objects only when their device ID is non-zero. Writing turns absent components back into
 * default structs, so an absent component round-trips as a zero device ID. Timeout and lock fields
 * are copied unchanged in both directions.
 */
using TorvinixDeviceSyncer.Models;
using Torvinix.SDKHelper;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System;

namespace TorvinixDeviceSyncer.Mappers
{
    internal static class DoorMapper
    {
        /// <summary>
        /// The reader is an extension method that takes the native buffer pointer and the entry
        /// count together as one tuple.
        /// </summary>
        public static IEnumerable<DeviceDoor> MapFromBS2DoorToDeviceDoor(this Tuple<IntPtr, uint> resultTuple)
        { 
            var resultingDeviceDoors = new List<DeviceDoor>();

            // A zero count skips the buffer and returns an empty list.
            if (resultTuple.Item2 > 0)
            {                
                var curDeviceDoorObj = resultTuple.Item1;
                var structSize = Marshal.SizeOf(typeof(BS2Door));

                for (int i = 0; i < resultTuple.Item2; i++)
                {
                    var doorResult = (BS2Door)Marshal.PtrToStructure(curDeviceDoorObj, typeof(BS2Door));                    
                    
                    var resultDeviceDoor = new DeviceDoor(doorResult.doorID);                    

                    resultDeviceDoor.Name = Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(doorResult.name));
                    resultDeviceDoor.EntryDeviceID = doorResult.entryDeviceID;
                    resultDeviceDoor.ExitDeviceID = doorResult.exitDeviceID;

                    // A device ID of 0 marks an unconfigured component, so Relay, Sensor and
                    // ExitButton stay null in that case.
                    if(doorResult.relay.deviceID > 0) resultDeviceDoor.Relay = new DeviceDoorRelay() { DeviceID = doorResult.relay.deviceID, Port = doorResult.relay.port };
                    if(doorResult.sensor.deviceID > 0) resultDeviceDoor.Sensor = new DeviceDoorSensor() { DeviceID = doorResult.sensor.deviceID, Port = doorResult.sensor.port, SwitchType = doorResult.sensor.switchType };
                    if(doorResult.button.deviceID > 0) resultDeviceDoor.ExitButton = new DeviceExitButton() { DeviceID = doorResult.button.deviceID, Port = doorResult.button.port, SwitchType = doorResult.button.switchType };

                    resultDeviceDoor.AutoLockTimeout = doorResult.autoLockTimeout;
                    resultDeviceDoor.HeldOpenTimeout = doorResult.heldOpenTimeout;
                    resultDeviceDoor.InstantLock = doorResult.instantLock;
                    resultDeviceDoor.LockFlags = doorResult.lockFlags;
                    resultDeviceDoor.UnlockFlags = doorResult.unlockFlags;
                    resultDeviceDoor.UnconditionalLock = doorResult.unconditionalLock;

                    resultingDeviceDoors.Add(resultDeviceDoor);                    
                    // Steps the pointer by one marshalled struct size to reach the next entry.
                    curDeviceDoorObj = curDeviceDoorObj + structSize;
                }
            }
            return resultingDeviceDoors;
        }

        public static IEnumerable<DeviceDoor> MapFromGSCDoorToDeviceDoor(this List<Genetec.Sdk.Entities.Entity> entities)
        {
            return Enumerable.Empty<DeviceDoor>();
        }

        public static IEnumerable<BS2Door> MapFromDeviceDoorToBS2Door(this IEnumerable<DeviceDoor> deviceDoors)
        {
            // The projection is lazy, so each enumeration builds fresh structs.
            return deviceDoors.Select(door =>
            {
                var doorBS2 = new BS2Door();
                doorBS2.doorID = door.Id;
                // The name is padded with NUL characters to 48 characters before encoding. A
                // 5-character ASCII name therefore becomes 48 bytes, ending in 43 zeros.
                doorBS2.name = Encoding.UTF8.GetBytes(door.Name.PadRight(48, '\0'));
                doorBS2.entryDeviceID = door.EntryDeviceID;
                doorBS2.exitDeviceID = door.ExitDeviceID;
                // A null Relay maps to a default struct. Its zero device ID is what the reader
                // treats as absent.
                doorBS2.relay = door.Relay == null ? new BS2DoorRelay() : new BS2DoorRelay
                {
                    deviceID = door.Relay.DeviceID,
                    port = door.Relay.Port
                };

                // Sensor and exit button follow the same null-to-default rule and carry the switch
                // type when present.
                doorBS2.sensor = door.Sensor == null ? new BS2DoorSensor() : new BS2DoorSensor
                {
                    deviceID = door.Sensor.DeviceID,
                    port = door.Sensor.Port,
                    switchType = door.Sensor.SwitchType
                };
                doorBS2.button = door.ExitButton == null ? new BS2ExitButton() : new BS2ExitButton
                {
                    deviceID = door.ExitButton.DeviceID,
                    port = door.ExitButton.Port,
                    switchType = door.ExitButton.SwitchType
                };

                doorBS2.autoLockTimeout = door.AutoLockTimeout;
                doorBS2.heldOpenTimeout = door.HeldOpenTimeout;
                doorBS2.instantLock = door.InstantLock;
                doorBS2.lockFlags = door.LockFlags;
                doorBS2.unlockFlags = door.UnlockFlags;
                doorBS2.unconditionalLock = door.UnconditionalLock;
                return doorBS2;
            });
        }        
    }    
}
