/*
 * Calls ApiService the way the pages do, against the server CheckInServer starts on port 5462 for
 * this class. ServerFixture also initialises Xamarin.Forms once, so Label can be built for the
 * chunk loader. FakeDevice answers ApiService's questions about the device name and platform.
 * Login sets Session.Tenant and Session.Scope, logs in, and selects one event in the order the
 * pages use. All tests in the class share one server, so a check-in made by one test changes what
 * later tests read. For that reason the statistics checks compare values before and after rather
 * than fixed totals.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.Interfaces;
using CheckIn.Models;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xunit;

namespace CheckIn.Tests
{
    /// <summary>The server stand-in on its own port (run stubs/setup.sh first: name and certificate).</summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Url = "https://checkin.events-portal.example:5462";
        /// <summary>
        /// The server starts when the field is set and runs until Dispose, once for the class.
        /// </summary>
        private readonly WebApplication _app = CheckInServer.Server.Start(5462);

        public ServerFixture()
        {
            // Forms setup is process-wide, so it runs only when no earlier fixture has done it.
            if (!Forms.IsInitialized)
                Forms.Init(null, null);
        }

        /// <summary>
        /// Wait blocks until the server has stopped, so the port is free again for the next
        /// fixture.
        /// </summary>
        public void Dispose() => _app.StopAsync().Wait();
    }

    /// <summary>The device ApiService.EventLogin asks for its name and platform.</summary>
    public class FakeDevice : DispatchProxy
    {
        /// <summary>
        /// Each method other than the two named ones returns null.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            method.Name == "GetDeviceName" ? "door-test" : method.Name == "GetDevicePlatform" ? "Android" : null;
    }

    /// <summary>ApiService against the server stand-in, called as the pages call it.</summary>
    [Collection("App")]
    public class ServerTests : IClassFixture<ServerFixture>
    {
        public ServerTests()
        {
            // Registered before each test so that EventLogin finds this device through
            // DependencyService.
            DependencyService.RegisterSingleton(DispatchProxy.Create<IDependencyService, FakeDevice>());
        }

        private static ApiService Api() =>
            new ApiService(ServerFixture.Url, new HttpRetryMessageHandler(new HttpClientHandler()), null);

        /// <summary>As MainPage and EventListPage: login, the event list, the chosen event (as ScanPage's sync reads it).</summary>
        private static async Task<ApiService> Login(string tenant, string scope, string code, string eventId)
        {
            Session.Reset();
            Session.Tenant = tenant;
            Session.Scope = scope;
            var api = Api();
            Assert.NotNull(await api.EventLogin(code, code));
            // The filter narrows the list to the one event that the test selects.
            var events = await api.GetList("/events?method=GetCheckInEvents&filter=UniqueId -has " + eventId);
            Session.SelectedEvent = new Event(events.Single());
            // Session.Events holds every event, not only the selected one.
            Session.Events = (await api.GetList("/events?method=GetCheckInEvents")).Select(e => new Event(e)).ToList();
            return api;
        }

        /// <summary>
        /// Statistic values come as KeyValue, and this reads their Value as an int.
        /// </summary>
        private static int N(KeyValue kv) => Convert.ToInt32(kv.Value);

        [Theory]
        [InlineData("demo", "events", "GALA2025", "QG7K2", 1)]
        [InlineData("bank", "eventseries", "FORUM25", "FORUM25", 2)]
        [InlineData("demo", "events", "GALA2025", "QF9M4", 0)]
        [InlineData("demo", "eventseries", "GALA2025", "QG7K2", 0)]
        [InlineData("bank", "events", "GALA2025", "QG7K2", 0)]
        [InlineData("demo", "events", "NOPE", "NOPE", 0)]
        public async Task LoginNeedsTenantScopeCodeAndItsQrCode(string tenant, string scope, string code, string qr, int events)
        {
            Session.Reset();
            Session.Tenant = tenant;
            Session.Scope = scope;
            var api = Api();
            var answer = await api.EventLogin(code, qr);
            // A failed login returns null; the four zero cases use a wrong QR code, a wrong scope,
            // a wrong tenant and an unknown code.
            Assert.Equal(events > 0, answer != null);
            if (events == 0)
            {
                Assert.Equal(HttpStatusCode.Unauthorized, api.LastHttpResponse);
                return;
            }
            Assert.Equal("door-test", Session.DeviceName);
            var list = await api.GetList("/events?method=GetCheckInEvents");
            Assert.Equal(events, list.Count);
            // Every event from the list must carry a nine-character UniqueId.
            Assert.All(list, e => Assert.Equal(9, new Event(e).UniqueId.Length));
        }

        [Fact]
        public async Task GuestListComesInChunksThenOnlyWhatChanged()
        {
            var api = await Login("bank", "eventseries", "FORUM25", "EVFORUM02");
            // changes are compared at whole seconds, inclusive: a load sees nothing older only when it
            // starts a second after the last change (another test's check-in)
            await Task.Delay(1000);
            // The first load returns the full list of eight guests, including one without an event
            // and one whose order is deleted.
            var all = await api.GetCheckInGuestsChunkloading(CancellationToken.None, new Label());
            Assert.Equal(8, all.Count);
            Assert.Equal("Forum Tag 2 (EVFORUM02)", all.Single(g => g.Barcode == "S2004").Event.Name);
            Assert.Null(all.Single(g => g.Barcode == "S2005").Event);
            Assert.Equal("deleted", all.Single(g => g.Barcode == "S2008").Order.UniqueId);

            // Nothing has changed since the first load, so the call returns null and records
            // NotModified.
            Assert.Null(await api.GetCheckInGuestsChunkloading(CancellationToken.None, new Label()));
            Assert.Equal(HttpStatusCode.NotModified, api.LastHttpResponse);

            // This check-in is the only change, so the next load returns S2006 alone.
            await api.CheckIn("S2006");
            var changed = await api.GetCheckInGuestsChunkloading(CancellationToken.None, new Label());
            Assert.Equal("S2006", changed.Single().Barcode);
            Assert.Equal(EnumAttendanceState.Present, changed[0].AttendanceState);
        }

        /// <summary>Each answer as OnlineCheckIn reads it: "UniqueId OrderId OrderState AttendanceState PrevState".</summary>
        [Theory]
        [InlineData("EVGALA001", "X0000", "-1 _ _ None None")]
        [InlineData("EVFORUM01", "S2005", "-2 _ _ None None")]
        [InlineData("EVFORUM01", "S2004", "-2 _ _ None None")]
        [InlineData("EVGALA001", "G1008", "G1008 deleted confirmed None None")]
        [InlineData("EVGALA001", "G1003", "G1003 OG1003 new None None")]
        [InlineData("EVGALA001", "G1002", "G1002 OG1002 confirmed Present Present")]
        [InlineData("EVGALA001", "G1001", "G1001 OG1001 confirmed Present None")]
        [InlineData("EVFORUM01", "S2002", "S2002 OS2002 new Present None")]
        public async Task CheckInAnswersAsOnlineCheckInExpects(string eventId, string barcode, string expected)
        {
            var api = eventId == "EVGALA001"
                ? await Login("demo", "events", "GALA2025", eventId)
                : await Login("bank", "eventseries", "FORUM25", eventId);
            var r = await api.CheckIn(barcode);
            Assert.Equal(barcode, r.Barcode);
            // "_" stands in for the order fields when the answer carries no order.
            Assert.Equal(expected, $"{r.UniqueId} {r.Order?.UniqueId ?? "_"} {r.Order?.OrderState ?? "_"} {r.AttendanceState} {r.PrevState}");
            // Only Present answers carry a check-in date and a presence summary.
            if (r.AttendanceState != EnumAttendanceState.Present)
                return;
            Assert.NotNull(r.CheckInDate);
            // The station is this device only when the guest was not present before; G1002 had
            // already been checked in at another station.
            if (r.PrevState == EnumAttendanceState.None)
                Assert.Equal("door-test", r.Station);
            var stats = await api.GetCheckInStatistics();
            // The summary must match fresh statistics for both the event and the guest's ticket.
            Assert.Equal(N(stats.Attendant), r.PresentSummary.EventPresentSum);
            Assert.Equal(stats.Statistics.Single(t => t.Name["de"] == r.TicketName["de"]).Attendant, r.PresentSummary.TicketPresentSum);
        }

        [Fact]
        public async Task StatisticsAreCountedFromTheGuests()
        {
            var api = await Login("demo", "events", "GALA2025", "EVGALA001");
            var before = await api.GetCheckInStatistics();
            Assert.NotNull((await api.CheckIn("G1009")).PresentSummary);
            var s = await api.GetCheckInStatistics();
            Assert.Equal(new[] { 3, 1, 1, 3, 0 }, new[] { s.Confirmed, s.Canceled, s.Rejected, s.None, s.Substitute }.Select(N));
            Assert.Equal(N(before.Attendant) + 1, N(s.Attendant));
            Assert.Equal(N(before.CheckedByMe) + 1, N(s.CheckedByMe));
            Assert.Equal("Confirmed", s.Confirmed.Name["en"]);
            var box = s.Statistics.Single(t => t.Name["en"] == "Box");
            // Statistics[1] is the box ticket, so its attendance rises by one while its 4 guests
            // and contingent of 2 stay fixed.
            Assert.Equal((before.Statistics[1].Attendant + 1, 4, 2), (box.Attendant, box.Guests, box.Contingent));
        }

        [Fact]
        public async Task RenamedStationIsListedOnlineUntilLogout()
        {
            var api = await Login("demo", "events", "GALA2025", "EVGALA001");
            // A rename also updates Session.DeviceName, and the station list then shows the new
            // name.
            Assert.True(await api.UpdateStationName("Nord 2"));
            Assert.Equal("Nord 2", Session.DeviceName);
            var me = (await api.GetCheckInStations()).Stations.Single(s => s.DeviceName == "Nord 2");
            Assert.True(me.IsOnline);
            Assert.Equal("Android", me.DevicePlatform);

            Assert.True(await api.Logout());
            // After logout the station call fails with null and records Unauthorized.
            Assert.Null(await api.GetCheckInStations());
            Assert.Equal(HttpStatusCode.Unauthorized, api.LastHttpResponse);
        }
    }
}
