// Stands in for the event server's check-in API (/api/ci) that CheckIn's ApiService calls:
// HTTPS on 127.0.0.1 with the certificate stubs/setup.sh makes, routes written from ApiService.
using System.Net;

namespace CheckInServer
{
    public static class Server
    {
        public const string Host = "checkin.events-portal.example";

        public static int Main(string[] args)
        {
            var i = Array.IndexOf(args, "--port");
            var port = int.Parse(i >= 0 && i + 1 < args.Length ? args[i + 1]
                : Environment.GetEnvironmentVariable("CHECKIN_PORT") ?? "5443");
            var app = Start(port);
            Console.WriteLine($"CheckInServer listening on https://{Host}:{port} (127.0.0.1)");
            Console.WriteLine("Event QR codes to scan:");
            foreach (var t in app.Services.GetRequiredService<Store>().Tenants)
            {
                foreach (var l in t.Logins)
                {
                    Console.WriteLine($"  https://{Host}:{port}/api/ci/{t.UniqueId}/{l.Scope}/{l.Code}/{l.QrCode}"
                        + $"  ({string.Join(", ", l.Events.Select(e => e.Name["de"]))})");
                }
            }
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>
        /// Starts the server on 127.0.0.1:port with fresh state from seed.json, or with the state of an earlier run
        /// (its Store: the server comes back after an outage); stop it with StopAsync.
        /// The certificate is CHECKIN_PFX or /etc/checkin-server/server.pfx (no password).
        /// </summary>
        public static WebApplication Start(int port, Store state = null)
        {
            var pfx = Environment.GetEnvironmentVariable("CHECKIN_PFX") ?? "/etc/checkin-server/server.pfx";
            if (!File.Exists(pfx))
                throw new FileNotFoundException("HTTPS certificate missing; run: sudo bash stubs/setup.sh", pfx);
            var store = state ?? Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(pfx, "")));
            builder.Services.AddSingleton(store);
            builder.Services.ConfigureHttpJsonOptions(o =>
            {
                o.SerializerOptions.PropertyNamingPolicy = null;
                o.SerializerOptions.IncludeFields = true;
            });
            var app = builder.Build();
            Map(app, store);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private static void Map(WebApplication app, Store s)
        {
            const string api = "/api/ci", b = api + "/{tenant}/{scope}", ev = b + "/events/{id}";
            app.MapGet(api + "/ping", () => Store.Data(new { Time = DateTime.Now }));
            // The app asks for /config and /logout below whatever tenant and scope its session holds.
            foreach (var p in new[] { api, api + "/{tenant}", b })
            {
                app.MapGet(p + "/config", () => Store.Data(new { Tenants = s.Tenants.Select(t => new { t.UniqueId, t.Name }) }));
                app.MapPost(p + "/logout", (HttpContext c) => s.Logout(c));
            }
            app.MapPost(b + "/{code}/login", (string tenant, string scope, string code, StationBody body) =>
                s.Login(tenant, scope, code, body));
            app.MapPut(b + "/station", (HttpContext c, string tenant, string scope, StationBody body) =>
                s.Call(c, tenant, scope, null, (st, _) => s.Rename(st, body)));
            app.MapGet(b + "/events", (HttpContext c, string tenant, string scope, string filter) =>
                s.Call(c, tenant, scope, null, (st, _) => s.Events(st, filter)));
            app.MapGet(ev + "/eventdata", (HttpContext c, string tenant, string scope, string id) =>
                s.Call(c, tenant, scope, id, (st, e) => new
                {
                    UniqueID = e.Id,
                    s.Chunksize,
                    GuestCount = st.Login.Guests.Count,
                    EventFound = true,
                    CanExecuteIntensiveAction = true
                }));
            app.MapGet(ev + "/guests", (HttpContext c, string tenant, string scope, string id, string filter,
                int skip = 0, int take = int.MaxValue) =>
                s.Call(c, tenant, scope, id, (st, _) => s.Guests(st, filter, skip, take)));
            app.MapPost(ev + "/checkin/{barcode}", (HttpContext c, string tenant, string scope, string id, string barcode) =>
                s.Call(c, tenant, scope, id, (st, e) => s.CheckIn(st, e, barcode)));
            app.MapGet(ev + "/statistics", (HttpContext c, string tenant, string scope, string id) =>
                s.Call(c, tenant, scope, id, s.Statistics));
            app.MapGet(ev + "/stations", (HttpContext c, string tenant, string scope, string id) =>
                s.Call(c, tenant, scope, id, (st, _) => s.Stations(st)));
        }
    }
}
