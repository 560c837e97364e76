/*
 * Exercises RIOHelper against an in-process CloudLinkUnit. Through IAsyncLifetime, each test gets
 * a unit that is started before it runs and disposed after. Client builds a helper for that unit,
 * with the password, host and port open to override. The unit's recorded Requests and its channel
 * and interface state show what actually reached it. The tests cover login and error texts,
 * channel and interface setup, state and offline swipes, online decisions through long polling,
 * and connection events when the unit cannot be reached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CloudLink;
using Torvinix.RIOAPIHelper;
using Xunit;

namespace Torvinix.Tests
{
    // The Cloud Link client (RIOHelper) against the Cloud Link stand-in started in-process on a free loopback port.
    public class RioHelperTests : IAsyncLifetime
    {
        /// <summary>
        /// The @, space and &amp; make the login body show its form encoding, as p%40ss+w%26rd.
        /// </summary>
        private const string Password = "p@ss w&rd";
        /// <summary>
        /// The unit's card list holds 1234, the card the poll test sees granted, while 9999 is
        /// denied.
        /// </summary>
        private readonly CloudLinkUnit unit = new CloudLinkUnit("admin", Password, new[] { "1234" }, 0, TimeSpan.FromSeconds(1)) { LogToConsole = false };

        public Task InitializeAsync() => unit.StartAsync();

        public Task DisposeAsync() => unit.DisposeAsync().AsTask();

        private RIOHelper Client(string password = Password, string host = "127.0.0.1", int port = 0)
        {
            // A port of 0 means the unit's own port; any other value is used as given.
            return new RIOHelper(Guid.NewGuid(), host, (ushort)(port == 0 ? unit.Port : port), "admin", password, new ConcurrentDictionary<string, string>());
        }

        private static List<string> L(params string[] labels) => labels.ToList();

        private static async Task AddDoor(RIOHelper rio, string channel, string iface, string description = "door")
        {
            // Item1 is the success flag. Each door gets one input, two outputs and one reader.
            Assert.True((await rio.UpdateNewDeviceAsync(channel, iface, "Torvinix", "BS2", description, L("In1"), L("Out1", "Out2"), L("Rd1"))).Item1);
        }

        private InterfaceState Iface(string channel, string iface) => unit.Channels[channel].Interfaces[iface];

        [Fact]
        public async Task LoginKeepsTheCookieForLaterCalls()
        {
            var rio = Client();
            Assert.True(await rio.LoginAsync());
            Assert.True(await rio.ValidateAuthenticationCookieAsync());
            // Exactly one request reached the unit, so validating the cookie did not send another
            // one.
            ServedRequest login = Assert.Single(unit.Requests);
            Assert.Equal("username=admin&password=p%40ss+w%26rd", login.Body);
        }

        [Fact]
        public async Task WrongPasswordFailsWithErrorDescription()
        {
            var rio = Client("wrong");
            Assert.False(await rio.LoginAsync());
            Assert.Equal("Cloud Link Error : Invalid username or password", rio.GetLastErrorDescription());
            Assert.False(await rio.UpdateDeviceConnectionStatusAsync("Chan", "dev1", true));
            // Without a cookie the later call fails, and its error replaces the login error.
            Assert.Equal("Cloud Link Error : Cannot get authentication cookie", rio.GetLastErrorDescription());
        }

        [Fact]
        public async Task ChannelAndInterfacesAreSetUpOnTheUnit()
        {
            var rio = Client();
            Assert.True(await rio.CreateNewDeviceAsync("Chan A", "dev0", "Torvinix", "BS2", "a<&>", L("In1"), L(), L("Rd1")));
            // The description with XML-special characters arrives on the unit unchanged.
            Assert.Equal("a<&>", Iface("Chan A", "dev0").Description);

            await AddDoor(rio, "Chan A", "dev1");
            await AddDoor(rio, "Chan A", "dev2");
            Assert.Equal(new[] { "dev1", "dev2" }, unit.Channels["Chan A"].Interfaces.Keys.OrderBy(k => k));
            Assert.Equal(L("Out1", "Out2"), Iface("Chan A", "dev2").Outputs);

            // Updated again, dev1 is sent once, and the PUT that deletes dev2 carries the update.
            await AddDoor(rio, "Chan A", "dev1", "renamed");
            // Updating an existing interface puts its address in the body exactly once.
            Assert.Single(Regex.Matches(unit.Requests.Last().Body, "<Address>dev1</Address>"));
            Assert.True(await rio.DeleteDeviceAsync("Chan A", "dev2"));
            // After the delete only dev1 is left, and it carries the updated description.
            Assert.Equal("renamed", Assert.Single(unit.Channels["Chan A"].Interfaces.Values).Description);

            Assert.True(await rio.DeleteChannelAsync("Chan A"));
            Assert.Empty(unit.Channels);
        }

        [Fact]
        public async Task DeviceStateIsPushedToTheUnit()
        {
            var rio = Client();
            await AddDoor(rio, "Chan B", "dev1");
            Assert.True(await rio.UpdateDeviceConnectionStatusAsync("Chan B", "dev1", true));
            Assert.True(await rio.ChangeInputStatus("Chan B", "dev1", "In1", "Active"));
            // The unit's self-signed certificate is accepted on the helper's requests only: another HTTPS request of the process gets no answer.
            Assert.Null((await Assert.ThrowsAsync<WebException>(() => WebRequest.CreateHttp($"https://127.0.0.1:{unit.Port}/Login").GetResponseAsync())).Response);
            Assert.True(await rio.OfflineCardSwipeAsync("Chan B", "dev1", "Rd1", "2024-05-01T10:00:00Z", "26", "5678", "true"));

            InterfaceState dev = Iface("Chan B", "dev1");
            Assert.True(dev.Connected);
            Assert.Equal("Active", dev.InputStates["In1"]);
            CardSwipe swipe = Assert.Single(dev.Swipes);
            // The offline swipe is stored with Online false and its fields passed through as
            // given.
            Assert.Equal(("Rd1", "26", "5678", "true", false), (swipe.Reader, swipe.BitCount, swipe.CardCode, swipe.Granted, swipe.Online));

            Assert.True(await rio.UpdateDeviceConnectionStatusAsync("Chan B", "dev1", false));
            Assert.False(dev.Connected);
        }

        [Fact]
        public async Task OnlineSwipesAreDecidedOnThePollUntilItStops()
        {
            var rio = Client();
            await AddDoor(rio, "Chan C", "dev1");
            // A BlockingCollection lets the test wait up to ten seconds for each polling answer.
            var answers = new BlockingCollection<LongPollingResponse>();
            rio.PollingResponseEvent += (s, e) => answers.Add(((PollingResponseEventArgs)e).pollingResp);
            rio.StartPollingTask("Chan C");
            try
            {
                Assert.True(await rio.OnlineCardSwipeAsync("Chan C", "dev1", "Rd1", "26", "1234"));
                Assert.True(answers.TryTake(out LongPollingResponse granted, 10000));
                // The granted answer names the reader and pulses the first output of the same
                // interface.
                Assert.Equal((true, "dev1", "Rd1", "dev1", "Out1", "PULSE"),
                    (granted.isAccessGranted, granted.readerInterface, granted.readerLabel, granted.outputInterface, granted.outputLabel, granted.outputAction));

                Assert.True(await rio.OnlineCardSwipeAsync("Chan C", "dev1", "Rd1", "26", "9999"));
                Assert.True(answers.TryTake(out LongPollingResponse denied, 10000));
                // The denied answer keeps the reader label but carries no output action.
                Assert.Equal((false, "Rd1", null), (denied.isAccessGranted, denied.readerLabel, denied.outputAction));
            }
            finally
            {
                // Setting the flag stops polling, and the poll tasks leave pollingTaskCollection,
                // which is awaited below.
                rio.stopPollingTask = true;
            }
            Assert.True(SpinWait.SpinUntil(() => rio.pollingTaskCollection.IsEmpty, 10000));
            Assert.Empty(answers); // the idle poll before the stop brought nothing
        }

        [Fact]
        public async Task UnreachableUnitRaisesDisconnected()
        {
            // Binding port 0 yields a free port, and stopping the listener leaves nothing on it,
            // so connects are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int refused = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A name that cannot be resolved, and a loopback port where nothing listens.
            var clients = new[] { Client(host: "cloudlink.invalid"), Client(port: refused) };
            var raised = clients.ToDictionary(rio => rio, rio => new List<bool>());
            foreach (var rio in clients)
            {
                rio.CloudLinkConnectionEvent += (s, e) => raised[rio].Add(((CloudLinkConnectionEventArgs)e).cloudLinkConnected);
                Assert.False(await rio.LoginAsync());
                // Each failed login raises exactly one disconnected event.
                Assert.Equal(new[] { false }, raised[rio]);
                Assert.False(rio.isCloudlinkReachable);
            }

            // A unit comes up on that port: the first request that succeeds raises connected.
            await using var later = new CloudLinkUnit("admin", Password, new string[0], refused) { LogToConsole = false };
            await later.StartAsync();
            Assert.True(await clients[1].LoginAsync());
            // The connected event follows the earlier disconnected one once a request succeeds.
            Assert.Equal(new[] { false, true }, raised[clients[1]]);
            Assert.True(clients[1].isCloudlinkReachable);
        }
    }
}
