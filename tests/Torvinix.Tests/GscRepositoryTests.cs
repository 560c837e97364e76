using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using TorvinixDeviceSyncer.Repositories;
using Xunit;

namespace Torvinix.Tests
{
    // The Security Center data the sync rests on, on the Genetec stand-in.
    public class GscRepositoryTests
    {
        /// <summary>
        /// Initialize comes before the load in every use here. Loaded is internal static so other
        /// tests can reuse it.
        /// </summary>
        internal static async Task<GscRepository> Loaded(SyncSite site)
        {
            var repository = new GscRepository(site.Engine, site.CustomFieldService, site.Role);
            await repository.InitializeAsync();
            await repository.LoadEntitiesAsync();
            return repository;
        }

        [Fact]
        public async Task LoadsTheEntitiesOfTheDeviceAndMapsTheirIds()
        {
            var site = new SyncSite(541000001);
            var repository = await Loaded(site);

            // Both sides are ordered, so the assert does not depend on the order of the
            // dictionary's keys.
            Assert.Equal(new[] { site.FrontDoor.Guid, site.BackDoor.Guid }.OrderBy(g => g), repository.GetDoorsByDevice(site.DeviceId).Keys.OrderBy(g => g));
            Assert.Equal(2, repository.GetSchedulesByDevice(site.DeviceId).Count);
            Assert.Equal(2, repository.GetAccessRulesByDevice(site.DeviceId).Count);
            Assert.Equal(4, repository.GetCardholdersByDevice(site.DeviceId).Count);
            // An unknown device id gives an empty result rather than null or an exception.
            Assert.Empty(repository.GetDoorsByDevice(site.DeviceId + 1));

            // The list keeps the order Alice, Bob, Carol, Dave, so index 1 below is Bob.
            var userIds = new[] { site.Alice, site.Bob, site.Carol, site.Dave }.Select(c => repository.GetTorvinixUserId(c.Guid)).ToList();
            // No cardholder gets 0 as an id, and the next line shows that each one gets its own
            // id.
            Assert.DoesNotContain(0u, userIds);
            Assert.Equal(4, userIds.Distinct().Count());
            Assert.Equal(site.Bob.Guid, repository.GetCardholderGuid(userIds[1]));
            Assert.NotEqual(repository.GetTorvinixDoorId(site.FrontDoor.Guid), repository.GetTorvinixDoorId(site.BackDoor.Guid));
            Assert.NotEqual(0u, repository.GetTorvinixScheduleId(site.Cleaning.Guid));
            Assert.NotEqual(0u, repository.GetTorvinixAccessGroupId(site.Staff.Guid));

            // An access rule covers the doors it is applied to, not every door of the device.
            Assert.Equal(new[] { site.FrontDoor }, repository.GetGenetecDoorsByAccessRule(site.Staff.Guid));
            // Bob has exactly one credential, a keypad code, and Dave has none.
            Assert.Equal("4321", ((Genetec.Sdk.Credentials.KeypadCredentialFormat)repository.GetGenetecCredentials(site.Bob.Guid).Single().Format).Code);
            Assert.Empty(repository.GetGenetecCredentials(site.Dave.Guid));

            // A reload with nothing changed is no change to sync.
            for (int i = 0; i < 10; i++)
            {
                // Each reload with nothing changed must leave the change timestamp no later than
                // the fetch timestamp.
                await repository.LoadEntitiesAsync();
                Assert.False(repository.LastChangeTimestamp > repository.LastFetchTimestamp);
            }
        }

        [Fact]
        public async Task TorvinixIdsStayInTheCustomFieldAndNewEntitiesGetTheNextId()
        {
            var site = new SyncSite(541000002);
            var first = await Loaded(site);
            var ids = new[] { site.Alice, site.Bob, site.Carol, site.Dave }.ToDictionary(c => c.Guid, c => first.GetTorvinixUserId(c.Guid));

            // Erin is added after the first load, so she has no stored id yet.
            var erin = site.AddCardholder("Erin", null, site.Staff);
            // A second repository reads the ids back from the custom fields rather than assigning
            // new ones.
            var again = await Loaded(site);

            foreach (var cardholder in new[] { site.Alice, site.Bob, site.Carol, site.Dave })
            {
                Assert.Equal(ids[cardholder.Guid], again.GetTorvinixUserId(cardholder.Guid));
            }
            // A new entity gets one above the highest existing id; if the four ids end at 4, Erin
            // gets 5.
            Assert.Equal(ids.Values.Max() + 1, again.GetTorvinixUserId(erin.Guid));
            Assert.Equal(first.GetTorvinixDoorId(site.BackDoor.Guid), again.GetTorvinixDoorId(site.BackDoor.Guid));
        }

        [Fact]
        public async Task FindsACardholderByItsIdThroughTheCustomFieldQuery()
        {
            var site = new SyncSite(541000003);
            var userId = (await Loaded(site)).GetTorvinixUserId(site.Carol.Guid);

            // A repository that has not loaded the entities asks Security Center.
            var repository = new GscRepository(site.Engine, site.CustomFieldService, site.Role);
            await repository.InitializeAsync();

            Assert.Same(site.Carol, await repository.GetCardholderAsync(userId));
            // An id that no cardholder holds gives null.
            Assert.Null(await repository.GetCardholderAsync(userId + 100));

            // A door it has not loaded: its id from the custom field, a number as Security Center keeps it.
            var doorField = site.CustomFieldService.CustomFields.Single(f => f.EntityType == Genetec.Sdk.EntityType.Door);
            // Stores the value as an int, and it comes back as the uint 12.
            site.CustomFieldService.SetValue(doorField, site.BackDoor.Guid, 12);
            Assert.Equal(12u, repository.GetTorvinixDoorId(site.BackDoor.Guid));
        }

        [Fact]
        public async Task SuperUserPinComesFromTheRoleOrDefaultsAndIsSaved()
        {
            var site = new SyncSite(541000004);
            var repository = await Loaded(site);

            // With no PIN in the role, the default 1234 is returned and also saved under SU_PIN.
            Assert.Equal("1234", await repository.GetSuperUserPin(site.DeviceId));
            Assert.True(site.Role.RestrictedConfiguration.TryGetPrivateValue("SU_PIN", out var saved));
            // Copies the SecureString to unmanaged Unicode memory to read it as plain text.
            Assert.Equal("1234", Marshal.PtrToStringUni(Marshal.SecureStringToGlobalAllocUnicode(saved)));

            var pin = new System.Security.SecureString();
            foreach (var c in "9876")
            {
                pin.AppendChar(c);
            }
            // Setting a new value in the role changes the next result, so the PIN is read from the
            // role on each call.
            site.Role.RestrictedConfiguration.SetPrivateValue("SU_PIN", pin);
            Assert.Equal("9876", await repository.GetSuperUserPin(site.DeviceId));
        }
    }
}
