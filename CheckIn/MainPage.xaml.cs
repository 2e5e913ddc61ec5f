/*
 * Start page of the check-in app: it shows the app version, wires the manual-address and QR-scan
 * buttons, clears stored connection values, and opens a summary of unsynchronised data when stored
 * overwatches still have pending synchronisations. There are two ways to reach a server. Typing an
 * address pings it and opens the tenant list. Scanning a code splits it into server URL, tenant,
 * scope, code and QR code, pings the server, stores these in Application.Current.Properties and
 * Session, logs in, and opens the event list. Both paths replace the shared Services.apiService,
 * and Session is reset each time the page appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.DatabaseModels;
using CheckIn.Interfaces;
using CheckIn.Models;
using Microsoft.AppCenter.Crashes;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn
{
    ///---------------------------------------------------------------------------------------------
    /// <summary>   Main page. </summary>
    ///---------------------------------------------------------------------------------------------

    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Resolved from CrossLoggingService.Current on every access rather than cached in a field.
        /// </summary>
        private static ILoggingService Logger => CrossLoggingService.Current;


        public MainPage()
        {
            Logger.Debug("Open MainPage");
            InitializeComponent();
            // Runs after InitializeComponent because Init uses controls declared in XAML
            // (VersionText, the buttons), which would not exist before it.
            Init();
        }


        private void Init()
        {
            VersionText.Text = "Version " + DependencyService.Get<IDependencyService>()
                .GetAppVersion();
            Logger.Info("Version " + DependencyService.Get<IDependencyService>()
                .GetAppVersion());


            // PingAsync catches its own exceptions, so this handler only logs and reports to App
            // Center anything that escapes it, without alerting the user.
            btnConfirm.Clicked += async (a, b) =>
            {
                Logger.Debug("ConfirmButtonClick");

                try
                {
                    var url = txtIpAddress.Text;

                    await PingAsync(url);
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Exception during check of event address");
                    Crashes.TrackError(exception);
                }
            };


            btnScanEventCode.Clicked += async (a, b) =>
            {
                Logger.Debug("EventScanButtonClick");

                try
                {
                    // A fresh scanner with the default overlay is created for each click.
                    var scanner = new ZXing.Mobile.MobileBarcodeScanner();

                    scanner.UseCustomOverlay = false;

                    var result = await scanner.Scan();

                    // A null result means no code was returned, and the click then does nothing
                    // further.
                    if (result != null)
                    {
                        await AnalyzeEventCode(result.Text);
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(exception, "Exception during scan of event barcode");
                    Crashes.TrackError(exception);

                    await DisplayAlert(UiResources.Error, "Ein Fehler ist beim Scan des Events Codes aufgetreten", UiResources.Ok);
                }
            };


            //Scope löschen
            Application.Current.Properties.Remove("Scope");
            // Clears the values of any earlier connection so that a rebuilt main page starts
            // without a stale address or event code.
            Application.Current.Properties.Remove("Code");
            Application.Current.Properties.Remove("ServerIp");
            Application.Current.Properties.Remove("ApiUrl");

            // Reloads before reading AllOverwatches so that the pending check sees current stored
            // data; the logged count is all overwatches, not just the pending ones.
            DatabaseManager.Instance.ReloadOverwatches();
            var unSyncedCalls = DatabaseManager.Instance.AllOverwatches;
            if (unSyncedCalls != null)
            {
                if (unSyncedCalls.Any(o => o.PendingSynchronisations))
                {
                    Logger.Info($"Found {unSyncedCalls.Count} unsynced events!");
                    Navigation.PushAsync(new UnsyncDataSummary(unSyncedCalls));
                }
            }
        }


        private async Task<object> LaunchLoginPageAsync()
        {
            Logger.Debug("login continue -> Loginpage");
            await Navigation.PushAsync(new LoginPage());
            return true;
        }


        private async Task<object> LaunchTenantListPageAsync()
        {
            Logger.Debug("manuel login continue -> Tenantlistpage");
            await Navigation.PushAsync(new TenantListPage());
            return true;
        }


        private async void menuSetting_Clicked(object sender, EventArgs e)
        {
            // Settings need both an API service and a session id, which are only present after a
            // successful login.
            if (Services.apiService == null || Session.UniqueId == null)
            {
                await DisplayAlert(UiResources.Error, UiResources.LoginRequired, UiResources.Ok);
                return;
            }

            await Navigation.PushAsync(new SettingPage());
        }


        /// <summary>
        /// Parses a scanned check-in URL, pings its server, and logs in with the embedded code.
        /// Every failure shows the same "URL or code invalid" style alert, and the finally block
        /// always stops the activity indicator, including after the early return.
        /// </summary>
        private async Task<bool> AnalyzeEventCode(string barcode)
        {
            try
            {
                Logger.Debug("Analyse barcode");
                Services.startActivity(ref activityIndicator);

                var url = barcode.Substring(0, barcode.IndexOf("/api/ci/", StringComparison.Ordinal));
                Logger.Debug($"url: {url}");

                if (!Services.IsUrlValid(url))
                {
                    Logger.Debug("url is invalid");
                    DependencyService.Get<IDependencyService>()
                        .PlayError();
                    await DisplayAlert(UiResources.Error, UiResources.MainPage_UrlOrCodeInvalid, UiResources.Ok);
                    return false;
                }

                Logger.Debug("url is valid");

                // Splits the text after "/ci/": for the example above, "t1/events/abc/q9" gives
                // tenant "t1", scope "events", code "abc" and qrcode "q9". Fewer than three
                // segments make the index access throw, which is handled by the catch.
                var parts = barcode.Substring(barcode.IndexOf("/ci/", StringComparison.Ordinal) + 4).Split('/');
                var tenant = parts.First();
                var scope = parts[1];
                var code = parts[2];
                var qrcode = parts.Last();

                // Replaces the shared API service, so later pages talk to the scanned server.
                Services.apiService = new ApiService(url, new HttpRetryMessageHandler(new HttpClientHandler()), null);
                // Keeps the first two letters of the UI culture name, e.g. "de-DE" becomes "de".
                Session.uiLangCode = UiResources.Culture.Name.ToLower().Substring(0, 2);
                Logger.Info($@"Set Languagecode to ""{Session.uiLangCode}""");

                // URL, scope, tenant and code are stored only after the server answers the ping.
                if (await Services.apiService.Ping())
                {
                    Application.Current.Properties["ApiUrl"] = url;
                    Application.Current.Properties["Scope"] = scope;
                    Application.Current.Properties["Tenant"] = tenant;
                    Application.Current.Properties["Code"] = code;
                    Session.Tenant = tenant;
                    Session.Scope = scope;
                    if (await EventLogin(code, qrcode))
                    {
                        DependencyService.Get<IDependencyService>()
                            .PlayFound();
                        // For any other scope, the login succeeds and the found sound plays, but
                        // the page stays where it is.
                        if ((scope == "events") || (scope == "eventseries"))
                        {
                            Logger.Debug("Event code is valid. Go to event list.");
                            await Navigation.PushAsync(new EventListPage());
                        }
                    }
                }
                else
                {
                    // Sets the key to null rather than removing it.
                    Application.Current.Properties["ApiUrl"] = null;

                    await DisplayAlert(UiResources.Error, UiResources.MainPage_UrlOrCodeInvalid, UiResources.Ok);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Exception during event url analyze");
                Crashes.TrackError(exception);

                DependencyService.Get<IDependencyService>()
                    .PlayError();
                await DisplayAlert(UiResources.Error, UiResources.MainPage_UrlOrCodeInvalid, UiResources.Ok);
            }
            finally
            {
                Services.stopActivity(ref activityIndicator);
            }

            return true;
        }

        /// <summary>
        /// An empty code is rejected before any network call. A null response from the API's
        /// EventLogin counts as a failed login.
        /// </summary>
        private async Task<bool> EventLogin(string code, string qrcode)
        {
            Logger.Debug("Try to login");

            if (string.IsNullOrEmpty(code))
            {
                Logger.Debug("code is empty");
                await DisplayAlert(UiResources.Error, UiResources.MainPage_ProvideValidCode, UiResources.Ok);
                return false;
            }

            if (await Services.apiService.EventLogin(code, qrcode) == null)
            {
                await DisplayAlert(UiResources.Error, UiResources.LoginFailed, UiResources.Ok);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Returns false only when an exception is thrown; an invalid URL or a failed ping still
        /// returns true after showing its alert.
        /// </summary>
        private async Task<object> PingAsync(string url)
        {
            try
            {
                Logger.Debug("Manuel login");

                if (!Services.IsUrlValid(url))
                {
                    await DisplayAlert(UiResources.Error, UiResources.MainPage_UrlOrCodeInvalid, UiResources.Ok);
                }
                else
                {
                    // Replaces the shared API service with one for the typed address before
                    // pinging it.
                    Services.apiService = new ApiService(url, new HttpRetryMessageHandler(new HttpClientHandler()), null);

                    if (await Services.apiService.Ping())
                    {
                        Application.Current.Properties["ApiUrl"] = url;

                        await LaunchTenantListPageAsync();
                    }
                    else
                    {
                        Application.Current.Properties["ApiUrl"] = null;

                        await DisplayAlert(UiResources.Error, UiResources.MainPage_UrlOrCodeInvalid, UiResources.Ok);
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception, $"Exception during ping of the event url {url}");
                // Attaches the attempted URL to the error report so that failures can be matched
                // to the address.
                Crashes.TrackError(exception, new Dictionary<string, string>
                {
                    {"url", url}
                });

                return false;
            }
        }


        protected override void OnAppearing()
        {
            // Runs every time the page becomes visible, including when navigating back to it, so
            // returning here drops the current session state.
            Session.Reset();

            base.OnAppearing();
        }

        private async void ReportButton_Clicked(object sender, EventArgs e)
        {
            // Sends the collected logs by email through EMailManager.
            await EMailManager.SendLogsEMail();
        }
    }
}
