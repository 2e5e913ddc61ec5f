/*
 * Drives the app on a device through scripted sessions and checks the transcript each session
 * prints. RuleDevice serves the app on its own port, and the constructor resets it before every
 * test, so each test starts from the same guests and an empty store. d.Run takes a login, text
 * steps such as "scan", "ok", "tap" and "show", and actions that run between steps, then returns
 * everything printed. From keeps only the part that starts at the last scan line, so the
 * assertions check what followed that scan. Expected texts are checked as substrings unless a test
 * compares lines exactly.
 */
using System;
using System.Linq;
using Android;
using Xunit;

namespace CheckIn.Tests
{
    /// <summary>
    /// xUnit builds one instance for the class through IClassFixture, so all of its tests share
    /// this device on port 5472.
    /// </summary>
    public sealed class RuleDevice : TestDevice
    {
        public RuleDevice() : base(5472) { }
    }

    /// <summary>The rules, branches and error paths the jobs rest on, on the device against a fresh server.</summary>
    [Collection("App")]
    public class ScanRuleTests : IClassFixture<RuleDevice>
    {
        private readonly RuleDevice d;

        /// <summary>
        /// xUnit creates the test class again for each test, so Reset runs before every one.
        /// </summary>
        public ScanRuleTests(RuleDevice device)
        {
            d = device;
            d.Reset();
        }

        /// <summary>The output from the last line that starts so.</summary>
        private static string From(string output, string line) => output[output.LastIndexOf("> " + line, StringComparison.Ordinal)..];

        /// <summary>OfflineCheckIn: scans (space-separated) of one event, each alert answered; what the last scan shows.</summary>
        [Theory]
        [InlineData("gala", "G1003", "ALERT Fehler: Die Anmeldung ist nicht bestätigt. [OK]")]
        [InlineData("gala", "G1004", "ALERT Fehler: Die Anmeldung ist nicht bestätigt. [OK]")]
        [InlineData("gala", "G1005", "ALERT Fehler: Die Anmeldung wurde storniert. [OK]")]
        [InlineData("gala", "G1006", "ALERT Fehler: Die Anmeldung wurde abgelehnt. [OK]")]
        [InlineData("gala", "G1007", "ALERT Fehler: Gast steht auf der Warteliste. [OK]")]
        [InlineData("forum", "S2002", "SOUND positive", "ALERT Warnung: Die Anmeldung ist nicht bestätigt. [OK]", "Row 0: Karin Klein | S2002 | sync_success.png | state_present_with_warning.png")]
        [InlineData("forum", "S2003", "ALERT Warnung: Die Anmeldung wurde storniert. [OK]", "Row 0: Lars Lang | S2003 | sync_success.png | state_present_with_warning.png")]
        [InlineData("forum", "S2006", "ALERT Warnung: Gast steht auf der Warteliste. [OK]", "Row 0: Olga Ott | S2006 |")]
        [InlineData("forum", "S2004", "SOUND negative", "ALERT Fehler: Gast gehört zu einer anderen Veranstaltung: Forum Tag 2 (EVFORUM02) [OK]")]
        [InlineData("gala", "G1002", "SOUND negative", "ALERT Warnung: Barcode bereits eingecheckt am ", " (Eingang Nord). [OK]")]
        [InlineData("gala", "G1009 X0000 G1009", "SOUND negative", "ALERT Warnung: Barcode bereits eingecheckt am ", " ({host}). [OK]", "Row 0: Ida Imhof | G1009 | sync_success.png")]
        [InlineData("gala", "X0000", "SOUND negative", "ALERT Warnung: Barcode nicht in der Gästeliste. [OK]")]
        [InlineData("gala", "https://tickets.example/t/G1009", "SOUND positive", "Row 0: Ida Imhof | G1009 | sync_success.png | state_present.png")]
        public void OfflineCheckInAdmitsByOrderStateEventAndList(string login, string scans, params string[] expected)
        {
            // Each scan is followed by three "ok" steps to answer any alerts, and "show" then
            // prints the list rows; "G1009 X0000 G1009" makes three scans, and From keeps only the
            // output after the last one.
            var o = From(d.Run(login == "gala" ? d.Gala : d.Forum,
                scans.Split(' ').Select(s => new object[] { "scan " + s, "ok", "ok", "ok" }).ToArray(), "show"), "scan ");
            // {host} becomes TestDevice.Host because this device made the first check-in of the
            // repeated barcode.
            Assert.All(expected, e => Assert.Contains(e.Replace("{host}", TestDevice.Host), o));
            // When no row is expected, the list must stay empty, so the scan added nobody.
            if (!expected.Any(e => e.StartsWith("Row 0")))
                Assert.DoesNotContain("Row 0", o);
        }

        /// <summary>OnlineCheckIn: what the server answers for a guest the device admitted (after the server changed the guest).</summary>
        [Theory]
        [InlineData("S2005", "", "ALERT Warnung: Gast der Serie ist für diese Veranstaltung nicht zugelassen. [OK]", "S2005 | sync_conflict.png", "DB [] []")]
        [InlineData("G1008", "", "ALERT Warnung: Gast ist nicht (mehr) in der Gästeliste. [OK]", "Row 0: Hans Hahn | G1008 | sync_conflict.png", "DB [] []")]
        [InlineData("G1009", "gone", "ALERT Warnung: Gast ist nicht (mehr) in der Gästeliste. [OK]", "G1009 | sync_conflict.png", "DB [] []")]
        [InlineData("G1009", "canceled", "ALERT Warnung: Gast ist nicht zugelassen: canceled [OK]", "G1009 | sync_conflict.png", "DB [] []")]
        [InlineData("G1009", "elsewhere", "ALERT Warnung: Barcode bereits eingecheckt am ", " (Eingang Süd). [OK]", "G1009 | sync_conflict.png", "DB [] []")]
        [InlineData("G1009", "noevent", "Row 0: ***** | G1009 | sync_error.png", "DB [G1009] [EVGALA001]")]
        public void OnlineCheckInHandlesEachAnswer(string code, string change, params string[] expected)
        {
            // The action runs after login and before the scan, so the device holds the old guest
            // while the server answers from the changed one.
            Action server = () =>
            {
                // The gala login comes first in Logins, and each change below applies to its guest
                // with the scanned barcode.
                var gala = d.Logins[0];
                var g = gala.Guests.Find(x => x.Barcode == code);
                if (change == "gone")
                    gala.Guests.Remove(g);
                if (change == "canceled")
                    (g.State, g.Adds) = ("canceled", false);
                if (change == "elsewhere")
                    d.CheckedInElsewhere(code);
                if (change == "noevent")
                    gala.Events.Clear();
            };
            // d.Db prints the pending barcodes and event IDs still stored; "DB [] []" means the
            // answer removed the check-in, while the noevent case keeps G1009 under its event.
            var o = From(d.Run(code[0] == 'G' ? d.Gala : d.Forum, server, "scan " + code, "ok", "ok", "ok", "show", d.Db), "scan ");
            Assert.All(expected, e => Assert.Contains(e, o));
        }

        /// <summary>CheckForWarnings: the alerts of one admitted scan in order, each once (not again after the server's answer).</summary>
        [Theory]
        [InlineData("de-DE", "", "Das Kontingent des Tickets Parkett ist erreicht.")]
        [InlineData("en-US", "", "Das Kontingent des Tickets Stalls ist erreicht.")]
        [InlineData("fr-CH", "", "Das Kontingent des Tickets Parkett ist erreicht.")]
        [InlineData("de-DE", "G1003 G1004 G1005 G1006 G1007 G1008 G1009", "Das Kontingent von Sommergala (EVGALA001) ist erreicht.",
            "Alle Gäste sind anwesend.", "Das Kontingent des Tickets Parkett ist erreicht.", "Alle Gäste mit Ticket Parkett sind anwesend.")]
        public void ContingentAndLastGuestAlerts(string locale, string presentBefore, params string[] expected)
        {
            d.CheckedInElsewhere(presentBefore.Split(' '));
            // Five "ok" steps answer up to four alerts and leave one to spare.
            var o = From(d.RunIn(locale, d.Gala, "scan G1001", "ok", "ok", "ok", "ok", "ok"), "scan ");
            // Compares the ALERT lines alone, in order and as a whole, so an alert shown twice or
            // out of order fails; en-US gets the English ticket name, and fr-CH gets the same text
            // as de-DE.
            Assert.Equal(expected.Select(e => $"ALERT Info: {e} [OK]"), o.Split('\n').Where(l => l.StartsWith("ALERT")));
            // A scan that raised alerts must still play the positive sound.
            Assert.Contains("SOUND positive", o);
        }

        /// <summary>RestorePendingGuests: check-ins kept in the SQLite file, restored on entering their event.</summary>
        [Theory]
        [InlineData("Sommergala (EVGALA001)", "G1009 G1008 G1002 G1003 X0000", "Row 0: Bernd Berg | G1002 | Gast bereits anwesend seit 01.06.2025 18:30 (Eingang Nord).",
            "Row 1: Clara Christ | G1003 |", "Row 2: ***** | X0000 | Gast ist nicht (mehr) in der Gästeliste.",
            "ALERT Fehler: Einige Check-ins konnten nicht übertragen werden. [OK]", "G1008 | sync_conflict.png | state_present.png\nRow 1: ***** | G1009 | sync_success.png | state_present.png\n",
            "DB [G1002, G1003, X0000] [EVGALA001]")]
        [InlineData("Forum Tag 1 (EVFORUM01)", "S2004 S2002", "Row 0: Mia Moser | S2004 | Gast gehört zu einer anderen Veranstaltung.",
            "S2002 | sync_success.png | state_present_with_warning.png", "DB [S2004] [EVFORUM01]")]
        public void RestoredCheckInsAreSentOrListed(string eventName, string codes, params string[] expected)
        {
            // Writes pending rows for the named event into the SQLite file before the session
            // starts.
            TestDevice.Keep(eventName, codes.Split(' '));
            // The first back tap leaves the summary page, the login enters the event and starts
            // the restore, and "ok" answers the error alert where there is one.
            var o = d.Run("tap BackButton", eventName.StartsWith("Sommer") ? d.Gala : d.Forum, "ok", "show", "tap BackButton", d.Db);
            Assert.Contains("== PendingGuestSummary", o);
            Assert.All(expected, e => Assert.Contains(e, o));
        }

        /// <summary>MainPage.AnalyzeEventCode: event codes that do not log in ({0}: the server).</summary>
        [Theory]
        [InlineData("{0}/ci/demo/events/GALA2025/QG7K2", "SOUND negative", "ALERT Fehler: URL oder Code ungültig. [OK]")]
        [InlineData("{0}/api/ci/demo/events", "SOUND negative", "ALERT Fehler: URL oder Code ungültig. [OK]")]
        [InlineData("https://checkin.example.org/api/ci/demo/events/GALA2025/QG7K2", "SOUND negative", "ALERT Fehler: URL oder Code ungültig. [OK]")]
        [InlineData("https://checkin.events-portal.example:1/api/ci/demo/events/GALA2025/QG7K2", "ALERT Fehler: URL oder Code ungültig. [OK]")]
        [InlineData("{0}/api/ci/demo/events/GALA2025/QX000", "ALERT Fehler: Die Anmeldung ist fehlgeschlagen. [OK]")]
        [InlineData("{0}/api/ci/bank/eventseries/FORUM25", "SOUND found", "Row 1: Forum Tag 2 (EVFORUM02)")]
        public void EventCodeIsParsedAndChecked(string code, params string[] expected)
        {
            // {0} becomes the device's server URL; the other codes name their host in full.
            var o = From(d.Run("tap btnScanEventCode", "scan " + string.Format(code, d.Url)), "scan ");
            Assert.All(expected, e => Assert.Contains(e, o));
            // The event list page must appear exactly when the first expected text is the found
            // sound.
            Assert.Equal(expected[0] == "SOUND found", o.Contains("== EventListPage"));
        }

        /// <summary>StatisticPage: bars scaled to the page's width less 20 (360 wide), the larger of guests and contingent full.</summary>
        [Theory]
        [InlineData(2, "CHART Parkett 85/340/170 Gray", "CHART Loge 1/340/170 Gray")]
        [InlineData(4, "CHART Loge 1/340/340 Gray")]
        [InlineData(10, "CHART Loge 1/136/340 Gray")]
        [InlineData(0, "CHART Loge 1/340/1 Red")]
        public void StatisticBarsAreScaled(int boxContingent, params string[] expected)
        {
            // Tickets[1] is the box ticket, with one guest present out of four; only its
            // contingent changes between cases.
            d.Logins[0].Tickets[1].Contingent = boxContingent;
            // Reads the charts from the page on top of the navigation stack, which is the
            // statistics page after the taps.
            Action charts = () =>
            {
                foreach (var s in ((StatisticPage)Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Last()).Charts)
                    DeviceOutput.WriteLine($"CHART {s.Title} {s.Attendant}/{s.Guests}/{s.Contingent} {s.Color}");
            };
            // refreshed, so the page has been laid out to the screen
            var o = d.Run(d.Gala, "tap menuStatistic", "tap menuRefresh", charts);
            // With 340 as full width, contingent 2 makes the 4 guests full and the contingent 170;
            // contingent 10 makes the contingent full and the guests 4/10 of 340, which is 136;
            // the trailing newline stops a number from matching only its start.
            Assert.All(expected, e => Assert.Contains(e + "\n", o));
        }

        /// <summary>UnsyncDataSummary: a stored event's name split into name and "(EVENTID)", its count; delete on confirm.</summary>
        [Fact]
        public void UnsyncedEventsShowNameCodeCountAndAreDeletedOnConfirm()
        {
            // Stores two pending rows for the gala and one for the forum, which are the counts the
            // summary must show.
            TestDevice.Keep("Sommergala (EVGALA001)", "G1009", "G1001");
            TestDevice.Keep("Forum Tag 1 (EVFORUM01)", "S2001");
            // The first "no" must keep the event; the second tap answered "yes" deletes row 0.
            var o = d.Run("tap EventView 0", "no", "tap EventView 0", "yes", "show", d.Db, "tap BackButton");
            Assert.Matches("Row 0: Sommergala  \\| \\(EVGALA001\\) \\| .+ \\| 2\nRow 1: Forum Tag 1  \\| \\(EVFORUM01\\) \\| .+ \\| 1\n", o);
            Assert.Contains("ALERT Warnung: Nicht übertragene Check-ins dieser Veranstaltung löschen? [Ja/Nein]", o);
            // After the delete, only the forum remains in the list and in the stored rows.
            Assert.Matches("> yes\n> show\n.*\n.*\n.*\n.*\nRow 0: Forum Tag 1  \\| \\(EVFORUM01\\) \\| .+ \\| 1\nButton: Weiter\nDB \\[S2001\\] \\[EVFORUM01\\]\n", o);
            // Going back must end on the page that shows the version label.
            Assert.EndsWith("Label: Version 1.0.1\n", o);
        }
    }
}
