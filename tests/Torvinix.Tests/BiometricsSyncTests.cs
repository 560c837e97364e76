/*
 * Tests of the biometric sync, run against simulated devices and the stub SDK engine. A
 * BiometricsDatabase stands in for the extractor's custom report and is registered with the
 * engine's report manager under CustomReportId.Value, so every biometrics fetch made through the
 * engine reaches its Handler. The end-to-end tests start a SyncRig and read the device back
 * through DeviceSimulator, while the others drive BiometricsRepository, the engine's extractor
 * call, the device repository, DeviceUploader or UserMapper directly. Many checks rest on the
 * seeded bytes of BiometricsDatabase, whose first byte tells which row a device or response holds,
 * and on the fixed times T1 to T3, which decide what counts as newer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging.Core;
using TorvinixDeviceSyncer.GscRequests;
using TorvinixDeviceSyncer.Mappers;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Services;
using Xunit;

namespace Torvinix.Tests
{
    // The extractor's side of the custom report, with the rows the Security Center database would give
    // (as FillBiometricData writes them): the rows of each asked cardholder newer than the time asked from.
    internal class BiometricsDatabase
    {
        /// <summary>
        /// Each row maps a column name to its value, the way Handler copies it into the report
        /// table; tests replace or add rows between syncs to make newer data appear.
        /// </summary>
        public readonly List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
        /// <summary>
        /// Every request Handler received, deserialized; added under a lock because the stub runs
        /// each report query on a pool thread.
        /// </summary>
        public readonly List<BiometricsDataRequest> Requests = new List<BiometricsDataRequest>();

        /// <summary>
        /// Byte i is (byte)(seed * 31 + i), wrapping past 255, so the first byte names the seed:
        /// seed 1 gives 31, 2 gives 62, 3 gives 93 and 4 gives 124, the numbers the Held strings
        /// compare.
        /// </summary>
        public static byte[] Bytes(int seed, int length) => Enumerable.Range(0, length).Select(i => (byte)(seed * 31 + i)).ToArray();

        /// <summary>
        /// A face row (Type 0) with a 2048-byte image and a 512-byte template, both seeded by seed;
        /// NumOfTemplate is the integer quotient 512 / 30 = 17, which the grouping test reads back.
        /// </summary>
        public static Dictionary<string, object> Face(Guid cardholder, int seed, DateTime updated) => new Dictionary<string, object>
        {
            ["Guid"] = cardholder, ["Type"] = 0, ["FaceIndex"] = 0, ["FaceFlag"] = 1, ["Flag"] = 0, ["Reserved"] = 3, ["Reserved2"] = 3,
            ["NumOfTemplate"] = 512 / 30, ["ImageLen"] = 2048, ["ImageData"] = Bytes(seed, 2048), ["TemplateData"] = Bytes(seed, 512), ["LASTUPDATEDDATE"] = updated
        };

        /// <summary>
        /// A fingerprint row (Type 1) whose 768 data bytes are seeded by the finger index, so
        /// finger 2 starts with 62.
        /// </summary>
        public static Dictionary<string, object> Finger(Guid cardholder, int index, DateTime updated) => new Dictionary<string, object>
        {
            ["Guid"] = cardholder, ["Type"] = 1, ["Flag"] = 0, ["Index"] = index, ["Data"] = Bytes(index, 768), ["LASTUPDATEDDATE"] = updated
        };

        /// <summary>
        /// Answers the custom report: records the request, adds the extractor's columns, then
        /// copies each stored row of every asked cardholder whose LASTUPDATEDDATE is after that
        /// cardholder's asked time, in the order the request lists the cardholders.
        /// </summary>
        public Task Handler(string filterData, DataTable table)
        {
            var request = BiometricsDataRequest.Deserialize(filterData);
            lock (Requests) Requests.Add(request);
            BiometricsDataTable.AddColumns(table);
            foreach (var (cardholder, since) in request.userIdsWithTimestamp)
            {
                // Strictly later: a row at exactly the asked time is left out, so a cardholder
                // asked from T1 with only T1 rows gets nothing back.
                foreach (var values in Rows.Where(r => (Guid)r["Guid"] == cardholder && (DateTime)r["LASTUPDATEDDATE"] > since))
                {
                    var row = table.NewRow();
                    foreach (var (column, value) in values)
                    {
                        row[column] = value;
                    }
                    table.Rows.Add(row);
                }
            }
            return Task.CompletedTask;
        }
    }

    [Collection("Devices")]
    public class BiometricsSyncTests
    {
        /// <summary>
        /// Three fixed times a day apart; only their order matters to the tests.
        /// </summary>
        private static readonly DateTime T1 = new DateTime(2026, 3, 1, 9, 0, 0), T2 = T1.AddDays(1), T3 = T1.AddDays(2);

        /// <summary>
        /// Lists the user's faces and then fingers as kind, index and first data byte; with the
        /// Bytes seeding, face0:31 means the face of seed 1 and finger2:62 the fingerprint with
        /// index 2.
        /// </summary>
        private static string Held(SimDevice device, uint userId)
        {
            var (fingers, faces) = device.Biometrics(userId.ToString());
            return string.Join(" ", faces.Select(f => $"face{f.faceIndex}:{f.templateEx[0].data[0]}").Concat(fingers.Select(f => $"finger{f.index}:{f.data[0]}")));
        }

        /// <summary>
        /// User ids of the device's enroll and update success events, in event order, decoded as
        /// UTF-8 with the trailing NUL padding cut; the count shows whether a sync wrote any user.
        /// </summary>
        private static List<string> UserUpdates(SimDevice device) => device.Events
            .Where(e => e.code == (ushort)BS2EventCodeEnum.USER_ENROLL_SUCCESS || e.code == (ushort)BS2EventCodeEnum.USER_UPDATE_SUCCESS)
            .Select(e => Encoding.UTF8.GetString(e.userID).TrimEnd('\0')).ToList();

        [Fact]
        public async Task SyncUploadsNewerBiometricsOnceAndRecordsTheirTimes()
        {
            using var rig = new SyncRig(541200001, "127.0.0.21");
            var site = rig.Site;
            var database = new BiometricsDatabase();
            database.Rows.AddRange(new[] { BiometricsDatabase.Face(site.Alice.Guid, 1, T1), BiometricsDatabase.Finger(site.Bob.Guid, 1, T1), BiometricsDatabase.Finger(site.Bob.Guid, 2, T1) });
            // Registered before StartAsync, since the checks right after it expect the first sync
            // to have fetched these rows.
            site.Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value, database.Handler);
            await rig.StartAsync();

            var device = DeviceSimulator.Device(site.DeviceId);
            var gsc = rig.Manager.GscRepository;
            uint alice = gsc.GetTorvinixUserId(site.Alice.Guid), bob = gsc.GetTorvinixUserId(site.Bob.Guid);
            var users = (await rig.UsersAsync()).ToDictionary(u => u.Name, u => (u.NumFaces, u.NumFingers));
            // Alice has one face and Bob two fingers from the rows above; Carol has no rows and
            // gets none.
            Assert.Equal(((byte)1, (byte)0), users["Alice"]);
            Assert.Equal(((byte)0, (byte)2), users["Bob"]);
            Assert.Equal(((byte)0, (byte)0), users["Carol"]);
            Assert.Equal("face0:31", Held(device, alice));
            Assert.Equal("finger1:31 finger2:62", Held(device, bob));

            // The times pushed are kept on the cardholders: a new repository reads them back.
            var repository = new BiometricsRepository(site.Engine, gsc, site.CustomFieldService, null, Guid.Empty);
            await repository.InitializeAsync();
            var recorded = await repository.GetDeviceBiometricsTimestampsAsync(site.DeviceId, new List<uint> { alice, bob });
            // A kind without data keeps DateTime.MinValue: Alice has no fingerprint time and Bob
            // no face time.
            Assert.Equal(new[] { (T1, DateTime.MinValue), (DateTime.MinValue, T1) }, recorded.Select(b => (b.UserFaces.Timestamp, b.UserFingerprints.Timestamp)));

            // With no row newer than the recorded times, another sync must write no user, so the
            // count of update events stays the same.
            var updates = UserUpdates(device).Count;
            rig.Manager.SyncNow();
            await rig.SyncAsync(2);
            Assert.Equal(updates, UserUpdates(device).Count);

            // A newer face for Alice replaces hers; Bob's first face joins his fingerprints.
            database.Rows[0] = BiometricsDatabase.Face(site.Alice.Guid, 3, T2);
            database.Rows.Add(BiometricsDatabase.Face(site.Bob.Guid, 4, T3));
            rig.Manager.SyncNow();
            await rig.SyncAsync(3);
            // Only the two users with newer rows are written again; Alice's seed-3 face now starts
            // with 93 and Bob's seed-4 face with 124, next to his unchanged fingers.
            Assert.Equal(new[] { alice.ToString(), bob.ToString() }, UserUpdates(device).Skip(updates).OrderBy(id => id));
            Assert.Equal("face0:93", Held(device, alice));
            Assert.Equal("face0:124 finger1:31 finger2:62", Held(device, bob));
            Assert.Equal(0, rig.Manager.GetSyncTaskInfo(site.DeviceId).FailedUserCount);
        }

        [Fact]
        public async Task WithoutTheDatabaseTheConnectionErrorIsLoggedAndTheSyncGoesOn()
        {
            using var rig = new SyncRig(541200002, "127.0.0.22");
#pragma warning disable CS0618 // the real System.Data.SqlClient, as TorvinixDeviceSyncer uses it
            // Points at a server where the connection fails, with a two-second connect timeout and
            // no pooling so each open is a new attempt, making the biometrics fetch throw a
            // SqlException.
            var provider = new BiometricsDataActionProvider(() => new SqlConnection("Data Source=127.0.0.1,1;Connect Timeout=2;Pooling=false"));
#pragma warning restore CS0618
            // The handler builds the extractor's table through the real provider, so its
            // connection error happens inside the report query.
            rig.Site.Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value, (filterData, table) => provider.FillBiometricData(BiometricsDataRequest.Deserialize(filterData), BiometricsDataTable.AddColumns(table)));
            // The stub logger writes to the console, so the output is captured during start; the
            // synchronized wrapper keeps writes from several threads whole, and finally restores
            // the console even if start throws.
            var original = Console.Out;
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                await rig.StartAsync();
            }
            finally
            {
                Console.SetOut(original);
            }

            // The stub pads the level to five characters and puts the logger's name in brackets,
            // so the provider's error line reads "ERROR [BiometricsDataActionProvider]" and must
            // name the SqlException.
            Assert.Contains(log.ToString().Split('\n'), line => line.Contains("ERROR [BiometricsDataActionProvider]") && line.Contains("SqlException"));
            // The failed fetch still leaves all four users uploaded and no error recorded on the
            // device's sync task.
            Assert.Equal(4, (await rig.UsersAsync()).Count);
            Assert.Null(rig.Manager.GetSyncTaskInfo(rig.Site.DeviceId).LastError);
        }

        [Fact]
        public async Task ExtractorRowsAreGroupedIntoFacesAndFingerprintsPerCardholder()
        {
            // Drives the engine's extractor call directly, without a device or repository.
            var site = new SyncSite(541200003);
            var database = new BiometricsDatabase();
            database.Rows.AddRange(new[] { BiometricsDatabase.Face(site.Alice.Guid, 1, T1), BiometricsDatabase.Finger(site.Alice.Guid, 3, T1), BiometricsDatabase.Finger(site.Alice.Guid, 7, T1), BiometricsDatabase.Finger(site.Bob.Guid, 1, T2) });
            site.Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value, database.Handler);
            var request = new BiometricsDataRequest();
            // Alice is asked from MinValue, so all three of her rows come back; Bob from T1, so
            // only his T2 fingerprint does.
            request.userIdsWithTimestamp.AddRange(new[] { Tuple.Create(site.Alice.Guid, DateTime.MinValue), Tuple.Create(site.Bob.Guid, T1) });

            var response = await site.Engine.GetBiometricDataFromExtractor(request, Logger.CreateClassLogger(GetType()));

            // The request reaches the report unchanged, in a single query.
            Assert.Equal(request.userIdsWithTimestamp, database.Requests.Single().userIdsWithTimestamp);
            // Only Alice has a face row, grouped under her Guid with the row's T1 time.
            var (faceHolder, faces) = response.faces.Single();
            Assert.Equal((site.Alice.Guid, T1), (faceHolder, faces.Timestamp));
            var face = faces.Faces.Single();
            // Face fields come straight from the row: FaceFlag 1, Reserved and Reserved2 3,
            // NumOfTemplate 17 and ImageLen 2048.
            Assert.Equal((1, 3, 3, 17, 2048), ((int)face.FaceFlag, (int)face.Reserved, (int)face.Reserved2, (int)face.NumOfTemplate, (int)face.ImageLen));
            Assert.Equal(BiometricsDatabase.Bytes(1, 512), face.TemplateData);
            var fingerprints = response.fingerprints.ToDictionary(x => x.Item1, x => x.Item2);
            // Alice's fingerprints keep row order, indexes 3 then 7, and the second carries the
            // data seeded by 7.
            Assert.Equal(new byte[] { 3, 7 }, fingerprints[site.Alice.Guid].Fingerprints.Select(f => f.Index));
            Assert.Equal(BiometricsDatabase.Bytes(7, 768), fingerprints[site.Alice.Guid].Fingerprints[1].Data);
            // Bob's group takes the time of his only returned row.
            Assert.Equal(T2, fingerprints[site.Bob.Guid].Timestamp);
        }

        [Fact]
        public async Task OnlyNewerBiometricsAreReturnedWithBothKindsAndTheirUserIds()
        {
            var site = new SyncSite(541200004);
            // The user ids read below come from this loaded GscRepository.
            var gsc = await GscRepositoryTests.Loaded(site);
            var database = new BiometricsDatabase();
            database.Rows.AddRange(new[] { BiometricsDatabase.Face(site.Alice.Guid, 1, T1), BiometricsDatabase.Finger(site.Alice.Guid, 1, T1), BiometricsDatabase.Finger(site.Alice.Guid, 2, T1),
                BiometricsDatabase.Finger(site.Bob.Guid, 1, T2), BiometricsDatabase.Face(site.Carol.Guid, 2, T1) });
            site.Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value, database.Handler);
            var repository = new BiometricsRepository(site.Engine, gsc, site.CustomFieldService, null, Guid.Empty);
            await repository.InitializeAsync();
            uint alice = gsc.GetTorvinixUserId(site.Alice.Guid), bob = gsc.GetTorvinixUserId(site.Bob.Guid), carol = gsc.GetTorvinixUserId(site.Carol.Guid);
            DeviceBiometrics Held(uint id, DateTime face, DateTime fingerprints) => new DeviceBiometrics(id) { UserFaces = new UserFaces(face), UserFingerprints = new UserFingerprints(fingerprints) };
            // What the device holds: Alice is up to date at T1, Bob holds nothing, Carol holds a
            // T1 face, 999 is no cardholder's id, and a null entry; the last two yield nothing.
            var held = new List<DeviceBiometrics> { Held(alice, T1, T1), Held(bob, DateTime.MinValue, DateTime.MinValue), Held(carol, T1, DateTime.MinValue), Held(999, DateTime.MinValue, DateTime.MinValue), null };

            // Only Bob comes back: his T2 fingerprint is newer than nothing, Carol's T1 face is
            // returned by the report but is not newer than the T1 face she holds, and Alice has
            // nothing after T1.
            var bobOnly = Assert.Single(await repository.GetNewDeviceBiometricsAsync(7, held));
            Assert.Equal((bob, T2, 1, DateTime.MinValue), (bobOnly.Id, bobOnly.UserFingerprints.Timestamp, bobOnly.UserFingerprints.Fingerprints.Length, bobOnly.UserFaces.Timestamp));
            // Three cardholders are asked, the unknown id and the null left out; the asked times
            // T1, MinValue, MinValue match the earlier of each user's face and fingerprint times.
            Assert.Equal(new[] { T1, DateTime.MinValue, DateTime.MinValue }, database.Requests.Single().userIdsWithTimestamp.Select(x => x.Item2));

            // Alice's newer face comes with her fingerprints, which the answer from T1 does not hold: asked again.
            database.Rows[0] = BiometricsDatabase.Face(site.Alice.Guid, 3, T3);
            var aliceOnly = Assert.Single(await repository.GetNewDeviceBiometricsAsync(7, held.Take(1).ToList()));
            // The face time moves to T3 while the fingerprints, both indexes, keep T1.
            Assert.Equal((alice, T3, T1), (aliceOnly.Id, aliceOnly.UserFaces.Timestamp, aliceOnly.UserFingerprints.Timestamp));
            Assert.Equal(BiometricsDatabase.Bytes(3, 512), aliceOnly.UserFaces.Faces.Single().TemplateData);
            Assert.Equal(new byte[] { 1, 2 }, aliceOnly.UserFingerprints.Fingerprints.Select(f => f.Index));
        }

        [Fact]
        public async Task PushedTimesAreKeptPerDeviceOnTheCardholderAndReadAgainAfterRefresh()
        {
            var site = new SyncSite(541200005);
            var gsc = await GscRepositoryTests.Loaded(site);
            var repository = new BiometricsRepository(site.Engine, gsc, site.CustomFieldService, null, Guid.Empty);
            await repository.InitializeAsync();
            uint alice = gsc.GetTorvinixUserId(site.Alice.Guid), bob = gsc.GetTorvinixUserId(site.Bob.Guid);

            // Device 7 records T2 for Alice's face and T1 for her fingerprints.
            await repository.UpdateBiometricsTimestampsAsync(7, new List<DeviceBiometrics> { new DeviceBiometrics(alice) { UserFaces = new UserFaces(T2), UserFingerprints = new UserFingerprints(T1) } });
            var other = new BiometricsRepository(site.Engine, gsc, site.CustomFieldService, null, Guid.Empty);
            await other.InitializeAsync();
            // A second repository writes device 8's times for the same cardholder; its
            // fingerprints are left unset and read back as MinValue.
            await other.UpdateBiometricsTimestampsAsync(8, new List<DeviceBiometrics> { new DeviceBiometrics(alice) { UserFaces = new UserFaces(T3) } });
            // After Refresh the first repository also reads what the second one wrote, while
            // device 7's times stay its own.
            repository.Refresh();

            (DateTime, DateTime)[] Times(List<DeviceBiometrics> list) => list.Select(b => (b.UserFaces.Timestamp, b.UserFingerprints.Timestamp)).ToArray();
            // Bob has no recorded times, so both are MinValue.
            Assert.Equal(new[] { (T2, T1), (DateTime.MinValue, DateTime.MinValue) }, Times(await repository.GetDeviceBiometricsTimestampsAsync(7, new List<uint> { alice, bob })));
            Assert.Equal(new[] { (T3, DateTime.MinValue) }, Times(await repository.GetDeviceBiometricsTimestampsAsync(8, new List<uint> { alice })));
        }

        [Fact]
        public async Task UploadUsersRecordsTheBiometricTimesOfNewAndChangedUsers()
        {
            using var devices = new DeviceSite();
            // A connected simulated face reader; the sync site is built for the same device id.
            var id = devices.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            var site = new SyncSite(id);
            var gsc = await GscRepositoryTests.Loaded(site);
            var biometrics = new BiometricsRepository(site.Engine, gsc, site.CustomFieldService, null, Guid.Empty);
            await biometrics.InitializeAsync();
            uint alice = gsc.GetTorvinixUserId(site.Alice.Guid), bob = gsc.GetTorvinixUserId(site.Bob.Guid);
            var repository = new RepositoryFactoryForDevicePlugin().CreateTorvinixDeviceRepository(devices.Sdk);
            // Bob is already on the device before the sync; Alice is not.
            await repository.UploadNewUsersAsync(id, new[] { new DeviceUser(bob) { Name = "Bob" } });
            var device = new SyncDevice(id);
            // The device goes through Init, Commit and Push transactions in that order; Init pulls
            // Bob as the device already holds him.
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Init))
            {
                device.OnUserPulled((await repository.GetUsers(id)).Single());
            }
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Commit))
            {
                var newUser = new DeviceUser(alice) { Name = "Alice" };
                newUser.Biometrics.UserFaces = new UserFaces(T1) { Faces = new[] { new UserFace { FaceFlag = 1, ImageData = new byte[16], TemplateData = new byte[512] } } };
                // Alice is committed as a new user with a T1 face, Bob unchanged but with a T2
                // fingerprint committed apart from him.
                device.CommitUser(newUser);
                device.CommitUser(new DeviceUser(bob) { Name = "Bob" });
                device.CommitBiometrics(new DeviceBiometrics(bob) { UserFingerprints = new UserFingerprints(T2) { Fingerprints = new[] { new UserFingerprint { Index = 1, Data = new byte[768] } } } });
            }

            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Push))
            {
                // Uploads through DeviceUploader with the biometrics repository, whose recorded
                // times are checked below.
                await new DeviceUploader(device, devices.Sdk, repository, new UserClassifier(), biometrics).UploadUsersAsync();
            }

            var recorded = await biometrics.GetDeviceBiometricsTimestampsAsync(id, new List<uint> { alice, bob });
            // Each user gets only the time of the kind committed: Alice's face T1, Bob's
            // fingerprint T2.
            Assert.Equal(new[] { (T1, DateTime.MinValue), (DateTime.MinValue, T2) }, recorded.Select(b => (b.UserFaces.Timestamp, b.UserFingerprints.Timestamp)));
        }

        [Fact]
        public async Task BiometricUpdateOfAUserReadFromTheDeviceKeepsItsPin()
        {
            using var site = new DeviceSite();
            var id = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            var device = new RepositoryFactoryForDevicePlugin().CreateTorvinixDeviceRepository(site.Sdk);
            // PIN 4321 as UTF-8 bytes; once stored, the device returns its own hash of it.
            await device.UploadNewUsersAsync(id, new[] { new DeviceUser(101) { Name = "Bob", Pin = Encoding.UTF8.GetBytes("4321") } });
            var bob = (await device.GetUsers(id)).Single();
            var pinHash = bob.Pin;

            // After a restart the device's users are read back with the PIN as the device's hash.
            bob.Biometrics.UserFaces = new UserFaces(T1) { Faces = new[] { new UserFace { FaceFlag = 1, ImageData = new byte[16], TemplateData = new byte[512] } } };
            // The update sends the user as read back, whose Pin is already the device's hash.
            await device.UploadUpdatedUsersWithBiometricAsync(id, new[] { bob });

            var updated = (await device.GetUsers(id)).Single();
            Assert.Equal(1, updated.NumFaces);
            // The hash read before the update comes back unchanged, so it was not hashed a second
            // time.
            Assert.Equal(pinHash, updated.Pin);
        }

        [Fact]
        public void UploadBlobCarriesTheFaceExCountAndTheFingerprintIndexes()
        {
            var user = new DeviceUser(5) { Name = "Alice" };
            // Two faces, one with FaceFlag 0 and one with FaceFlag 1, and fingerprints with
            // indexes 3 and 7.
            user.Biometrics.UserFaces.Faces = new[] { new UserFace { FaceFlag = 0, ImageData = new byte[16], TemplateData = new byte[512] }, new UserFace { FaceFlag = 1, ImageData = new byte[16], TemplateData = new byte[512] } };
            user.Biometrics.UserFingerprints.Fingerprints = new[] { new UserFingerprint { Index = 3, Data = new byte[768] }, new UserFingerprint { Index = 7, Data = new byte[768] } };

            var blob = UserMapper.MapDeviceUserToBS2UserFaceExBlob(new[] { user }).Single();
            var withoutBiometrics = UserMapper.MapDeviceUserToBS2UserFaceExBlob(new[] { user }, false).Single();
            var plain = UserMapper.MapDeviceUserToBS2UserBlob(new[] { user }, false).Single();

            // Only the face with FaceFlag 1 is counted in the FaceEx blob.
            Assert.Equal(1, blob.user.numFaces);
            var size = Marshal.SizeOf<BS2Fingerprint>();
            // Reads each fingerprint from the unmanaged array at fingerObjs, one BS2Fingerprint
            // size apart, to check the indexes in order.
            Assert.Equal(new byte[] { 3, 7 }, Enumerable.Range(0, blob.user.numFingers).Select(i => Marshal.PtrToStructure<BS2Fingerprint>(blob.fingerObjs + i * size).index));
            // With biometrics turned off both counts are zero and no face buffer is set.
            Assert.Equal(((byte)0, (byte)0, IntPtr.Zero), (withoutBiometrics.user.numFaces, withoutBiometrics.user.numFingers, withoutBiometrics.faceExObjs));
            Assert.Equal(((byte)0, (byte)0, IntPtr.Zero), (plain.user.numFaces, plain.user.numFingers, plain.faceObjs));
            // Frees the unmanaged buffers held by the three blobs; FreeHGlobal does nothing for
            // IntPtr.Zero, so unset pointers in the list need no check.
            foreach (var buffer in new[] { blob.cardObjs, blob.faceExObjs, blob.fingerObjs, withoutBiometrics.cardObjs, withoutBiometrics.fingerObjs, plain.cardObjs })
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
