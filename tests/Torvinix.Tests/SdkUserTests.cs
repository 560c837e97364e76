/*
 * Exercises user management on simulated devices: enrolment, reads, partial updates and deletion
 * through V2 calls on raw BS2UserBlob structures. It also covers Guid-based cardholder calls,
 * super admin and operator handling, and wiping a device's data. Helpers build blobs the way the
 * sync engine does and copy structures into unmanaged memory for their card, finger and face
 * pointers. Blobs read back hold unmanaged pointers of their own, which the tests pass to
 * ReleaseUserBlobObjects, and ID lists are released through BS2_ReleaseObject. Most tests end by
 * checking that the unconnected device ID 4242 fails, either by throwing or by returning a false
 * status.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: users, credentials and operators on a simulated device.
    [Collection("Devices")]
    public class SdkUserTests
    {
        /// <summary>
        /// Copies the items back to back into one unmanaged block, placing item i at offset i times
        /// the marshalled size. An empty array still gets one byte, so a usable pointer comes back.
        /// </summary>
        internal static IntPtr Alloc<T>(params T[] items) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            var p = Marshal.AllocHGlobal(Math.Max(1, size * items.Length));
            // The false argument tells StructureToPtr not to free an old structure at the target,
            // which is freshly allocated memory here.
            for (int i = 0; i < items.Length; i++) Marshal.StructureToPtr(items[i], p + i * size, false);
            return p;
        }

        internal static BS2CSNCard Card(params byte[] data)
        {
            // Builds a card of type 1 and size 32 whose leading data bytes are the given ones.
            // Passing more bytes than the buffer holds would make CopyTo throw.
            var c = Util.AllocateStructure<BS2CSNCard>();
            (c.type, c.size) = (1, 32);
            data.CopyTo(c.data, 0);
            return c;
        }

        /// <summary>A user as the sync engine builds one: text ID, name, PIN, access group, cards (freed by the enrolment).</summary>
        internal static BS2UserBlob User(string id, string name, string pin, uint group, params BS2CSNCard[] cards)
        {
            var b = Util.AllocateStructure<BS2UserBlob>();
            Encoding.UTF8.GetBytes(id).CopyTo(b.user.userID, 0);
            Encoding.UTF8.GetBytes(name).CopyTo(b.name, 0);
            Encoding.UTF8.GetBytes(pin).CopyTo(b.pin, 0);
            b.accessGroupId[0] = group;
            b.user.numCards = (byte)cards.Length;
            // With no cards the pointer stays zero rather than allocating, matching numCards 0.
            b.cardObjs = cards.Length > 0 ? Alloc(cards) : IntPtr.Zero;
            return b;
        }

        /// <summary>
        /// Trailing NULs left in the fixed-size buffers are cut to get the plain text.
        /// </summary>
        private static string Text(byte[] b) => Encoding.UTF8.GetString(b).TrimEnd('\0');

        /// <summary>
        /// Reads n consecutive 32-byte entries as UTF-8 strings and then releases the SDK-owned
        /// list, so the pointer must not be used after this call.
        /// </summary>
        private static string[] Ids((IntPtr ptr, uint n) list)
        {
            var r = Enumerable.Range(0, (int)list.n).Select(i => Marshal.PtrToStringUTF8(list.ptr + 32 * i)).ToArray();
            API.BS2_ReleaseObject(list.ptr);
            return r;
        }

        [Fact]
        public async Task EnrollsReadsUpdatesAndDeletesUsersV2()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            // Ann carries two cards, one fingerprint and one face, while Bob has one card and an
            // empty PIN.
            var ann = User("101", "Ann", "1234", 1, Card(0x12, 0x34), Card(0x56));
            var finger = Util.AllocateStructure<BS2Fingerprint>();
            finger.data[0] = 7;
            (ann.user.numFingers, ann.fingerObjs) = (1, Alloc(finger));
            var face = Util.AllocateStructure<BS2Face>();
            (face.imageLen, face.templateData[0]) = (10, 9);
            (ann.user.numFaces, ann.faceObjs) = (1, Alloc(face));
            await sdk.EnrollUserV2(dev, new[] { ann, User("102", "Bob", "", 2, Card(0x78)) });

            // Each line formats ID, name, card/finger/face counts and first access group, so 2/1/1
            // g1 means Ann's two cards, one finger and one face in group 1.
            var details = await sdk.GetUserDetailsV2(dev, new() { 101, 102 });
            Assert.Equal(new[] { "101 Ann 2/1/1 g1", "102 Bob 1/0/0 g2" },
                details.Select(u => $"{Text(u.user.userID)} {Text(u.name)} {u.user.numCards}/{u.user.numFingers}/{u.user.numFaces} g{u.accessGroupId[0]}"));
            Assert.NotEqual(new byte[32], details[0].pin); // hashed
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetUserDetailsV2(dev, new() { 101, 999 })); // 999 is not on the device

            var (ok, _, usage) = sdk.GetUserFromDevice(dev);
            Assert.True(ok);
            // The counts span both users: 2 users, 2 + 1 = 3 cards, one finger and one face.
            Assert.Equal((2, 3, 1, 1), (usage.userCountOnDevice, usage.cardCountOnDevice, usage.fingerCountOnDevice, usage.faceCountOnDevice));
            // Card data reads back as dash-separated hex padded with zero bytes, so cutting at the
            // first -00 turns 12-34-00-… into 12-34.
            Assert.Equal(new[] { "12-34", "56", "78" }, usage.userInformation.SelectMany(u => u.cards).Select(c => c.cardData.Substring(0, c.cardData.IndexOf("-00"))));

            var all = await sdk.GetAllUserInfoV2(dev);
            Assert.Equal(new[] { "Ann", "Bob" }, all.Select(u => Text(u.name)));
            Assert.Equal(0x78, Marshal.PtrToStructure<BS2CSNCard>(all[1].cardObjs).data[0]);
            // The read blobs own unmanaged card and biometric objects, released here once the line
            // above has read the last of them.
            all.ForEach(sdk.ReleaseUserBlobObjects);
            // The synchronous and async ID calls both return the users in enrolment order.
            Assert.Equal(new[] { "101", "102" }, Ids(sdk.GetUserIdsV2(dev).ToValueTuple()));
            Assert.Equal(new[] { "101", "102" }, Ids((await sdk.GetUserIdsV2Async(dev)).ToValueTuple()));
            var small = await sdk.GetUserInfoSmallV2(dev, 102);
            Assert.Equal(("Bob", (byte)1), (Text(small[0].name), small[0].user.numCards));

            // With the biometrics flag false, cards and group are replaced, taking Bob down to no
            // card. The stored finger and face stay, as the expected 1/1/1 shows.
            await sdk.PartialUpdateUsersV2(dev, new[] { User("101", "Ann Lee", "", 3, Card(0x9A)), User("102", "Bob Roe", "", 2) }, false);
            details = await sdk.GetUserDetailsV2(dev, new() { 101, 102 });
            Assert.Equal(new[] { "Ann Lee 1/1/1 g3", "Bob Roe 0/0/0 g2" },
                details.Select(u => $"{Text(u.name)} {u.user.numCards}/{u.user.numFingers}/{u.user.numFaces} g{u.accessGroupId[0]}"));

            await sdk.DeleteUsersV2(dev, new uint[] { 101 });
            Assert.Equal(new[] { "102" }, Ids(sdk.GetUserIdsV2(dev).ToValueTuple()));
            await sdk.DeleteAllUsersV2(dev);
            Assert.Equal(0u, sdk.GetUserIdsV2(dev).Item2);

            await Assert.ThrowsAnyAsync<Exception>(() => sdk.EnrollUserV2(4242, new[] { User("1", "X", "", 1) }));
            // A partial update only changes users already on the device, so an unknown ID fails.
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.PartialUpdateUsersV2(dev, new[] { User("555", "Nobody", "", 1) }, false));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetAllUserInfoV2(4242));
            // Assert.Throws requires exactly Exception, not a subclass, from the synchronous ID
            // call.
            Assert.Throws<Exception>(() => sdk.GetUserIdsV2(4242));
            Assert.False(sdk.GetUserFromDevice(4242).Item1);
            Assert.False(new SDKHelperClass().GetUserFromDevice(dev).Item1); // SDK not initialized
            var (counted, _, none) = sdk.GetUserFromDevice(site.Connected(BS2DeviceTypeEnum.CORESTATION_40)); // keeps no users
            Assert.Equal((true, 0), (counted, none.userCountOnDevice));
            // User 101 was deleted above, so the small read now fails.
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetUserInfoSmallV2(dev, 101));
        }

        [Fact]
        public async Task PartialUpdateWithBiometricsSendsFingersAndFaces()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            await sdk.EnrollUserV2(dev, new[] { User("101", "Ann", "", 1, Card(0x12)) });
            var ann = User("101", "Ann Lee", "", 1, Card(0x12));
            (ann.user.numFingers, ann.fingerObjs) = (2, Alloc(Util.AllocateStructure<BS2Fingerprint>(), Util.AllocateStructure<BS2Fingerprint>()));
            var face = Util.AllocateStructure<BS2Face>();
            face.imageLen = 10;
            (ann.user.numFaces, ann.faceObjs) = (1, Alloc(face));
            // Flag true sends fingers and faces as well, so Ann goes from none to two fingers and
            // one face while keeping one card.
            await sdk.PartialUpdateUsersV2(dev, new[] { ann }, true);
            var details = await sdk.GetUserDetailsV2(dev, new() { 101 });
            Assert.Equal("Ann Lee 1/2/1", $"{Text(details[0].name)} {details[0].user.numCards}/{details[0].user.numFingers}/{details[0].user.numFaces}");
        }

        [Fact]
        public async Task EnrollsAndUpdatesVisualFaceUsers()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            // Each face user gets one fingerprint, the given number of copies of one warped face
            // template, and the given cards.
            BS2UserFaceExBlob FaceUser(string id, string name, int faces, params BS2CSNCard[] cards)
            {
                var b = Util.AllocateStructure<BS2UserFaceExBlob>();
                Encoding.UTF8.GetBytes(id).CopyTo(b.user.userID, 0);
                Encoding.UTF8.GetBytes(name).CopyTo(b.name, 0);
                b.accessGroupId[0] = 1;
                b.settingEx.faceAuthMode = 11;
                (b.user.numCards, b.cardObjs) = ((byte)cards.Length, cards.Length > 0 ? Alloc(cards) : IntPtr.Zero);
                var f = Util.AllocateStructure<BS2FaceExWarped>();
                f.templateEx[0].data[0] = 5;
                (b.user.numFaces, b.faceExObjs) = ((byte)faces, faces > 0 ? Alloc(Enumerable.Repeat(f, faces).ToArray()) : IntPtr.Zero);
                (b.user.numFingers, b.fingerObjs) = (1, Alloc(Util.AllocateStructure<BS2Fingerprint>()));
                return b;
            }

            await sdk.EnrollUserExV2(dev, new[] { FaceUser("201", "Cy", 1, Card(0x21)), FaceUser("202", "Di", 2) });
            var usage = sdk.GetUserFromDevice(dev).Item3;
            // Cy and Di add up to one card, two fingers and 1 + 2 = 3 faces.
            Assert.Equal((2, 1, 2, 3), (usage.userCountOnDevice, usage.cardCountOnDevice, usage.fingerCountOnDevice, usage.faceCountOnDevice));

            // Cards and faces are both replaced, down to zero where the blob has none, so Cy loses
            // the card and Di loses both faces.
            await sdk.PartialUpdateUsersFaceExV2(dev, new[] { FaceUser("201", "Cy Ray", 2), FaceUser("202", "Di Fox", 0, Card(0x22), Card(0x23)) });
            var details = await sdk.GetUserDetailsV2(dev, new() { 201, 202 });
            Assert.Equal(new[] { "Cy Ray 0/2", "Di Fox 2/0" }, details.Select(u => $"{Text(u.name)} {u.user.numCards}/{u.user.numFaces}"));

            await Assert.ThrowsAnyAsync<Exception>(() => sdk.EnrollUserExV2(4242, new[] { FaceUser("1", "X", 0) }));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.PartialUpdateUsersFaceExV2(dev, new[] { FaceUser("999", "Nobody", 0) }));
        }

        [Fact]
        public async Task ReadsAndRemovesCardholdersByGuid()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.FINGER_READER);
            var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // The user IDs are Guids in 32-digit uppercase hex form without dashes, plus a plain
            // numeric user 7.
            await sdk.EnrollUserV2(dev, ids.Select((g, i) => User(g.ToString("N").ToUpper(), "Holder" + i, "", 1, Card((byte)(i + 1)))).Append(User("7", "Mapped", "", 1)).ToList());

            var (ok, _, listed) = sdk.GetAllUserIdList(dev);
            Assert.True(ok);
            Assert.Equal(ids, listed); // "7" is no Guid
            var (read, _, blobs) = sdk.GetUserDetails(dev, ids.ToList());
            Assert.True(read);
            Assert.Equal(new[] { "Holder0", "Holder1" }, blobs.Select(b => Text(b.name)));

            var mapping = new ConcurrentDictionary<Guid, int>();
            // With the mapping flag false, the call removes the user enrolled under the first
            // Guid.
            Assert.True(sdk.RemoveCardholdersFromDevice(dev, new[] { ids[0] }, ref mapping, false).Item1);
            Assert.Equal(new[] { ids[1] }, sdk.GetAllUserIdList(dev).Item3);
            var mapped = Guid.NewGuid();
            mapping[mapped] = 7;
            // With the flag true, the mapping turns the Guid into user 7. Of the three enrolled
            // users, only the second Guid user remains.
            Assert.True(sdk.RemoveCardholdersFromDevice(dev, new[] { mapped }, ref mapping, true).Item1);
            Assert.Equal(1, sdk.GetUserFromDevice(dev).Item3.userCountOnDevice);
            Assert.True(sdk.DeleteAllUsersInDevice(dev).Item1);
            Assert.Empty(sdk.GetAllUserIdList(dev).Item3);

            Assert.False(sdk.GetAllUserIdList(4242).Item1);
            Assert.False(sdk.DeleteAllUsersInDevice(4242).Item1);
            Assert.False(sdk.RemoveCardholdersFromDevice(4242, ids, ref mapping, false).Item1);
            Assert.Empty(sdk.GetUserDetails(dev, ids.ToList()).Item3); // no longer on the device
        }

        [Fact]
        public async Task UserDetailsKeepTheirCardsAndReportMissingUsers()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CARD_READER);
            var id = Guid.NewGuid();
            await sdk.EnrollUserV2(dev, new[] { User(id.ToString("N").ToUpper(), "Ann", "", 1, Card(0x12, 0x34)), User("102", "Bob", "", 1, Card(0x56)) });
            // One user is read by Guid through the older call and one by numeric ID through V2, so
            // both read paths are checked for card data.
            var (ok, _, blobs) = sdk.GetUserDetails(dev, new() { id });
            var v2 = await sdk.GetUserDetailsV2(dev, new() { 102 });
            Assert.True(ok);
            Assert.Equal(Card(0x12, 0x34).data, Marshal.PtrToStructure<BS2CSNCard>(blobs[0].cardObjs).data); // still there when the caller reads it
            Assert.Equal(Card(0x56).data, Marshal.PtrToStructure<BS2CSNCard>(v2[0].cardObjs).data);
            blobs.Concat(v2).ToList().ForEach(sdk.ReleaseUserBlobObjects);
            Assert.False(sdk.GetUserDetails(dev, new() { id, Guid.NewGuid() }).Item1); // the second is not on the device
        }

        [Fact]
        public async Task CreatesSuperAdminsAndOperators()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            var device = DeviceSimulator.Device(dev);
            await sdk.EnrollUserV2(dev, new[] { User("301", "Eve", "", 1), User("302", "Fay", "", 1) });

            // Before any admin exists the check is false. The V1 creation below does not change
            // it, and only the V2 one does.
            Assert.False(sdk.CheckSsuV2(dev));
            Assert.True(sdk.CreateSuperAdminUser(dev, "4321").Item1);
            Assert.False(sdk.CheckSsuV2(dev));
            await sdk.CreateSuperAdminUserV2(dev, "4321");
            Assert.True(sdk.CheckSsuV2(dev));
            await sdk.CreateSuperAdminUserAsync(dev, "8765");
            Assert.Equal((1, 1), (device.OperatorLevel("su"), device.OperatorLevel("ssu")));
            Assert.Equal(new[] { "Eve", "Fay" }, (await sdk.GetAllUserInfoV2(dev)).Select(u => Text(u.name))); // admins left out
            // Two enrolled users plus su and ssu make 4, so the third creation call added no fifth
            // user.
            Assert.Equal(4, device.UserCount);

            sdk.SetAuthOperatorLevelEx(dev, "301", 2);
            sdk.SetAuthOperatorLevelExV2(dev, 302, 3);
            // An ID missing from the device leaves its level at 0 and raises nothing.
            sdk.SetAuthOperatorLevelEx(dev, "399", 1); // not on the device
            Assert.Equal((2, 3, 0), (device.OperatorLevel("301"), device.OperatorLevel("302"), device.OperatorLevel("399")));
            sdk.DelAuthOperatorLevelEx(dev, "301");
            sdk.DelAuthOperatorLevelExV2(dev, 302);
            // Deleting levels resets only the named users, and the su level stays 1.
            Assert.Equal((0, 0, 1), (device.OperatorLevel("301"), device.OperatorLevel("302"), device.OperatorLevel("su")));

            Assert.False(sdk.CheckSsuV2(4242));
            Assert.False(sdk.CreateSuperAdminUser(4242, "4321").Item1);
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.CreateSuperAdminUserV2(4242, "4321")); // the failure reaches the caller
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.CreateSuperAdminUserAsync(4242, "4321"));
        }

        [Fact]
        public async Task DeletesAllDataOfADevice()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            var other = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            foreach (var d in new[] { dev, other })
            {
                // Each controller gets one group with a single access level that has no door
                // schedules.
                var group = new Torvinix.ModelHelper.Models.DeviceAccessGroupConfiguration { name = "All", accessLevels = new[] { new Torvinix.ModelHelper.Models.DeviceAccessLevelConfiguration { name = "L", doorSchedules = new Torvinix.ModelHelper.Models.DeviceAccessLevelDoorSchedule[0] } } };
                sdk.CreateOrUpdateDoorInDevice(d, SdkDoorTests.Door("Front", d, 5));
                sdk.CreateOrUpdateScheduleInDevice(d, SdkScheduleTests.Weekly("Office", 1020));
                sdk.CreateOrUpdateAccessGroupInDevice(d, ref group, null, null);
            }
            var reader = site.Connected(BS2DeviceTypeEnum.CARD_READER);
            await sdk.EnrollUserV2(reader, new[] { User("1", "A", "", 1), User("2", "B", "", 1) });

            // Wiping the first controller and the reader must leave the second controller alone,
            // and its door, schedule and group are still counted below.
            await sdk.DeleteAllDataV2(dev);
            await sdk.DeleteAllDataV2(reader);
            Assert.Equal((0, 0, 0, 0), (sdk.GetAllDoors(dev).Item3.Count, sdk.GetAllSchedules(dev).Item3.Count, sdk.GetAllAccessLevels(dev).Item3.Count, sdk.GetAllAccessGroups(dev).Item3.Count));
            Assert.Equal(0, DeviceSimulator.Device(reader).UserCount);
            Assert.Equal((1, 1, 1), (sdk.GetAllDoors(other).Item3.Count, sdk.GetAllSchedules(other).Item3.Count, sdk.GetAllAccessGroups(other).Item3.Count));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.DeleteAllDataV2(4242));
        }
    }
}
