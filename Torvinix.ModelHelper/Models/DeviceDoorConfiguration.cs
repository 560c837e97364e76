/*
 * Door configuration as held on a device: a name, entry and exit reader ids, optional relay,
 * sensor and exit button parts, timeouts and lock flag bytes. CompareData checks every field
 * except doorID and lets the optional parts be absent on both sides. ToString joins the same
 * fields into one string. The relay, sensor and button types each compare and print their device
 * id and port, and the sensor and button also include their switch type.
 */
using System;
using System.Linq;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceDoorConfiguration
    {
        public uint doorID { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Device ID for ENTRY reader
        /// </summary>
        public uint entryDeviceID { get; set; }
        /// <summary>
        /// Device ID for EXIT reader
        /// </summary>
        public uint exitDeviceID { get; set; }
        /// <summary>
        /// Door relay (smart cloudlink only)
        /// </summary>
        public DeviceDoorRelay relay { get; set; }
        /// <summary>
        /// Door sensor (smart cloudlink only)
        /// </summary>
        public DeviceDoorSensor sensor { get; set; }
        /// <summary>
        /// Door button (smart cloudlink only)
        /// </summary>
        public DeviceExitButton button { get; set; }
        /// <summary>
        /// Auto lock timeout
        /// ms unit
        /// (support from v.1.3.0)
        /// </summary>
        public uint autoLockTimeout { get; set; }
        /// <summary>
        /// Hold open timeout
        /// ms unit
        /// (support from v.1.3.0)
        /// </summary>
        public uint heldOpenTimeout { get; set; }
        /// <summary>
        /// instant lock
        /// </summary>
        public byte instantLock { get; set; }
        /// <summary>
        /// unlock flags
        /// </summary>
        public byte unlockFlags { get; set; }
        /// <summary>
        /// lock flags
        /// </summary>
        public byte lockFlags { get; set; }
        /// <summary>
        /// unconditionalLock
        /// </summary>
        public byte unconditionalLock { get; set; }

        public bool CompareData(DeviceDoorConfiguration other)
        {
            if (other == null)
            {
                return false;
            }
            // Each optional part follows one rule. Both null matches, null only here fails, and
            // otherwise the part's own CompareData decides, which returns false when the other
            // side is null.
            bool relayCompareStatus;
            if (this.relay == null && other.relay == null)
            {
                relayCompareStatus = true;
            }
            else if (this.relay == null)
            {
                relayCompareStatus = false;
            }
            else
            {
                relayCompareStatus = this.relay.CompareData(other.relay);
            }

            bool sensorCompareStatus;
            if (this.sensor == null && other.sensor == null)
            {
                sensorCompareStatus = true;
            }
            else if (this.sensor == null)
            {
                sensorCompareStatus = false;
            }
            else
            {
                sensorCompareStatus = this.sensor.CompareData(other.sensor);
            }

            bool buttonCompareStatus;
            if (this.button == null && other.button == null)
            {
                buttonCompareStatus = true;
            }
            else if (this.button == null)
            {
                buttonCompareStatus = false;
            }
            else
            {
                buttonCompareStatus = this.button.CompareData(other.button);
            }

            // The name check is case-insensitive through ToUpper and needs both names non-null.
            // doorID is not compared, so the same settings under two ids compare equal.
            if (this.name.ToUpper().Equals(other.name.ToUpper()) &&
                this.entryDeviceID == other.entryDeviceID &&
                this.exitDeviceID == other.exitDeviceID &&
                relayCompareStatus &&
                sensorCompareStatus &&                 
                buttonCompareStatus &&
                this.autoLockTimeout == other.autoLockTimeout &&
                this.heldOpenTimeout == other.heldOpenTimeout &&
                this.instantLock == other.instantLock &&
                this.unlockFlags == other.unlockFlags &&
                this.lockFlags == other.lockFlags &&
                this.unconditionalLock == other.unconditionalLock)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Joins the fields with no separators, leaves out doorID and skips null parts. For
        /// example, a door named "D" with entry 1, exit 2, no parts and every other number 0 gives
        /// "D12000000".
        /// </summary>
        public override string ToString()
        {
            return name +
                     entryDeviceID.ToString() +
                     exitDeviceID.ToString() +
                     (relay != null ? relay.ToString() : "") +       //OPTIONAL Retains the relay id and linked reader's id (smart terminal)
                     (sensor != null ? sensor.ToString() : "") +     //OPTIONAL Retains the sensor id and linked reader's id (smart terminal)
                     (button != null ? button.ToString() : "") +     //OPTIONAL Retains the exit button information and linked reader's id (smart terminal)
                     autoLockTimeout.ToString() +
                     heldOpenTimeout.ToString() +
                     instantLock.ToString() +
                     unlockFlags.ToString() +
                     lockFlags.ToString() +
                     unconditionalLock.ToString();
        }
    }

    /// <summary>
    /// A relay is identified by a device id and a port byte.
    /// </summary>
    public class DeviceDoorRelay
    {
        public uint deviceID { get; set; }
        public byte port { get; set; }

        public bool CompareData(DeviceDoorRelay other)
        {
            if (other == null)
            {
                return false;
            }
            // Both the device id and the port must match, and a null other gives false.
            return this.deviceID == other.deviceID && this.port == other.port;
        }

        public override string ToString()
        {
            // Device 12 and port 3 give "123".
            return deviceID.ToString() + port.ToString();
        }
    }

    public class DeviceDoorSensor
    {
        public uint deviceID { get; set; }
        public byte port { get; set; }
        public byte switchType { get; set; }   // 0: ACTIVE
                                                    // 1: PASSIVE
        public bool CompareData(DeviceDoorSensor other)
        {
            if (other == null)
            {
                return false;
            }
            // All three fields must match; the switchType byte is compared as a raw value.
            return this.deviceID == other.deviceID && this.port == other.port && this.switchType == other.switchType;
        }

        public override string ToString()
        {
            // Device 5, port 2 and switch type 1 give "521".
            return deviceID.ToString() + port.ToString() + switchType.ToString();
        }
    }

    /// <summary>
    /// Same fields and comparison as the sensor, kept as its own type so each part's CompareData
    /// takes only its own kind.
    /// </summary>
    public class DeviceExitButton
    {
        public uint deviceID { get; set; }
        public byte port { get; set; }
        public byte switchType { get; set; }   // 0: ACTIVE
        // 1: PASSIVE
        public bool CompareData(DeviceExitButton other)
        {
            if (other == null)
            {
                return false;
            }
            return this.deviceID == other.deviceID && this.port == other.port && this.switchType == other.switchType;
        }
        public override string ToString()
        {
            return deviceID.ToString() + port.ToString() + switchType.ToString();
        }
    }

}
