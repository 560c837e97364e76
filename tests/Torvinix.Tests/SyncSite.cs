/*
 * Fills an Engine with a plug-in role, a running Torvinix device custom entity whose XmlExtra
 * holds the device id as text, and a reader Device whose physical name ends in that id. Doors,
 * schedules, access rules and cardholders are linked to that reader and to each other by Guid. The
 * syncer tests read this data through the device's id. AddDoor and AddCardholder are public so
 * that tests can add more of the same later.
 */
using System.Linq;
using Genetec.Sdk;
using Genetec.Sdk.Credentials;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Coverages;
using Genetec.Sdk.Entities.CustomFields;
using TorvinixDeviceSyncer;

namespace Torvinix.Tests
{
    // The host's part of the syncer tests: a Security Center holding Torvinix device DeviceId (its custom
    // entity) with two doors, a weekly and a daily schedule, two access rules and four cardholders.
    internal class SyncSite
    {
        public readonly Engine Engine = new Engine();
        public readonly uint DeviceId;
        public readonly Role Role;
        public readonly CustomEntity DeviceEntity;
        public readonly Door FrontDoor, BackDoor;
        public readonly Schedule OfficeHours, Cleaning;
        public readonly AccessRule Staff, Cleaners;
        public readonly Cardholder Alice, Bob, Carol, Dave;

        public SyncSite(uint deviceId)
        {
            DeviceId = deviceId;
            Role = Engine.Add(new Role("Torvinix plug-in"));
            // XmlExtra carries the id in decimal. The DeviceType in Xml is what
            // SyncStatusMonitorTests expects to see written back.
            DeviceEntity = Engine.Add(new CustomEntity("Torvinix unit", SyncStatusMonitor.TorvinixDeviceCustomEntityTypeGuid)
            {
                IsOwnedByPlugin = true, XmlExtra = deviceId.ToString(), Xml = "{\"DeviceType\":\"BioStation 3\"}", RunningState = State.Running
            });
            // AddDoor builds the lock and sensor device names from this physical name.
            var reader = Engine.Add(new Device("Unit", $"TorvinixDevice_{deviceId}"));
            // The port numbers become relay ports 0 and 1 on the device.
            FrontDoor = AddDoor("Front door", reader, 0);
            BackDoor = AddDoor("Back door", reader, 1);

            var weekly = new WeeklyCoverage();
            foreach (var day in new[] { weekly.MondayCoverage, weekly.TuesdayCoverage, weekly.WednesdayCoverage, weekly.ThursdayCoverage, weekly.FridayCoverage })
            {
                // Monday to Friday get 8:00 to 18:00, which the mapper reads back as minutes 480
                // to 1080. Saturday and Sunday stay empty.
                day.CoverageItems.Add(new CoverageItem(8, 0, 18, 0));
            }
            OfficeHours = Engine.Add(new Schedule("Office hours", weekly));
            var daily = new DailyCoverage();
            daily.CoverageItems.Add(new CoverageItem(5, 0, 7, 0));
            // This item ends at 24:00, which reads back as minute 1439.
            daily.CoverageItems.Add(new CoverageItem(20, 0, 24, 0));
            Cleaning = Engine.Add(new Schedule("Cleaning", daily));

            Staff = Engine.Add(new AccessRule("Staff", OfficeHours.Guid));
            Cleaners = Engine.Add(new AccessRule("Cleaners", Cleaning.Guid));
            // Each rule covers one door, so the first sync yields two access levels with one door
            // schedule each.
            FrontDoor.AddAccessRule(Staff.Guid);
            BackDoor.AddAccessRule(Cleaners.Guid);

            Alice = AddCardholder("Alice", new RawCardCredentialFormat("1A2B3C4D", 32), Staff);
            Bob = AddCardholder("Bob", new KeypadCredentialFormat("4321"), Staff, Cleaners);
            Carol = AddCardholder("Carol", new WiegandStandardCredentialFormat(10, 1001), Cleaners);
            // Dave has the Staff rule but no credential, so the device gets him with no card and
            // no PIN.
            Dave = AddCardholder("Dave", null, Staff);
        }

        public ICustomFieldService CustomFieldService => Engine.GetEntity<SystemConfiguration>(SystemConfiguration.SystemConfigurationGuid).CustomFieldService;

        /// <summary>
        /// Single throws unless the cardholder has exactly one credential, so it cannot be used for
        /// Dave.
        /// </summary>
        public Credential CredentialOf(Cardholder cardholder) => Engine.GetEntity<Credential>(cardholder.Credentials.Single());

        /// <summary>
        /// The credential may be null. When it is given, it is added to the engine first and linked
        /// by its Guid before the cardholder itself is added.
        /// </summary>
        public Cardholder AddCardholder(string name, CredentialFormat credential, params AccessRule[] accessRules)
        {
            var cardholder = new Cardholder(name);
            foreach (var accessRule in accessRules)
            {
                cardholder.AddAccessRule(accessRule.Guid);
            }
            if (credential != null)
            {
                cardholder.AddCredential(Engine.Add(new Credential($"{name}'s credential", credential)).Guid);
            }
            return Engine.Add(cardholder);
        }

        /// <summary>
        /// The port picks the lock device name ending in _Output{port} and the sensor name ending
        /// in _Input{port}. The reader goes on the door's out side.
        /// </summary>
        public Door AddDoor(string name, Device reader, int port)
        {
            var door = new Door(name);
            door.DoorSideOut.Reader.Device = reader.Guid;
            door.DoorLockDevice = Engine.Add(new Device($"{name} lock", $"{reader.PhysicalName}_Output{port}")).Guid;
            door.DoorSideOut.EntrySensor.Device = Engine.Add(new Device($"{name} sensor", $"{reader.PhysicalName}_Input{port}")).Guid;
            return Engine.Add(door);
        }
    }
}
