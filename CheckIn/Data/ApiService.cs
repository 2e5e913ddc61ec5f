/*
 * Wraps HttpClient calls to the check-in API and turns each answer into a JObject or null. Every
 * method goes through SendToAsync. It adds the X-Station header once EventLogin has stored the
 * station's UniqueId, sends any body as JSON, and records status and reason, so a caller that gets
 * null reads LastHttpResponse to learn why. Paths are built from Session at each call, so the
 * scope must be set before EventLogin and an event selected before the event calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CheckIn.Interfaces;
using CheckIn.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn.Data
{
    /// <summary>
    /// Client of the event server's check-in API under {url}/api/ci; tenant and scope from the
    /// session are part of every path once they are set. Answers carry their payload in "data".
    /// </summary>
    public class ApiService
    {
        private readonly string _url;
        private readonly HttpClient _client;
        private readonly ILoggingService _logger;

        /// <summary>
        /// Overwritten by every request, so it reflects only the latest call; 0 means no HTTP
        /// answer arrived.
        /// </summary>
        public HttpStatusCode LastHttpResponse { get; private set; }
        public string LastHttpResponseMsg { get; private set; }

        public ApiService(string url, HttpMessageHandler handler, ILoggingService logger)
        {
            // Trailing slashes are dropped so the appended "/api/ci" never yields a double slash.
            _url = url.TrimEnd('/');
            _client = new HttpClient(handler);
            _logger = logger ?? CrossLoggingService.Current;
        }

        private string BaseUrl
        {
            // Rebuilt on each access, so a tenant or scope set later applies to the next request;
            // with tenant "t" and scope "events" it is {url}/api/ci/t/events.
            get
            {
                var baseUrl = _url + "/api/ci";
                if (Session.Tenant != null)
                    baseUrl += "/" + Session.Tenant;
                if (Session.Scope != null)
                    baseUrl += "/" + Session.Scope;
                return baseUrl;
            }
        }

        private static string EventPath => "/events/" + Session.SelectedEvent.UniqueId;

        private Task<JObject> SendAsync(HttpMethod method, string path, object body = null,
            CancellationToken token = default(CancellationToken))
        {
            return SendToAsync(method, BaseUrl + path, body, token);
        }

        private async Task<JObject> SendToAsync(HttpMethod method, string url, object body, CancellationToken token)
        {
            var request = new HttpRequestMessage(method, url);
            if (Session.UniqueId != null)
                request.Headers.Add("X-Station", Session.UniqueId);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            try
            {
                var response = await _client.SendAsync(request, token);
                LastHttpResponse = response.StatusCode;
                LastHttpResponseMsg = response.ReasonPhrase;
                _logger.Debug($"{method} {url}: {(int)response.StatusCode}");
                // An error status is not an exception here: the caller gets null and the status
                // stays in LastHttpResponse.
                if (!response.IsSuccessStatusCode)
                    return null;
                // Only HttpRequestException is caught below; cancellation and JSON parse errors
                // reach the caller.
                return JObject.Parse(await response.Content.ReadAsStringAsync());
            }
            catch (HttpRequestException ex)
            {
                LastHttpResponse = 0;
                LastHttpResponseMsg = ex.Message;
                _logger.Error(ex, $"{method} {url} failed");
                return null;
            }
        }

        /// <summary>
        /// Null when the request failed or the answer has no "data" member; otherwise Newtonsoft
        /// converts that member to T.
        /// </summary>
        private static T Data<T>(JObject answer) where T : class
        {
            return answer?["data"]?.ToObject<T>();
        }

        public async Task<bool> Ping()
        {
            try
            {
                // Goes straight to {url}/api/ci/ping without tenant or scope, so it works before
                // login; the catch turns any other error into false.
                return await SendToAsync(HttpMethod.Get, _url + "/api/ci/ping", null, CancellationToken.None) != null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ping failed");
                return false;
            }
        }

        /// <summary>
        /// Logs this device in as a station of the event login; null when the server refuses.
        /// </summary>
        public async Task<JObject> EventLogin(string code, string qrcode)
        {
            var device = DependencyService.Get<IDependencyService>();
            // The code is escaped as one path segment under BaseUrl, so the scope chosen
            // beforehand is part of the login path.
            var answer = await SendAsync(HttpMethod.Post, "/" + Uri.EscapeDataString(code) + "/login", new
            {
                QrCode = qrcode,
                DeviceName = device.GetDeviceName(),
                DevicePlatform = device.GetDevicePlatform()
            });
            if (answer == null)
                return null;
            // From now on UniqueId goes out as X-Station with every request.
            Session.UniqueId = answer["data"]["UniqueId"].ToString();
            Session.Id = (int)answer["data"]["Id"];
            Session.DeviceName = answer["data"]["DeviceName"].ToString();
            return answer;
        }

        public async Task<bool> Logout()
        {
            return await SendAsync(HttpMethod.Post, "/logout") != null;
        }

        public Task<JObject> Get(string path)
        {
            return SendAsync(HttpMethod.Get, path);
        }

        public async Task<List<JObject>> GetList(string path)
        {
            var answer = await SendAsync(HttpMethod.Get, path);
            // The objects of the "data" array, or null when the request failed or there is no
            // data.
            return answer?["data"]?.Children<JObject>().ToList();
        }

        /// <summary>
        /// Loads the guests changed since Session.GuestlistTimestemp in chunks of the event's
        /// Chunksize, writing the percentage into the label. Null when the load failed or was
        /// cancelled, or with LastHttpResponse 304 when nothing changed.
        /// </summary>
        public async Task<List<BarcodeItem>> GetCheckInGuestsChunkloading(CancellationToken token, Label progress)
        {
            try
            {
                // Taken before the first request and stored only after the last chunk, so a failed
                // or cancelled load keeps the previous timestamp.
                var timestamp = DateTime.Now;
                var eventData = Data<EventData>(await SendAsync(HttpMethod.Get, EventPath + "/eventdata", null, token));
                if (eventData == null || !eventData.EventFound)
                    return null;

                var guests = new List<BarcodeItem>();
                while (true)
                {
                    // skip is the number of guests already received: with Chunksize 500 the
                    // requests use skip 0, then skip 500.
                    var chunk = Data<List<BarcodeItem>>(await SendAsync(HttpMethod.Get,
                        $"{EventPath}/guests?skip={guests.Count}&take={eventData.Chunksize}&{Uri.EscapeUriString(Session.DateFilter)}",
                        null, token));
                    if (chunk == null)
                        return null;
                    guests.AddRange(chunk);
                    // Integer percentage of the expected count: 620 of 1000 gives 62%. Max avoids
                    // dividing by zero when GuestCount is 0, and Min caps the value at 100.
                    progress.Text = Math.Min(100, guests.Count * 100 / Math.Max(1, eventData.GuestCount)) + "%";
                    // A short chunk is the last one: 500, then 120, ends after two requests with
                    // 620 guests. An exact multiple needs one more request, which returns an empty
                    // chunk.
                    if (chunk.Count < eventData.Chunksize)
                        break;
                }
                Session.GuestlistTimestemp = timestamp;
                return guests;
            }
            catch (OperationCanceledException)
            {
                _logger.Debug("Guest list load cancelled");
                return null;
            }
        }

        /// <summary>
        /// Checks the guest in on the server; the guest as the server sees it afterwards, or null
        /// on a transport failure.
        /// </summary>
        public async Task<BarcodeItem> CheckIn(string barcode)
        {
            // Also null when the server answers with an error status.
            return Data<BarcodeItem>(await SendAsync(HttpMethod.Post, EventPath + "/checkin/" + Uri.EscapeDataString(barcode)));
        }

        public async Task<EventStat> GetCheckInStatistics()
        {
            return Data<EventStat>(await SendAsync(HttpMethod.Get, EventPath + "/statistics"));
        }

        public async Task<StationList> GetCheckInStations()
        {
            return Data<StationList>(await SendAsync(HttpMethod.Get, EventPath + "/stations"));
        }

        public async Task<bool> UpdateStationName(string name)
        {
            // The session keeps the old name unless the server accepted the new one.
            if (await SendAsync(HttpMethod.Put, "/station", new { DeviceName = name }) == null)
                return false;
            Session.DeviceName = name;
            return true;
        }
    }
}
