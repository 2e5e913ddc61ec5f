/*
 * Runs the CheckIn Android app through scripted sessions and checks the text the device prints.
 * TestDevice owns a check-in server on its own port and the app's SQLite file, which all instances
 * share through one static connection. Reset restarts the server from its seed and empties the
 * file, while Down and Up stop the server and bring it back with the same Store, so its state
 * survives an outage. A session's steps are strings fed to the app as input lines; Action steps
 * such as Down, Up and Db run between lines, and nested arrays like Gala are flattened in place.
 * JobTests shares one JobDevice per class and resets it in its constructor, so each test starts
 * from a fresh server and an empty database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Android;
using CheckIn.DatabaseModels;
using CheckInServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SQLite;
using Xunit;

namespace CheckIn.Tests
{
    /// <summary>
    /// The device of stubs/Android running CheckIn.Droid's MainActivity, against a server stand-in on its own port.
    /// Steps are input lines, or actions run between two lines (the app has settled then).
    /// </summary>
    public abstract class TestDevice : IDisposable
    {
        /// <summary>
        /// Path of the app's SQLite file, computed in the static constructor after
        /// CHECKIN_DEVICE_DIR is set and kept for every instance.
        /// </summary>
        private static readonly string DbFile;
        /// <summary>
        /// One connection for all instances, opened once: Reset and Keep write through it and RunIn
        /// hands it to the app's DatabaseManager, so test setup and app work on the same rows.
        /// </summary>
        private static readonly SQLiteConnection AppDb;
        private readonly int _port;
        /// <summary>
        /// Null while the server is down; Down and Up switch it.
        /// </summary>
        private WebApplication _server;
        /// <summary>
        /// The running server's Store, kept across Down so Up restarts with the same tenants,
        /// stations and guests; Reset sets it to null so that Up loads seed.json again.
        /// </summary>
        private Store _store;

        static TestDevice()
        {
            // The whole folder is deleted on first use of any device, so a test run starts without
            // files left by an earlier run.
            var folder = Path.Combine(Path.GetTempPath(), "checkin-test-device");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Environment.SetEnvironmentVariable("CHECKIN_DEVICE_DIR", folder);
            DbFile = Path.Combine(Phone.Folder, "Documents", "CheckInDatabase.db3");
            Directory.CreateDirectory(Path.GetDirectoryName(DbFile));
            // Open creates both tables when missing, so Keep and Db work before the app has run.
            AppDb = Open();
        }

        protected TestDevice(int port) => _port = port;

        /// <summary>
        /// The machine's host name; the tests expect it as this station's device name on the
        /// settings and stations pages.
        /// </summary>
        public static string Host => Dns.GetHostName();
        /// <summary>
        /// The host name the server prints in its QR codes; the scanned and typed URLs join it with
        /// this device's port.
        /// </summary>
        public string Url => "https://checkin.events-portal.example:" + _port;
        /// <summary>The server goes down, and comes back with its state.</summary>
        public Action Down => () =>
        {
            // The null-conditional calls make Down on a stopped server do nothing.
            _server?.StopAsync().Wait();
            _server?.DisposeAsync().AsTask().Wait();
            _server = null;
        };
        /// <summary>
        /// ??= starts a server only when none runs, passing the old Store, or null for a fresh
        /// seed; the Store is read back from the server's services, so after a seed load _store
        /// holds the loaded one.
        /// </summary>
        public Action Up => () => _store = (_server ??= Server.Start(_port, _store)).Services.GetRequiredService<Store>();
        /// <summary>Prints the SQLite file's pending barcodes and the events kept for them.</summary>
        public Action Db => () =>
        {
            // A second connection on the same file, disposed after printing.
            using var db = Open();
            DeviceOutput.WriteLine($"DB [{string.Join(", ", db.Table<PendingTicketData>().Select(p => p.Barcode))}]"
                + $" [{string.Join(", ", db.Table<EventOverwatch>().Select(o => o.EventID))}]");
        };

        /// <summary>Scans the event's QR code, picks the event and confirms the loaded guest list.</summary>
        public object[] Enter(string login) => new object[] { "tap btnScanEventCode", $"scan {Url}/api/ci/{login}", "tap eventsView 0", "ok" };
        /// <summary>
        /// The path parts are tenant, scope, code and QR code, in the order Server prints for each
        /// login.
        /// </summary>
        public object[] Gala => Enter("demo/events/GALA2025/QG7K2");
        public object[] Forum => Enter("bank/eventseries/FORUM25/QF9M4");

        /// <summary>The server's logins (Sommergala's first), to change what it knows.</summary>
        public List<Login> Logins => _store.Tenants.SelectMany(t => t.Logins).ToList();

        /// <summary>Another station (Eingang Süd) checked these Sommergala guests in on the server.</summary>
        public void CheckedInElsewhere(params string[] codes)
        {
            // LastUpdateDate is set to now so the app's changed-since query, which Store compares
            // in whole seconds, returns these guests again; J12 expects the fixed check-in date in
            // its already-present message.
            foreach (var g in Logins[0].Guests.Where(g => codes.Contains(g.Barcode)))
                (g.AttendanceState, g.Station, g.CheckInDate, g.Event, g.LastUpdateDate) = ("Present", "Eingang Süd", new DateTime(2025, 6, 1, 19, 0, 0), "EVGALA001", DateTime.Now);
        }

        /// <summary>A fresh server from its seed and an empty database.</summary>
        public void Reset()
        {
            Down();
            // Without this, Up would restart with the old Store; null makes Server.Start load
            // seed.json.
            _store = null;
            Up();
            // Both tables are emptied through the shared connection so no pending check-in carries
            // into the next test.
            AppDb.DeleteAll<PendingTicketData>();
            AppDb.DeleteAll<EventOverwatch>();
        }

        /// <summary>Check-ins of an event ("Name (EVENTID)") left unsent in the SQLite file by an earlier session.</summary>
        public static void Keep(string eventName, params string[] codes)
        {
            // The id comes from the name's last parentheses: for "Sommergala (EVGALA001)",
            // [^10..^1] gives "EVGALA001", so this fits only nine-character ids.
            var overwatch = new EventOverwatch { EventID = eventName[^10..^1], EventName = eventName, PendingSynchronisations = true, TimestempPendingSync = DateTime.Now };
            // Inserted before the pending rows, which take its ID as their OverwatchID.
            AppDb.Insert(overwatch);
            AppDb.InsertAll(codes.Select(c => new PendingTicketData { OverwatchID = overwatch.ID, Barcode = c }));
        }

        public static SQLiteConnection Open()
        {
            var db = new SQLiteConnection(DbFile);
            // CreateTable keeps an existing table and its rows, so opening again does not clear
            // the file.
            db.CreateTable<EventOverwatch>();
            db.CreateTable<PendingTicketData>();
            return db;
        }

        /// <summary>
        /// German by default, which is the language most assertions match.
        /// </summary>
        public string Run(params object[] steps) => RunIn("de-DE", steps);

        /// <summary>One session of the app on a device with this locale; the device's output.</summary>
        public string RunIn(string locale, params object[] steps)
        {
            // the app's database is the device's file (RuleTests point DatabaseManager elsewhere)
            new DatabaseManager(AppDb);
            var output = new StringWriter();
            // Applies to every thread that has no culture of its own, including threads the app
            // starts.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(locale);
            try
            {
                Launcher.Run(typeof(Droid.MainActivity).Assembly, new Steps(steps), output);
            }
            finally
            {
                // Reset even when the session throws, so a locale does not leak into the next
                // test.
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            // Carriage returns are dropped so the expected texts can use bare \n line ends.
            return output.ToString().Replace("\r", "");
        }

        /// <summary>
        /// xUnit disposes the class fixture after the class's tests, so the server stops then.
        /// </summary>
        public void Dispose() => Down();

        private sealed class Steps : TextReader
        {
            private readonly Queue<object> _steps;

            /// <summary>
            /// Nested arrays such as Gala are flattened in order, at any depth, when the reader is
            /// built.
            /// </summary>
            public Steps(object[] steps) => _steps = new Queue<object>(steps.SelectMany(Flat));

            private static IEnumerable<object> Flat(object step) => step is object[] steps ? steps.SelectMany(Flat) : new[] { step };

            public override string ReadLine()
            {
                // Actions run only when the app asks for its next line; trailing Actions, like a
                // final Db, run on the call that then returns null.
                while (_steps.Count > 0 && _steps.Peek() is Action)
                    ((Action)_steps.Dequeue())();
                // Null tells the app the input has ended; a step that is neither a string nor an
                // Action throws here on the cast.
                return _steps.Count > 0 ? (string)_steps.Dequeue() : null;
            }
        }
    }

    public sealed class JobDevice : TestDevice
    {
        /// <summary>
        /// Its own port, so this fixture's server does not clash with another device's.
        /// </summary>
        public JobDevice() : base(5471) { }
    }

    /// <summary>One test per job of shared/design.md, each a session on the device against a fresh server.</summary>
    [Collection("App")]
    public class JobTests : IClassFixture<JobDevice>
    {
        private readonly JobDevice d;

        /// <summary>
        /// xUnit builds this class anew for each test, so Reset runs before every test while the
        /// fixture device is shared.
        /// </summary>
        public JobTests(JobDevice device)
        {
            d = device;
            d.Reset();
        }

        [Fact]
        public void J01_StartShowsVersionAndUsesTheDeviceLocale()
        {
            // With a US locale the event is listed under its English name.
            var o = d.RunIn("en-US", "tap btnScanEventCode", $"scan {d.Url}/api/ci/demo/events/GALA2025/QG7K2");
            Assert.StartsWith("== MainPage \"CheckIn\"\n", o);
            Assert.Contains("Label: Version 1.0.1\n", o);
            Assert.Contains("Row 0: Summer Gala (EVGALA001)", o);
        }

        [Fact]
        public void J02_EventQrCodeLogsIn()
        {
            // A series login lists both of its events.
            var o = d.Run("tap btnScanEventCode", $"scan {d.Url}/api/ci/bank/eventseries/FORUM25/QF9M4");
            Assert.Contains("SOUND found\n== EventListPage \"Veranstaltungen\"\nRow 0: Forum Tag 1 (EVFORUM01)\nRow 1: Forum Tag 2 (EVFORUM02)\n", o);
        }

        [Fact]
        public void J03_ManualServerAddressListsTenants()
        {
            // Port 1 has no server, so the first confirm fails; ok dismisses the alert before the
            // right address is typed.
            var o = d.Run("type txtIpAddress https://checkin.events-portal.example:1", "tap btnConfirm", "ok",
                $"type txtIpAddress {d.Url}", "tap btnConfirm", "show");
            Assert.Contains("> tap btnConfirm\nALERT Fehler: URL oder Code ungültig. [OK]", o);
            Assert.Contains("{Demo Veranstaltungen (demo) | Partnerbank Forum (bank)}", o);
        }

        [Fact]
        public void J04_TenantAndCodeLogIn()
        {
            // Confirm without a tenant and login without a code each raise an alert that ok
            // dismisses; the code is sent without a QR code, which the server's Login accepts.
            var o = d.Run($"type txtIpAddress {d.Url}", "tap btnConfirm", "tap btnConfirm", "ok", "pick pickerTenants 0", "tap btnConfirm",
                "tap btnLogin", "ok", "type txtCode GALA2025", "tap btnLogin");
            Assert.Contains("ALERT Warnung: Bitte einen Mandanten wählen. [OK]", o);
            Assert.Contains("ALERT Fehler: Bitte einen gültigen Code angeben. [OK]", o);
            Assert.EndsWith("== EventListPage \"Veranstaltungen\"\nRow 0: Sommergala (EVGALA001)\n", o);
        }

        [Fact]
        public void J05_ChosenEventLoadsItsGuestList()
        {
            // show prints the scan page; the counter 0/1/3 follows the legend J15 checks: local,
            // present, contingent.
            var o = d.Run(d.Gala, "show", "scan G1009");
            Assert.Contains("== ScanPage \"Scannen\"", o);
            Assert.Contains("ALERT Info: Gästeliste geladen. [OK]", o);
            Assert.Contains("Label: 0/1/3\n", o);
            // the last guest of the last chunk is on the list
            Assert.EndsWith("> scan G1009\nSOUND positive\n", o);
        }

        [Fact]
        public void J06_ScannedGuestIsKeptThenSent()
        {
            // the ticket's contingent alert holds the check-in between the device and the server
            var o = d.Run(d.Gala, "scan G1001", "show", d.Db, "ok", "show", d.Db);
            // Before ok the row shows pending and the file holds G1001; after ok the row shows
            // sync success, the counts rise to 1/2/3 and the file is empty.
            Assert.Contains("SOUND positive", o);
            Assert.Contains("Row 0: Anna Abel | G1001 | state_pending.png | state_present.png\n", o);
            Assert.Contains("DB [G1001] [EVGALA001]", o);
            Assert.Contains("Row 0: Anna Abel | G1001 | sync_success.png | state_present.png\nLabel: 1/2/3\n", o);
            Assert.EndsWith("DB [] []\n", o);
        }

        [Fact]
        public void J07_SyncButtonSendsPendingAndReloads()
        {
            // The scan happens while the server is down, so G1009 stays pending and Sync is
            // disabled; network comes after Up, and tapping Sync then sends the check-in and
            // reloads.
            var o = d.Run(d.Gala, d.Down, "scan G1009", "show", d.Up, "network", "tap btnSync", "show", d.Db);
            Assert.Contains("Button: Sync (disabled)", o);
            Assert.Contains("ALERT Info: Check-ins: übertragen\\nVeranstaltung: aktualisiert\\nGästeliste: aktualisiert [OK]", o);
            Assert.Contains("Row 0: Ida Imhof | G1009 | sync_success.png", o);
            Assert.EndsWith("DB [] []\n", o);
        }

        [Fact]
        public void J08_StatisticsCountAndRefresh()
        {
            // on a French device the names the server has no French for fall back to German; a ticket with no guests and no contingent has a bar too
            d.Logins[0].Tickets.Add(new Ticket { Id = 9, Name = new Dictionary<string, string> { ["de"] = "Balkon" } });
            // The added ticket has no contingent and no guests, which gives its 0/0/0 bar with the
            // mark.
            var o = d.RunIn("fr-CH", d.Gala, "scan G1009", "tap menuStatistic", "tap menuRefresh");
            Assert.Contains("== StatisticPage \"Statistik\"", o);
            Assert.Contains("Row 0: Zugesagt | 3\nRow 1: Abgesagt | 1\nRow 2: Ohne Antwort | 3\nRow 3: Vertreten | 0\nRow 4: Anwesend | 2\n", o);
            Assert.Contains("Row 6: Von mir eingecheckt | 1\nRow 0: Parkett | 1/4/2\nRow 1: Loge | 1/4/2\nRow 2: Balkon | 0/0/0 !\n", o);
            // Counts occurrences: n toasts split the output into n+1 parts.
            Assert.Equal(2, o.Split("TOAST Aktualisiert").Length - 1);
        }

        [Fact]
        public void J09_StationsShowOwnDeviceAndOnlineState()
        {
            // a station renamed and logged out in an earlier session is listed offline
            d.Run(d.Gala, "tap menuSetting", "type txtStationName Nord 2", "tap btnUpdate", "ok", "back", "tap menuLogout", "yes");
            // The first session renamed its station to Nord 2 and logged out; this login comes
            // with the host name again, so the server finds no station with that name and platform
            // and adds a second one, while the renamed station shows offline because it is logged
            // out.
            var o = d.Run(d.Gala, "tap menuSync", "tap menuRefresh");
            Assert.Contains("Row 0: offline.png | Android - Nord 2 |", o);
            Assert.Contains($"Row 1: online.png | Android - {TestDevice.Host} (ich) |", o);
            Assert.Equal(2, o.Split("TOAST Aktualisiert").Length - 1);
        }

        [Fact]
        public void J10_SettingsShowAndRenameTheStation()
        {
            // Settings before login only raise an alert; an empty name is refused with 400 by the
            // server's Rename, which the app reports as an error.
            var o = d.Run("tap menuSetting", "ok", d.Gala, "tap menuSetting", "type txtStationName", "tap btnUpdate", "ok",
                "type txtStationName Nord 2", "tap btnUpdate");
            Assert.Contains("ALERT Fehler: Bitte zuerst anmelden. [OK]", o);
            // The station id is a GUID in N format, 32 lowercase hex digits, as the server's Login
            // creates it.
            Assert.Matches($"== SettingPage \"Einstellungen\"\n.*\nEntry: \\w+ \\(disabled\\)\n.*\nEntry: [0-9a-f]{{32}} \\(disabled\\)\n.*\nEntry: {TestDevice.Host}\n", o);
            Assert.Contains("ALERT Fehler: Der Name konnte nicht geändert werden. [OK]", o);
            Assert.EndsWith("ALERT Info: Der Name wurde geändert. [OK]\n", o);
        }

        [Fact]
        public void J11_LogoutSendsPendingOrAsks()
        {
            // The scan stays pending while the server is down, so back asks first and no stays on
            // the page; after Up the logout leaves the file empty.
            var o = d.Run(d.Gala, d.Down, "scan G1009", "back", "no", d.Up, "tap menuLogout", "yes", d.Db,
                $"type txtIpAddress {d.Url}", "tap btnConfirm", "tap menuLogout", "yes");
            Assert.Contains("> back\nALERT Warnung: Keine Verbindung zum Server. [Weiter/Abbrechen]\n> no\n> tap menuLogout\nALERT Abmelden: Wirklich abmelden? [Ja/Nein]", o);
            Assert.Contains("DB [] []", o);
            // Three main pages: one at start and one after each logout.
            Assert.Equal(3, o.Split("== MainPage").Length - 1);
            Assert.DoesNotContain("ERROR", o);
            Assert.DoesNotContain("Fehler", o);
        }

        [Fact]
        public void J12_CheckInsWhileOfflineSurviveARestart()
        {
            // Both scans stay in the file while the server is down; ok dismisses each scan's
            // alert.
            var o = d.Run(d.Gala, d.Down, "scan G1009", "scan G1001", "ok", "ok", d.Db);
            Assert.EndsWith("DB [G1009, G1001] [EVGALA001]\n", o);
            // the server comes back, another station has checked G1001 in; re-entering the event sends G1009 (the event is full then)
            d.Up();
            d.CheckedInElsewhere("G1001");
            // A new session on the same file: the pending rows bring up the summary page first,
            // counting two check-ins for the event.
            o = d.Run("tap BackButton", d.Gala, "ok", "tap ClearErrorButton", "yes", d.Db);
            Assert.StartsWith("== UnsyncDataSummary \"\"\nImage: sync_pending.png\nImage: logo2.png\nLabel: Diese Veranstaltungen haben nicht übertragene Check-ins:\nRow 0: Sommergala  | (EVGALA001) |", o);
            Assert.Contains(" | 2\n", o);
            // The date is the one CheckedInElsewhere set, written in the de-DE format.
            Assert.Contains("Row 0: Anna Abel | G1001 | Gast bereits anwesend seit 01.06.2025 19:00 (Eingang Süd).\n", o);
            Assert.Contains("Row 0: Ida Imhof | G1009 | sync_success.png | state_present.png\n", o);
            Assert.EndsWith("DB [] []\n", o);
        }

        [Fact]
        public void J13_LogIsMailed()
        {
            // Deleted first, so "(exists)" in the intent line shows that this session wrote the
            // log.
            var log = Path.Combine(Phone.Folder, "storage", "Download", "logfile.cvs");
            if (File.Exists(log))
                File.Delete(log);
            var o = d.Run("tap btnReport");
            Assert.Contains($"INTENT android.intent.action.SEND type=*/* EMAIL=[support@events-portal.example] SUBJECT=\"CheckIn Log {TestDevice.Host}\" TEXT=\"Version 1.0.1\" STREAM=file://{log} (exists)\n", o);
        }

        [Fact]
        public void J14_NetworkChangeShowsServerState()
        {
            // Each show after a network step prints the server state the page found then.
            var o = d.Run(d.Gala, d.Down, "network", "show", d.Up, "network", "show");
            Assert.Contains("Image: offline.png\nButton: Sync (disabled)\n", o);
            Assert.EndsWith("Image: online.png\nButton: Sync\n", o);
        }

        [Fact]
        public void J15_ScanPageExtras()
        {
            var o = d.Run(d.Gala, "scan G1009", "scan G1009", "tap btnRefreshCam", "scan G1009", "ok", "tap btnStatsHelp", "show",
                "tap btnStatsHelp", "tap menuStatistic", "back");
            // the same code again is read only after the camera is refreshed
            Assert.Contains("> scan G1009\n> tap btnRefreshCam\n> scan G1009\nSOUND negative\n", o);
            Assert.Contains("Label: Lokal / Anwesend / Kontingent\nButton: state_Close.png\n", o);
            // l[9..] drops "WAKELOCK " and keeps the state; on, off, on match the scan page, the
            // statistics page and the return with back.
            Assert.Equal(new[] { "on", "off", "on" }, o.Split('\n').Where(l => l.StartsWith("WAKELOCK")).Select(l => l[9..]));
            Assert.EndsWith("state_present.png\nLabel: 1/2/3\nButton: HelpButton.png\nImage: online.png\nButton: Sync\nWAKELOCK on\n", o);
        }
    }
}
