// Stands in for the event server's data and rules: tenants, logins, events, tickets and guests from
// seed.json, the stations that log in, and the check-in rules the app's OfflineCheckIn mirrors.
using System.Globalization;
using System.Text.Json;

namespace CheckInServer
{
    public record StationBody(string QrCode, string DeviceName, string DevicePlatform);

    public class Tenant
    {
        public string UniqueId;
        public Dictionary<string, string> Name;
        public List<Login> Logins;
    }

    /// <summary>An event login: its code opens one event (scope events) or a series (eventseries).</summary>
    public class Login
    {
        public string Scope, Code, QrCode;
        public List<Event> Events;
        public List<Ticket> Tickets;
        public List<Guest> Guests;
    }

    public class Event
    {
        public string UniqueId;
        public int Id, Contingent;
        public Dictionary<string, string> Name;
        public bool IsCheckinOnlyForConfirmedGuests;
    }

    public class Ticket
    {
        public int Id, Contingent;
        public Dictionary<string, string> Name;
    }

    /// <summary>
    /// A guest of a login; Event binds it to one event of the series, else Allowed (or, when
    /// absent, every event of the login) says where it may enter.
    /// </summary>
    public class Guest
    {
        public string Barcode, Name, State, Event, Station, AttendanceState = "None";
        public int Ticket;
        public bool Adds, Deleted;
        public string[] Allowed;
        public DateTime? CheckInDate;
        public DateTime LastUpdateDate;
    }

    public class Station
    {
        public string UniqueId, DeviceName, DevicePlatform;
        public int Id, CheckedByMe;
        public bool LoggedIn;
        public DateTime LastActivityDate;
        public Tenant Tenant;
        public Login Login;
    }

    public class Store
    {
        public int Chunksize;
        public Dictionary<string, Dictionary<string, string>> StatNames;
        public List<Tenant> Tenants;
        private readonly List<Station> _stations = new List<Station>();

        public static Store Load(string path)
        {
            var store = JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { IncludeFields = true });
            foreach (var g in store.Tenants.SelectMany(t => t.Logins).SelectMany(l => l.Guests))
                g.LastUpdateDate = DateTime.Now;
            return store;
        }

        public static IResult Data(object data) => Results.Ok(new { data });

        /// <summary>
        /// Runs f for the station named by the X-Station header (401 unless it is logged in to this
        /// tenant and scope) and the event id of its login (404 when not); wraps an answer in "data".
        /// </summary>
        public IResult Call(HttpContext c, string tenant, string scope, string eventId, Func<Station, Event, object> f)
        {
            lock (this)
            {
                string id = c.Request.Headers["X-Station"];
                var st = _stations.Find(x => x.UniqueId == id && x.LoggedIn);
                if (st == null || st.Tenant.UniqueId != tenant || st.Login.Scope != scope)
                    return Results.Unauthorized();
                st.LastActivityDate = DateTime.Now;
                var e = st.Login.Events.Find(x => x.UniqueId == eventId);
                if (eventId != null && e == null)
                    return Results.NotFound();
                var answer = f(st, e);
                return answer as IResult ?? Data(answer);
            }
        }

        /// <summary>Registers a station of the login (the same device name and platform again: the same station).</summary>
        public IResult Login(string tenant, string scope, string code, StationBody body)
        {
            lock (this)
            {
                var t = Tenants.Find(x => x.UniqueId == tenant);
                var l = t?.Logins.Find(x => x.Scope == scope && x.Code == code);
                // A manual login may send no QR code or the code itself.
                if (l == null || !string.IsNullOrEmpty(body.QrCode) && body.QrCode != l.QrCode && body.QrCode != code)
                    return Results.Unauthorized();
                var st = _stations.Find(x => x.Login == l && x.DeviceName == body.DeviceName && x.DevicePlatform == body.DevicePlatform);
                if (st == null)
                {
                    st = new Station { UniqueId = Guid.NewGuid().ToString("N"), Id = _stations.Count + 1, Tenant = t, Login = l,
                        DeviceName = body.DeviceName, DevicePlatform = body.DevicePlatform };
                    _stations.Add(st);
                }
                st.LoggedIn = true;
                st.LastActivityDate = DateTime.Now;
                return Data(new { st.UniqueId, st.Id, st.DeviceName });
            }
        }

        /// <summary>Logs the station of the X-Station header out; without one there is nothing to do.</summary>
        public IResult Logout(HttpContext c)
        {
            lock (this)
            {
                string id = c.Request.Headers["X-Station"];
                var st = _stations.Find(x => x.UniqueId == id && x.LoggedIn);
                if (id != null && st == null)
                    return Results.Unauthorized();
                if (st != null)
                    st.LoggedIn = false;
                return Data(new { LoggedOut = st != null });
            }
        }

        public object Rename(Station st, StationBody body)
        {
            if (string.IsNullOrWhiteSpace(body?.DeviceName))
                return Results.BadRequest();
            st.DeviceName = body.DeviceName;
            return new { st.UniqueId, st.Id, st.DeviceName };
        }

        /// <summary>The login's events; filter "UniqueId -has X" keeps those whose id contains X.</summary>
        public object Events(Station st, string filter)
        {
            const string has = "UniqueId -has ";
            if (filter != null && !filter.StartsWith(has))
                return Results.BadRequest();
            return st.Login.Events.Where(e => filter == null || e.UniqueId.Contains(filter.Substring(has.Length)));
        }

        /// <summary>
        /// The login's guests changed since the filter's date (in the invariant culture's general
        /// format, as the app writes it; whole seconds, inclusive), paged; 304 when none changed.
        /// </summary>
        public object Guests(Station st, string filter, int skip, int take)
        {
            const string gt = "LastUpdateDate -gt ";
            var since = DateTime.MinValue;
            if (filter != null && !(filter.StartsWith(gt) && ParseDate(filter.Substring(gt.Length), out since)))
                return Results.BadRequest();
            var changed = st.Login.Guests
                .Where(g => g.LastUpdateDate.AddTicks(-(g.LastUpdateDate.Ticks % TimeSpan.TicksPerSecond)) >= since).ToList();
            if (filter != null && changed.Count == 0)
                return Results.StatusCode(304);
            return changed.Skip(skip).Take(take).Select(g => Item(st.Login, g, g.AttendanceState, null));
        }

        private static bool ParseDate(string s, out DateTime d)
        {
            return DateTime.TryParseExact(s, "G", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        /// <summary>
        /// Checks the guest in as OfflineCheckIn would and answers the guest as it is afterwards,
        /// PrevState its state before; unknown: UniqueId "-1", not admitted to this event: "-2".
        /// </summary>
        public object CheckIn(Station st, Event e, string barcode)
        {
            var g = st.Login.Guests.Find(x => x.Barcode == barcode);
            if (g == null)
                return new { UniqueId = "-1", Barcode = barcode };
            if (!Admits(g, e))
                return new { UniqueId = "-2", Barcode = barcode, g.Name };
            var prev = g.AttendanceState;
            if (!g.Deleted && prev == "None" && (g.Adds || !e.IsCheckinOnlyForConfirmedGuests))
            {
                g.AttendanceState = "Present";
                g.CheckInDate = g.LastUpdateDate = DateTime.Now;
                g.Station = st.DeviceName;
                g.Event = e.UniqueId;
                st.CheckedByMe++;
            }
            var present = Of(st.Login, e).Where(Present).ToList();
            return Item(st.Login, g, prev, new
            {
                EventPresentSum = present.Count,
                TicketPresentSum = present.Count(x => x.Ticket == g.Ticket)
            });
        }

        public object Statistics(Station st, Event e)
        {
            var guests = Of(st.Login, e).ToList();
            object Count(string key, Func<Guest, bool> rule) =>
                new { Key = key, Value = guests.Count(rule), Name = StatNames[key] };
            return new
            {
                Confirmed = Count("Confirmed", g => g.State == "confirmed"),
                Canceled = Count("Canceled", g => g.State == "canceled"),
                Rejected = Count("Rejected", g => g.State == "refused"),
                None = Count("None", g => g.State is "new" or "reserved" or "waitlist"),
                Substitute = Count("Substitute", g => g.AttendanceState == "Substitute"),
                Attendant = Count("Attendant", Present),
                CheckedByMe = new { Key = "CheckedByMe", Value = st.CheckedByMe, Name = StatNames["CheckedByMe"] },
                Statistics = st.Login.Tickets.Select(t => new
                {
                    t.Name,
                    Attendant = guests.Count(g => g.Ticket == t.Id && Present(g)),
                    Guests = guests.Count(g => g.Ticket == t.Id),
                    t.Contingent
                }),
                Timestamp = DateTime.Now
            };
        }

        /// <summary>The tenant's stations; online: logged in and active in the last five minutes.</summary>
        public object Stations(Station me)
        {
            return new
            {
                Timestamp = DateTime.Now,
                Stations = _stations.Where(x => x.Tenant == me.Tenant).Select(x => new
                {
                    x.DeviceName,
                    x.DevicePlatform,
                    x.CheckedByMe,
                    IsOnline = x.LoggedIn && x.LastActivityDate > DateTime.Now.AddMinutes(-5),
                    x.LastActivityDate
                })
            };
        }

        private static bool Admits(Guest g, Event e) =>
            g.Event == null ? g.Allowed == null || g.Allowed.Contains(e.UniqueId) : g.Event == e.UniqueId;

        private static bool Present(Guest g) => g.AttendanceState != "None" && g.AttendanceState != "NoShow";

        /// <summary>The event's guests, deleted ones left out.</summary>
        private static IEnumerable<Guest> Of(Login l, Event e) => l.Guests.Where(g => !g.Deleted && Admits(g, e));

        /// <summary>A guest as the app's BarcodeItem; inside a guest the event's Name is "Name (UniqueId)".</summary>
        private static object Item(Login l, Guest g, string prev, object summary)
        {
            var t = l.Tickets.Find(x => x.Id == g.Ticket);
            var e = l.Events.Find(x => x.UniqueId == g.Event);
            return new
            {
                UniqueId = g.Barcode,
                g.Barcode,
                g.Name,
                g.AttendanceState,
                PrevState = prev,
                TicketId = g.Ticket,
                TicketContingent = t.Contingent,
                TicketName = t.Name,
                Order = new { UniqueId = g.Deleted ? "deleted" : "O" + g.Barcode, OrderState = g.State, AddsToContigent = g.Adds },
                Event = e == null ? null : new { e.UniqueId, Name = $"{e.Name["de"]} ({e.UniqueId})", e.Contingent, e.IsCheckinOnlyForConfirmedGuests },
                g.CheckInDate,
                g.Station,
                g.LastUpdateDate,
                PresentSummary = summary
            };
        }
    }
}
