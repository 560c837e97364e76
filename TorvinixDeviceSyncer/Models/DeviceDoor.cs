/*
 * Models a door as synced by id: its entry and exit devices, relay, sensor and exit button, plus
 * lock timeouts and flags. The relay, sensor and exit button are small value-compared types, each
 * a device id and port, the last two with a switch type. DeviceDoor.Equals compares every property
 * except Id and reaches these nested parts through object.Equals, so null parts are handled.
 * GetHashCode uses only the name, entry device and auto-lock timeout, all three part of equality,
 * so equal doors always hash alike.
 */
namespace TorvinixDeviceSyncer.Models
{
    public class DeviceDoor : IdSyncable
    {
        public DeviceDoor(uint id) : base(id)
        {
            // Relay, Sensor and ExitButton stay null until set; equality treats two nulls as equal
            // and a null against a value as different.
            this.Name = string.Empty;
        }

        public string Name { get; set; }

        public uint EntryDeviceID { get; set; }

        public uint ExitDeviceID { get; set; }

        public DeviceDoorRelay Relay { get; set; }

        public DeviceDoorSensor Sensor { get; set; }

        public DeviceExitButton ExitButton { get; set; }

        public uint AutoLockTimeout { get; set; }

        public uint HeldOpenTimeout { get; set; }

        public byte InstantLock { get; set; }

        public byte UnlockFlags { get; set; }

        public byte LockFlags { get; set; }

        public byte UnconditionalLock { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                // Exact-type comparison, so a subclass instance never equals a DeviceDoor.
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            var deviceDoor = (DeviceDoor)obj;

            // The static Equals for the nested parts gives true for two nulls, false for one null,
            // and otherwise the part's own value comparison.
            return this.Name == deviceDoor.Name &&
                this.EntryDeviceID == deviceDoor.EntryDeviceID &&
                this.ExitDeviceID == deviceDoor.ExitDeviceID &&
                Equals(this.Relay, deviceDoor.Relay) &&
                Equals(this.Sensor, deviceDoor.Sensor) &&
                Equals(this.ExitButton, deviceDoor.ExitButton) &&
                this.AutoLockTimeout == deviceDoor.AutoLockTimeout &&
                this.HeldOpenTimeout == deviceDoor.HeldOpenTimeout &&
                this.InstantLock == deviceDoor.InstantLock &&
                this.UnlockFlags == deviceDoor.UnlockFlags &&
                this.LockFlags == deviceDoor.LockFlags &&
                this.UnconditionalLock == deviceDoor.UnconditionalLock;
        }

        public override bool Equals(Syncable other)
        {
            return this.Equals((object)other);
        }

        public override int GetHashCode()
        {
            // Hashes only the name, entry device and auto-lock timeout, so doors differing only in
            // other fields collide but stay unequal.
            return (this.Name ?? string.Empty).GetHashCode() ^
                this.EntryDeviceID.GetHashCode() ^
                this.AutoLockTimeout.GetHashCode();
        }

        public override string ToString()
        {
            // Nested parts print as "device/port"; a missing part prints as empty text.
            return $"Door ID: {this.Id}, Name: {this.Name}, Entry Device: {this.EntryDeviceID}, Exit Device: {this.ExitDeviceID}, Relay: {this.Relay}, Sensor: {this.Sensor}, Exit Button: {this.ExitButton}, " +
                $"Auto Lock Timeout: {this.AutoLockTimeout}, Held Open Timeout: {this.HeldOpenTimeout}, Instant Lock: {this.InstantLock}, Unlock Flags: {this.UnlockFlags}, Lock Flags: {this.LockFlags}, Unconditional Lock: {this.UnconditionalLock}";
        }
    }

    public class DeviceDoorRelay
    {
        public uint DeviceID { get; set; }

        public byte Port { get; set; }

        public override bool Equals(object obj)
        {
            // Value equality on device and port, so separately built relays for the same output
            // compare equal.
            return obj is DeviceDoorRelay relay && this.DeviceID == relay.DeviceID && this.Port == relay.Port;
        }

        public override int GetHashCode()
        {
            return this.DeviceID.GetHashCode() ^ this.Port.GetHashCode();
        }

        public override string ToString()
        {
            // Device 5, port 2 prints as "5/2".
            return $"{this.DeviceID}/{this.Port}";
        }
    }

    public class DeviceDoorSensor
    {
        public uint DeviceID { get; set; }

        public byte Port { get; set; }

        public byte SwitchType { get; set; }

        public override bool Equals(object obj)
        {
            // Because of the type pattern, a sensor never equals an exit button even with the same
            // values.
            return obj is DeviceDoorSensor sensor && this.DeviceID == sensor.DeviceID && this.Port == sensor.Port && this.SwitchType == sensor.SwitchType;
        }

        public override int GetHashCode()
        {
            // XOR of the three fields, the same fields Equals compares.
            return this.DeviceID.GetHashCode() ^ this.Port.GetHashCode() ^ this.SwitchType.GetHashCode();
        }

        public override string ToString()
        {
            return $"{this.DeviceID}/{this.Port} (switch {this.SwitchType})";
        }
    }

    public class DeviceExitButton
    {
        public uint DeviceID { get; set; }

        public byte Port { get; set; }

        public byte SwitchType { get; set; }

        public override bool Equals(object obj)
        {
            // Same shape as the sensor, but matched only against other exit buttons.
            return obj is DeviceExitButton button && this.DeviceID == button.DeviceID && this.Port == button.Port && this.SwitchType == button.SwitchType;
        }

        public override int GetHashCode()
        {
            return this.DeviceID.GetHashCode() ^ this.Port.GetHashCode() ^ this.SwitchType.GetHashCode();
        }

        public override string ToString()
        {
            // Printed like a sensor, with the switch type added in parentheses.
            return $"{this.DeviceID}/{this.Port} (switch {this.SwitchType})";
        }
    }
}
