/*
 * Checks the app's local rules without a device: pending check-ins kept in a SQLite file, the
 * per-event overwatch rows that track them, the guest and presence counts in the static Session,
 * and the URL check. The pending test saves guests through DatabaseService, which files them under
 * whatever Session.SelectedEvent holds at that moment, so the event must be set before each save.
 * It then reopens the same file to act as a restart and reads everything back through
 * DatabaseManager.Instance.
 */
using System.Collections.Generic;
using System.IO;
using CheckIn.Data;
using CheckIn.DatabaseModels;
using CheckIn.Models;
using SQLite;
using Xunit;

namespace CheckIn.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, which matters here because every
    /// test in it writes the same static Session.
    /// </summary>
    [Collection("App")]
    public class RuleTests
    {
        /// <summary>
        /// The code serves as both UniqueId and Barcode, so replacing a guest by UniqueId and
        /// deleting one by barcode find the same guest.
        /// </summary>
        private static BarcodeItem Guest(string code, int? ticket, EnumAttendanceState state = EnumAttendanceState.None) =>
            new BarcodeItem { UniqueId = code, Barcode = code, TicketId = ticket, AttendanceState = state };

        /// <summary>
        /// Creates both tables on every open, so a fresh file and a reopened one are set up alike.
        /// </summary>
        private static SQLiteConnection OpenDatabase(string path)
        {
            var connection = new SQLiteConnection(path);
            connection.CreateTable<EventOverwatch>();
            connection.CreateTable<PendingTicketData>();
            // The manager is not kept here; the tests reach it only through
            // DatabaseManager.Instance.
            new DatabaseManager(connection);
            return connection;
        }

        [Fact]
        public void PendingCheckInsKeepTheirOverwatchUntilTheLastIsDeleted()
        {
            // A random name in the temp folder starts each run with an empty file, and the same
            // path is opened again below.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var db = OpenDatabase(path);
            var service = new DatabaseService();
            Session.SelectedEvent = new Event { UniqueId = "EVT000001", Name = "Gala (EVT000001)" };
            service.DB_SaveGuestData(Guest("A1", 1));
            service.DB_SaveGuestData(Guest("A2", 1));
            Session.SelectedEvent = new Event { UniqueId = "EVT000002", Name = "Ball (EVT000002)" };
            service.DB_SaveGuestData(Guest("B1", 2));

            // after a restart, exactly the events with pending rows are seen, each with its rows
            db.Close();
            db = OpenDatabase(path);
            var overwatches = DatabaseManager.Instance.ReloadOverwatches();
            Assert.Equal(new[] { "EVT000001", "EVT000002" }, overwatches.ConvertAll(o => o.EventID));
            Assert.All(overwatches, o => Assert.True(o.PendingSynchronisations));
            // The count is two because A1 and A2 were both saved while the first event was
            // selected.
            Assert.Equal(2, DatabaseManager.Instance.GetPendingAmountOfEvent(overwatches[0]));
            // storing a kept overwatch again leaves its pending rows with it
            DatabaseManager.Instance.SetOverwatch(overwatches[0]);
            Assert.Equal(2, DatabaseManager.Instance.GetPendingAmountOfEvent(DatabaseManager.Instance.GetOverwatchByID("EVT000001")));

            Session.SelectedEvent = new Event { UniqueId = "EVT000001", Name = "Gala (EVT000001)" };
            Assert.True(service.DB_RequestPendingGuests());
            Assert.Equal(new[] { "A1", "A2" }, service.UnsyncedOfflineTickets.ConvertAll(p => p.Barcode));

            // A2 is still pending after this delete, so the event keeps its overwatch.
            service.DB_DeleteGuestData(Guest("A1", 1), false);
            Assert.NotNull(DatabaseManager.Instance.GetOverwatchByID("EVT000001"));
            // refused guests remaining keep the overwatch even after the last delete
            service.m_remainingAsyncs = true;
            service.DB_DeleteGuestData("A2");
            Assert.NotNull(DatabaseManager.Instance.GetOverwatchByID("EVT000001"));
            service.m_remainingAsyncs = false;
            // The same barcode is deleted a second time, now with the flag cleared, and only this
            // call removes the overwatch.
            service.DB_DeleteGuestData("A2");
            Assert.Null(DatabaseManager.Instance.GetOverwatchByID("EVT000001"));
            Assert.False(service.DB_RequestPendingGuests());
            // The one overwatch left belongs to EVT000002, whose row was never deleted.
            Assert.Single(DatabaseManager.Instance.ReloadOverwatches());
            db.Close();
        }

        [Fact]
        public void SessionCountsAndMergesGuests()
        {
            Session.Guests = null;
            Session.MergeGuestlist(new List<BarcodeItem>
            {
                Guest("G1", 1, EnumAttendanceState.Present), Guest("G2", 1), Guest("G3", 2, EnumAttendanceState.NoShow), Guest("G4", null)
            });
            // The "Event" key counts all four guests, including G4, which has no ticket; the key
            // "1" counts G1 and G2.
            Assert.Equal(4, Session.TicketGuestCount["Event"]);
            Assert.Equal(2, Session.TicketGuestCount["1"]);
            Session.RecalculatePresentGuestCountAll();
            Assert.Equal(1, Session.PresentGuestCount["Event"]);
            // Only Present guests are counted, so the NoShow guest G3 creates no entry at all for
            // ticket 2.
            Assert.False(Session.PresentGuestCount.ContainsKey("2"));

            // Adds one to "Event" and one to the guest's ticket key, creating "2" with a value of
            // 1.
            Session.IncreasePresentGuestCount(Guest("G3", 2));
            Assert.Equal(2, Session.PresentGuestCount["Event"]);
            Assert.Equal(1, Session.PresentGuestCount["2"]);
            // The server's sums overwrite the counts rather than adding to them: "Event" becomes 7
            // and ticket "1" becomes 5.
            Session.UpdatePresentGuestCount("1", new PresentSummary { EventPresentSum = 7, TicketPresentSum = 5 });
            Assert.Equal(7, Session.PresentGuestCount["Event"]);
            Assert.Equal(5, Session.PresentGuestCount["1"]);

            // merging replaces by UniqueId and appends new guests
            Session.MergeGuestlist(new List<BarcodeItem> { Guest("G2", 1, EnumAttendanceState.Present), Guest("G5", 2) });
            Assert.Equal(5, Session.Guests.Count);
            Assert.Equal(5, Session.TicketGuestCount["Event"]);
            Assert.Equal(2, Session.TicketGuestCount["2"]);
            // G2 keeps its place at index 1 after it is replaced, and G5 is added at the end,
            // giving five guests, two of them on ticket 2.
            Assert.Equal(EnumAttendanceState.Present, Session.Guests[1].AttendanceState);
            Session.RecalculatePresentGuestCountAll();
            // G1 and the replaced G2 are now both Present on ticket 1.
            Assert.Equal(2, Session.PresentGuestCount["1"]);
        }

        /// <summary>
        /// Only https to a listed host passes, with or without a port; plain http, a path, another
        /// host and a listed host with an extra suffix all fail.
        /// </summary>
        [Theory]
        [InlineData("https://checkin.events-portal.example:5443", true)]
        [InlineData("https://bank.partner-bank.example", true)]
        [InlineData("http://checkin.events-portal.example", false)]
        [InlineData("https://checkin.events-portal.example/api", false)]
        [InlineData("https://checkin.example.org", false)]
        [InlineData("https://checkin.events-portal.example.org", false)]
        public void UrlMustBeHttpsToAWhitelistedHost(string url, bool valid)
        {
            Assert.Equal(valid, Services.IsUrlValid(url));
        }
    }
}
