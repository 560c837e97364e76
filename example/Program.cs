// The example's host: Security Center's part, played on the Genetec stand-in. It loads a site file into the
// stand-in Engine, starts the Torvinix device plug-in for the site's role, waits for one sync, prints the sync
// status the plug-in answers by request, presents cards at a simulated device, prints what followed, and stops.
// example/run.sh runs it: TORVINIX_DEVICES=example/devices.json dotnet Example.dll example/site.json <Cloud Link port>
using System;
using System.Linq;
using System.IO;
using System.Threading;
using Genetec.Sdk;
using Genetec.Sdk.Credentials;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Coverages;
using Newtonsoft.Json.Linq;
using Torvinix.DevicePlugin;
using TorvinixDeviceSyncer;

namespace Torvinix.Example
{
    /// <summary>
    /// Builds a site from the JSON file in args[0] and takes the port in args[1], then drives one
    /// sync and a few card presentations through the plug-in.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var site = JObject.Parse(File.ReadAllText(args[0]));
            var engine = new Engine();
            var role = engine.Add(new Role((string)site["role"]["name"]));
            var configuration = site["role"]["configuration"];
            foreach (var unit in configuration["cloudlinkunits"])
            {
                // Each unit host gets the port appended, e.g. "localhost" with 5000 becomes
                // "localhost:5000".
                unit["unithost"] = $"{unit["unithost"]}:{args[1]}";
            }
            role.SpecificConfiguration = configuration.ToString();
            // Maps each device id to its Device. Each device also gets a plug-in owned custom
            // entity that carries the id in XmlExtra and the device's xml.
            var readers = site["devices"].ToDictionary(d => (uint)d["id"], d =>
            {
                engine.Add(new CustomEntity((string)d["name"], SyncStatusMonitor.TorvinixDeviceCustomEntityTypeGuid) { IsOwnedByPlugin = true, XmlExtra = (string)d["id"], Xml = d["xml"].ToString() });
                // The logical id is "TorvinixDevice_" plus the device id. Door locks and sensors
                // reuse it with the relay number, e.g. device 7, relay 1 gives
                // TorvinixDevice_7_Output1 and TorvinixDevice_7_Input1.
                return engine.Add(new Device((string)d["name"], $"TorvinixDevice_{d["id"]}"));
            });
            // Schedules come before rules and rules before doors and cardholders, because each is
            // looked up by name in the map built before it; an unknown name throws
            // KeyNotFoundException.
            var schedules = site["schedules"].ToDictionary(s => (string)s["name"], s => engine.Add(new Schedule((string)s["name"], Coverage(s))));
            var rules = site["accessRules"].ToDictionary(r => (string)r["name"], r => engine.Add(new AccessRule((string)r["name"], schedules[(string)r["schedule"]].Guid)));
            foreach (var d in site["doors"])
            {
                var door = new Door((string)d["name"]);
                door.DoorSideOut.Reader.Device = readers[(uint)d["device"]].Guid;
                door.DoorLockDevice = engine.Add(new Device($"{door.Name} lock", $"TorvinixDevice_{d["device"]}_Output{d["relay"]}")).Guid;
                door.DoorSideOut.EntrySensor.Device = engine.Add(new Device($"{door.Name} sensor", $"TorvinixDevice_{d["device"]}_Input{d["relay"]}")).Guid;
                d["accessRules"].ToList().ForEach(r => door.AddAccessRule(rules[(string)r].Guid));
                engine.Add(door);
            }
            foreach (var c in site["cardholders"])
            {
                var cardholder = new Cardholder((string)c["name"]);
                c["accessRules"].ToList().ForEach(r => cardholder.AddAccessRule(rules[(string)r].Guid));
                // The bit length is four per hex digit, e.g. "1A2B" gives 16 bits. A card wins
                // over a PIN when both are given.
                CredentialFormat format = c["card"] != null ? new RawCardCredentialFormat((string)c["card"], ((string)c["card"]).Length * 4) : new KeypadCredentialFormat((string)c["pin"]);
                cardholder.AddCredential(engine.Add(new Credential($"{cardholder.Name}'s credential", format)).Guid);
                engine.Add(cardholder);
            }

            // Leaving the using block disposes the plug-in before "Stopped." is printed.
            using (var plugin = new TorvinixDevicePlugin { DatabaseConnectionString = "Server=tcp:127.0.0.1,9;Database=TorvinixPlugin;Connect Timeout=2" })
            {
                plugin.Start(engine, role.Guid);
                SyncStatusMonitor.SyncStatusInfo status = null;
                // Polls once a second, at most 120 times. It stops once at least one task has
                // succeeded and every task whose status is not None has succeeded; status stays
                // null until the first reply.
                for (int i = 0; i < 120 && !(status?.SyncTasks.Any(t => t.LastSuccessTimestamp > DateTime.MinValue) == true
                    && status.SyncTasks.All(t => t.Status == SyncManager.SyncTaskStatus.None || t.LastSuccessTimestamp > DateTime.MinValue)); i++)
                {
                    Thread.Sleep(1000);
                    // A device is listed once the plug-in has written its status.
                    status = engine.RequestManager.SendRequest<SyncStatusMonitor.SyncStatusInfoRequest, SyncStatusMonitor.SyncStatusInfo>(new SyncStatusMonitor.SyncStatusInfoRequest());
                }
                Console.WriteLine($"==> Sync status: {status?.SyncStatus}, last sync {status?.LastTriggerTimestamp:HH:mm:ss} UTC, error: {status?.LastError?.Message ?? "none"}");
                // A missing status gives an empty list, so the loop prints nothing.
                foreach (var t in status?.SyncTasks ?? new())
                {
                    Console.WriteLine($"==>   device {t.DeviceId} ({t.DeviceType}): {(t.IsDeviceOnline ? "online" : "offline")}, {t.Status}, synced {t.SyncedDoorCount} doors, {t.SyncedScheduleCount} schedules, "
                        + $"{t.SyncedAccessLevelCount} access levels, {t.SyncedAccessGroupCount} access groups, {t.SyncedUserCount} users ({t.SyncedAccessibleUserCount} with access), failed {t.FailedUserCount} users");
                }

                foreach (var p in site["presentCards"])
                {
                    uint id = (uint)p["device"];
                    // The card hex is left-padded to 64 digits, the 32 bytes of card data.
                    var ev = DeviceSimulator.PresentCard(id, Convert.FromHexString(((string)p["card"]).PadLeft(64, '0')));
                    Console.WriteLine($"==> Card {p["card"]} presented at device {id}: the device logs {(BS2EventCodeEnum)ev.code}");
                    Thread.Sleep(3000);
                    // Events with an id above the presented event's id are the ones that followed
                    // during the three-second wait.
                    var then = DeviceSimulator.Device(id).Events.Where(e => e.id > ev.id).Select(e => $"{(BS2EventCodeEnum)e.code} (door {e.doorID})").ToList();
                    Console.WriteLine("==>   then at the device: " + (then.Count > 0 ? string.Join(", ", then) : "nothing"));
                }
            }
            Console.WriteLine("==> Stopped.");
        }

        // No "days": every day; else the days of the week (0 = Sunday) with the same periods.
        private static Coverage Coverage(JToken schedule)
        {
            var daily = new DailyCoverage();
            schedule["periods"].ToList().ForEach(p => daily.CoverageItems.Add(new CoverageItem((int)p[0], (int)p[1], (int)p[2], (int)p[3])));
            if (schedule["days"] == null)
            {
                return daily;
            }
            var weekly = new WeeklyCoverage();
            var days = new[] { weekly.SundayCoverage, weekly.MondayCoverage, weekly.TuesdayCoverage, weekly.WednesdayCoverage, weekly.ThursdayCoverage, weekly.FridayCoverage, weekly.SaturdayCoverage };
            schedule["days"].ToList().ForEach(d => days[(int)d].CoverageItems.AddRange(daily.CoverageItems));
            return weekly;
        }
    }
}
