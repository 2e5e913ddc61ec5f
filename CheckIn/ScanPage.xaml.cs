/*
 * Drives guest check-in by camera scan. A scanned code is cut to its last URL segment and looked
 * up in the local guest list, Session.Guests. The guest is marked present offline and saved to the
 * local database, then every pending scan is sent to the server in one pass. Scanned guests
 * collect newest-first in BarcodeItems, which feeds the list view, the statistics label and the
 * pending check done before logout. On first appearance the page downloads the guest list,
 * restores unsynced tickets and uploads them. The sync button runs check-in upload, event refresh
 * and guest list download in that order. SyncInProgress, IsAnalyzing and IsScanning keep these
 * flows from overlapping with each other and with new scans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.DatabaseModels;
using CheckIn.Interfaces;
using CheckIn.Models;
using Plugin.CheckIn.Logging;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using uiRs = CheckIn.Data.UiResources;

namespace CheckIn
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ContentPage
    {
        /// <summary>
        /// Resolved from CrossLoggingService.Current on each access, so no logger instance is
        /// cached on the page.
        /// </summary>
        private static ILoggingService Logger
        {
            get { return CrossLoggingService.Current; }
        }

        private static Thread autoScannerUpdate;
        /// <summary>
        /// Set while OnSync runs and during the first-load download in OnAppearing, so a second
        /// sync request in that window returns at once with only a debug log.
        /// </summary>
        private bool SyncInProgress;
        /// <summary>
        /// True until the first OnAppearing, so the guest list download and the pending-ticket
        /// restore run once per page instance, not again each time a pushed page (sync, statistics,
        /// settings) is closed.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Text of the last handled scan. Scanner_OnScanResult skips a result equal to it, so a
        /// code held in front of the camera is processed once; InitZXingScanner clears it so the
        /// same code can be read again after a camera refresh.
        /// </summary>
        public string lastResult;
        /// <summary>
        /// Cleared by AnalyzeBarcode while one barcode is handled and set again afterwards, so
        /// results arriving while alerts are open are dropped instead of queued.
        /// </summary>
        public bool IsAnalyzing = true;
        /// <summary>
        /// Gate for camera results: false while the sync or statistics page is pushed and while the
        /// scanner is rebuilt, true again once Session.Guests holds a list.
        /// </summary>
        public bool IsScanning;
        public DateTime lastScan = DateTime.Now;
        #region FeedbackWarningListen
        /// <summary>
        /// Keys ("Event" or a ticket id as string) whose contingent-reached alert was already
        /// shown. Nothing in this page removes entries, so each alert appears at most once per page
        /// instance.
        /// </summary>
        List<string> ContingentMessageWarnings = new List<string>();
        /// <summary>
        /// Same bookkeeping as above for the last-guest alerts, keyed the same way.
        /// </summary>
        List<string> LastGuestMessageWarnings = new List<string>();
        #endregion
        Dictionary<string, int> PresentGuestCounter = new Dictionary<string, int>();
        /// <summary>
        /// Observable so that inserts show up in barcodeView immediately; entries are always
        /// inserted at index 0, so the newest scan is first.
        /// </summary>
        ObservableCollection<BarcodeItem> _barcodeItems = new ObservableCollection<BarcodeItem>();
        /// <summary>
        /// Its Count is the first number in the statistics label, and its Pending and Error entries
        /// are what OnlineCheckIn uploads.
        /// </summary>
        public ObservableCollection<BarcodeItem> BarcodeItems
        {
            get { return _barcodeItems; }
            set { _barcodeItems = value; }
        }

        #region Camera

        /// <summary>
        /// Current scanner view; InitZXingScanner replaces it with a new instance instead of
        /// restarting the old one.
        /// </summary>
        public ZXingScannerView zxing;

        #endregion Camera

        /// <summary>
        /// InitializeComponent must run before Init, because Init wires handlers on XAML controls
        /// and adds the scanner view to gridScan.
        /// </summary>
        public ScanPage()
        {
            InitializeComponent();
            Init();
        }

        /// <summary>
        /// Scan results are ignored before SyncPage is pushed; OnAppearing switches scanning back
        /// on when this page shows again and a guest list exists.
        /// </summary>
        private void menuSync_Clicked(object sender, EventArgs e)
        {
            IsScanning = false;
            Navigation.PushAsync(new SyncPage());
        }

        /// <summary>
        /// Same pattern as the sync menu: stop handling scans, then push the statistics page
        /// without awaiting the push.
        /// </summary>
        private void menuStatistic_Clicked(object sender, EventArgs e)
        {
            IsScanning = false;
            Navigation.PushAsync(new StatisticPage());
        }

        /// <summary>
        /// Toggles the help text for the statistics label on each click.
        /// </summary>
        private void StatsHelpButton_Clicked(object sender, EventArgs e)
        {
            lbStatsHelp.IsVisible = !lbStatsHelp.IsVisible;
        }


        #region Camera

        /// <summary>
        /// Reinitialize the Zxing Scanner
        /// </summary>
        public void InitZXingScanner()
        {
            Logger.Debug("Re-init ZXing Scanner");
            // Clearing the last result lets the code scanned just before a refresh be accepted
            // again.
            lastResult = "";
            // Results are blocked while the old view is torn down and the new one is built.
            IsScanning = false;
            try
            {
                // Removing the old view first keeps a single scanner in gridScan; without it each
                // refresh would stack another camera view.
                if (zxing != null)
                    gridScan.Children.Remove(zxing);
                // The new view is fixed at 250 by 250 and starts analyzing and scanning as soon as
                // it is added.
                zxing = new ZXingScannerView()
                {
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HorizontalOptions = LayoutOptions.CenterAndExpand,
                    HeightRequest = 250,
                    WidthRequest = 250,
                    IsAnalyzing = true,
                    IsScanning = true
                };

                // All decoded results go through Scanner_OnScanResult, which applies the
                // IsScanning gate and the repeat filter.
                zxing.OnScanResult += Scanner_OnScanResult;

                gridScan.Children.Add(zxing);

                // Tap-to-focus requests are forwarded to the view's AutoFocus at the reported
                // coordinates.
                zxing.AutoFocusRequested += (x, y) => { zxing.AutoFocus(x, y); };
            }
            catch (Exception ex)
            {
                // Camera failures are only logged; the page stays usable otherwise and
                // btnRefreshCam can retry the setup.
                Logger.Error(ex, "Exception during camera init");
            }

            // Scanning resumes only once a guest list is loaded. On construction Init clears
            // Session.Guests first, so scanning stays off until OnAppearing has loaded a list.
            if (Session.Guests != null)
            {
                IsScanning = true;
            }
        }

        /// <summary>
        /// Used by the logout menu and the hardware back button. Every path that gets past the
        /// confirmation ends on a new MainPage wrapped in a NavigationPage.
        /// </summary>
        private async void OnLogout()
        {
            try
            {
                // Pending scans are pushed first. If that sync fails or the device is offline and
                // the user picks Abort, the logout is cancelled and the page stays.
                if (!(await RequestSyncIsFinish()))
                    return;

                // Nothing happens when the user answers No.
                if (await DisplayAlert(uiRs.Logout_Title, uiRs.Logout_Message, uiRs.Yes, uiRs.No))
                {
                    // The page leaves whatever the API logout returns; a false result only adds an
                    // error alert before the switch.
                    if (await Services.apiService.Logout())
                    {
                        Application.Current.MainPage = new NavigationPage(new MainPage());
                    }
                    else
                    {
                        await DisplayAlert(uiRs.Error, uiRs.GenericError, uiRs.Ok);
                        Application.Current.MainPage = new NavigationPage(new MainPage());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the flow is logged, tracked in App Center and still
                // leads to MainPage, so the user is not left on a broken page.
                Logger.Error(ex, "Exception during logout");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                await DisplayAlert(uiRs.Error, uiRs.GenericError, uiRs.Ok);
                Application.Current.MainPage = new NavigationPage(new MainPage());
            }
        }

        /// <summary>
        /// Three independent steps each sit in their own try block, so a failure in one does not
        /// skip the others. Each step sets one flag, and the flags are reported together in a
        /// single alert at the end.
        /// </summary>
        private async void OnSync()
        {
            // Also covers the first-load window in OnAppearing, which sets this flag while
            // downloading.
            if (SyncInProgress)
            {
                Logger.Debug("Ignore multiple Sync calls!");
                return;
            }
            
            SyncInProgress = true;

            bool CheckInSuccess = false;
            bool EventSyncSuccess = false;
            bool GuestlistSyncSuccess = false;
            string FeedbackMessage;

            try
            {
                // OnlineCheckIn shows and closes its own loading screen, so none is opened here.
                CheckInSuccess = await OnlineCheckIn();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during online checkin");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }

            try
            {
                // No abort button here; the event request runs until it returns or throws.
                ShowLoadingScreen(uiRs.Sync_Runs, false);

                // Sync the Event
                List<Newtonsoft.Json.Linq.JObject> eventResponse = await Services.apiService.GetList("/events?method=GetCheckInEvents&filter=UniqueId -has " + Session.SelectedEvent.UniqueId);
                // Only the first returned object is used, matched by the selected event's UniqueId
                // in the request filter.
                if (eventResponse != null && eventResponse.Count > 0)
                {
                    Event e = new Event(eventResponse[0]);
                    if (e != null)
                    {
                        EventSyncSuccess = true;
                        // Replacing the selected event refreshes the contingent that UpdateStats
                        // and CheckForWarnings compare against.
                        Session.SelectedEvent = e;
                        // Recalculate Present Guests Counter//
                        Session.RecalculatePresentGuestCountAll();
                        // Counters were just recalculated, so the label shows server-based
                        // numbers.
                        UpdateStats();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during online checkin");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }
            finally
            {
                // Closes the overlay even when the event request threw.
                CloseLoadingScreen();
            }

            try
            {
                // Update the offline guestlist
                GuestlistSyncSuccess = await GetGuestsAsync(true);
            }
            catch (Exception ex)
            {
                // GetGuestsAsync(true) shows its own loading screen and suppresses its success and
                // failure alerts, so this summary is the only feedback.
                Logger.Error(ex, "Exception during online checkin");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }

            // Cleared before the summary alert is awaited, so another sync can start while the
            // alert is still open.
            SyncInProgress = false;

            // One line per step, in step order. Example: upload succeeded, event refresh failed,
            // guest list loaded gives the positive check-in line, the negative event line and the
            // positive guest list line.
            FeedbackMessage = CheckInSuccess ? uiRs.ScanPage_Sync_CheckIn_Positiv : uiRs.ScanPage_Sync_CheckIn_Negativ;
            FeedbackMessage += Environment.NewLine;
            FeedbackMessage += EventSyncSuccess ? uiRs.ScanPage_Sync_EventData_Positiv : uiRs.ScanPage_Sync_EventData_Negativ;
            FeedbackMessage += Environment.NewLine;
            FeedbackMessage += GuestlistSyncSuccess ? uiRs.ScanPage_Sync_Guestlist_Positiv : uiRs.ScanPage_Sync_Guestlist_Negativ;
            await DisplayAlert(uiRs.Info, FeedbackMessage, uiRs.Ok);
        }

        private void Init()
        {
            // Handlers are attached in code as lambdas that forward to the page methods.
            btnStatsHelp.Clicked += (a, b) => { StatsHelpButton_Clicked(a, b); };

            // The loading overlay's button only has an effect for abortable screens, where it
            // cancels LoadingCancellation.
            LoadingButton.Clicked += (o, e) => { OnAbortClick(); };

            btnRefreshCam.Clicked += (o, e) => { InitZXingScanner(); };
            btnSync.Clicked += (a, b) => { OnSync(); };
            menuLogout.Clicked += (a, b) => { OnLogout(); };
            // Bound before any item is inserted, so restored and scanned items appear without
            // rebinding.
            barcodeView.ItemsSource = BarcodeItems;
            // Session.Guests is cleared before the scanner is built, so InitZXingScanner leaves
            // IsScanning false. Scanning starts only after OnAppearing's download; if no list
            // arrives, GetGuestsAsync pops this page.
            Session.Guests = null;
            InitZXingScanner();
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            Logger.Info("Enable IdleLock...");
            // Keeps the screen from locking while the page is shown; OnDisappearing switches this
            // back.
            DependencyService.Get<IDependencyService>().IdleTimerDisable(true);

            //Update the online/offline sync state while shown; OnDisappearing unsubscribes, so a
            //page left behind is not kept alive by the static connectivity events
            CrossConnectivity.Current.ConnectivityChanged += Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged += Current_ConnectivityTypeChanged;

            // Re-enables scanning when returning from a pushed page such as sync or statistics.
            if (Session.Guests != null)
            {
                IsScanning = true;
            }

            // Runs once per page instance: guest list download, restore of unsynced tickets,
            // upload, then scanning.
            if (firstLoad)
            {
                // Block actions while loading data
                SyncInProgress = true;

                // Set before the first await, so an OnAppearing that fires while the download is
                // awaited does not start a second load.
                firstLoad = false;

                // Download guestlist
                await GetGuestsAsync(false);

                // Restore pending guests from db and process them
                if (Services.dbService.DB_RequestPendingGuests())
                {
                    // Restored tickets are inserted into BarcodeItems as Pending, and
                    // OnlineCheckIn then uploads them with its own loading screen.
                    RestorePendingGuests(Services.dbService.UnsyncedOfflineTickets);
                    await OnlineCheckIn();
                }
                // Scanning is switched on only after the download and the pending upload have
                // finished.
                IsScanning = true;

                // Release the SyncInProgress block
                SyncInProgress = false;
            }
        }

        /// <summary>
        /// Called by the scanner view for every decoded frame. The work is moved to the main thread
        /// because it reads page state, shows alerts and changes bound collections.
        /// </summary>
        private void Scanner_OnScanResult(ZXing.Result result)
        {
            if (IsScanning)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Repeat filter on the main thread. Example: code A seen in ten frames in a
                    // row is handled once; scanning A, then B, then A again handles A twice, and
                    // OfflineCheckIn then reports the duplicate.
                    if (lastResult != result.Text)
                    {
                        lastResult = result.Text;
                        await AnalyzeBarcode(result.Text);
                    }
                });
            }
        }

        #endregion Camera

        /// <summary>
        /// Replaced by each ShowLoadingScreenWithAbort call; OnAbortClick cancels the latest one.
        /// It stays null until the first abortable screen.
        /// </summary>
        private CancellationTokenSource LoadingCancellation = null;
        /// <summary>
        /// Does nothing before an abortable screen has created a token source. A token that was
        /// already cancelled stays cancelled.
        /// </summary>
        private void OnAbortClick()
        {
            //Cancle all async tasks
            if (LoadingCancellation != null)
                LoadingCancellation.Cancel();
        }
        /// <summary>
        /// Showe a loading screen, which use a main grid element as layer over the other content
        /// </summary>
        /// <param name="_text">Text for the screen</param>
        /// <param name="_buttonText">Text for the button</param>
        /// <param name="_CancleTimeout">Timeout in seconds or -1 to disable</param>
        private void ShowLoadingScreenWithAbort(string _text, string _buttonText, double _CancleTimeout = 90, bool _showPercent = false)
        {
            // A fresh source per screen means an earlier abort or timeout does not cancel the next
            // load.
            LoadingCancellation = new CancellationTokenSource();
            // A value of zero or below disables the timeout; GetGuestsAsync passes -1, so only the
            // button cancels. With the default of 90, the token cancels after 90 seconds.
            if (_CancleTimeout > 0)
                LoadingCancellation.CancelAfter(TimeSpan.FromSeconds(_CancleTimeout));

            LoadingScreen.IsVisible = true;
            LoadingText.Text = _text;
            LoadingButton.IsVisible = true;
            LoadingButton.Text = _buttonText;
            // The progress label is only shown on request; GetGuestsAsync hands this label to the
            // chunk loader. Unlike ShowLoadingScreen, this variant does not start
            // LoadingIndicator.
            LoadingProgressText.IsVisible = _showPercent;
        }
        /// <summary>
        /// Show a loading screen. To disable the loading screen use CloseLoadingScreen()
        /// </summary>
        private void ShowLoadingScreen(string _text, bool _showPercent = false)
        {
            LoadingScreen.IsVisible = true;
            LoadingText.Text = _text;
            // No abort button: these operations cannot be cancelled from the overlay.
            LoadingButton.IsVisible = false;
            LoadingProgressText.IsVisible = _showPercent;
            // The indicator is passed by ref to the shared Services helper; CloseLoadingScreen
            // stops it the same way.
            Services.startActivity(ref LoadingIndicator);
        }
        /// <summary>
        /// Close the active loading screen
        /// </summary>
        private void CloseLoadingScreen()
        {
            // Both loading variants share one overlay, so a single close hides it whichever
            // variant opened it. RequestSyncIsFinish relies on this by opening the screen itself
            // around a silent OnlineCheckIn.
            LoadingScreen.IsVisible = false;
            Services.stopActivity(ref LoadingIndicator);
        }

        /// <summary>
        /// Request the complete guestlist with all necessary informations from the server
        /// </summary>
        private async Task<bool> GetGuestsAsync(bool silent = false)
        {
            // Returns true when a list was merged or the server answered NotModified, and false on
            // abort, failed load or exception. The silent flag hides the success and failure
            // alerts but not the abort alert.
            try
            {
                // No timeout (-1), so a large list can keep loading until the user presses abort;
                // progress text is shown.
                ShowLoadingScreenWithAbort(uiRs.Sync_LoadGuestlist, uiRs.Abort, -1, true);
                // Load Guestlist
                var GuestListLoadTask = Services.apiService.GetCheckInGuestsChunkloading(LoadingCancellation.Token, LoadingProgressText);

                // Awaited first, then Result is read below; reading Result before completion would
                // block the UI thread.
                await GuestListLoadTask;

                // Abort is detected through the token state after the loader returns. If the
                // loader throws instead, the catch below returns false without the abort message.
                if (LoadingCancellation.IsCancellationRequested)
                {
                    Logger.Debug("Guestlistload cancled!");
                    await DisplayAlert(uiRs.Info, uiRs.ScanPage_LoadAbort, uiRs.Ok);
                    return false;
                }

                var newGuestList = GuestListLoadTask.Result;
                if (newGuestList != null)
                {
                    // The downloaded list is merged into the session list instead of assigned
                    // directly.
                    Session.MergeGuestlist(newGuestList);
                    // A successful download counts as proof of connectivity and switches the sync
                    // icon and button to online.
                    ChangeSyncState(true);

                    // Recalculate Present Guests Counter//
                    Session.RecalculatePresentGuestCountAll();
                    // Stats are refreshed from the recalculated counters.
                    UpdateStats();

                    if (!silent)
                        await DisplayAlert(uiRs.Info, uiRs.ScanPage_ListLoaded, uiRs.Ok);
                    return true;
                }
                else
                {
                    // A null list with HTTP 304 means the local list is current; this counts as
                    // success without a merge or recalculation.
                    if (Services.apiService.LastHttpResponse == HttpStatusCode.NotModified)
                    {
                        //Guestslist isn't modified since last download
                        Logger.Debug($"Local Data are up to date! DownloadTimestemp:{Session.GuestlistTimestemp}");
                        return true;
                    }
                    else
                    {
                        if (!silent)
                            await DisplayAlert(uiRs.Error, uiRs.ScanPage_LoadFailed + Services.apiService.LastHttpResponseMsg,
                                uiRs.Ok);
                        // Logs the numeric HTTP status together with the timestamp of the last
                        // download, to tell failed loads apart.
                        Logger.Error(
                            $"Guestlistload faild! DownloadTimestemp:{Session.GuestlistTimestemp},HTTP:{(int)Services.apiService.LastHttpResponse}");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged, tracked and reported only as false; the page shows no
                // alert here.
                Logger.Error(ex, "Exception during get guests");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns for abort and NotModified.
                CloseLoadingScreen();
                // Without any guest list the page cannot check anyone in, so it pops back.
                // Example: the first load fails on a fresh session, and the page closes after the
                // error alert.
                if (Session.Guests == null)
                {
                    await Navigation.PopAsync();
                }
            }
        }

        #region Actions

        protected override bool OnBackButtonPressed()
        {
            // The logout flow decides whether the page is left, by replacing
            // Application.Current.MainPage.
            OnLogout();

            //Always cancle the main back button press event
            return true;
        }

        #endregion Actions

        // Network handling for SyncState

        private async void Current_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            // The connectivity event alone is not trusted; a server ping decides the online or
            // offline state.
            ChangeSyncState(await Services.apiService.Ping());
        }

        private async void Current_ConnectivityTypeChanged(object sender, ConnectivityTypeChangedEventArgs e)
        {
            // Same handling for a change of connection type, for example Wi-Fi to cellular.
            ChangeSyncState(await Services.apiService.Ping());
        }

        /// <summary>
        /// The icon and the sync button always change together, so sync is only clickable while the
        /// page believes the server is reachable.
        /// </summary>
        private void ChangeSyncState(bool state)
        {
            if (state)
            {
                imageSync.Source = ImageSource.FromFile("online.png");
                btnSync.IsEnabled = true;
            }
            else
            {
                imageSync.Source = ImageSource.FromFile("offline.png");
                btnSync.IsEnabled = false;
            }
        }

        /// <summary>
        /// Label format is scanned-on-this-device/present-at-event/contingent. Example: 3 scans,
        /// 120 present, contingent 150 gives gray 3/120/150; with 150 present it gives red
        /// "3/150/150 !". A contingent of 0 is always shown red.
        /// </summary>
        private void UpdateStats()
        {
            // Session.PresentGuestCount must contain the "Event" key; the indexer throws
            // KeyNotFoundException otherwise.
            int current = Session.PresentGuestCount["Event"];
            int max = Session.SelectedEvent.Contingent;

            if (current >= max)
            {
                lbStats.TextColor = Color.Red;
                lbStats.Text = BarcodeItems.Count + "/" + current + "/" + max + " !";
            }
            else
            {
                lbStats.TextColor = Color.Gray;
                lbStats.Text = BarcodeItems.Count + "/" + current + "/" + max;
            }
        }

        #region FeedbackWarning

        /// <summary>
        /// Tests for warnigns (last Guest or Contingent) in Event and Ticket
        /// </summary>
        async Task CheckForWarnings(BarcodeItem bi, PresentSummary presentSummary = null)
        {
            // OfflineCheckIn passes no summary, so counts come from Session after the local
            // increase. OnlineCheckIn passes the server's summary, which can differ when other
            // devices check guests in.
            if (presentSummary == null)
            {
                presentSummary = new PresentSummary();
                presentSummary.EventPresentSum = Session.PresentGuestCount["Event"];

                if (bi.TicketId.HasValue)
                {
                    // A missing ticket key only logs a warning and leaves TicketPresentSum at its
                    // default.
                    if (Session.PresentGuestCount.ContainsKey(bi.TicketId.ToString()))
                    {
                        presentSummary.TicketPresentSum = Session.PresentGuestCount[bi.TicketId.ToString()];
                    }
                    else
                    {
                        Logger.Warn($"No PresentGuest Key with TicketId {bi.TicketId} found!");
                    }
                }
            }
            //Calculate contingent

            int restContigent = Session.SelectedEvent.Contingent - presentSummary.EventPresentSum;
            // With no ticket contingent the limit is -1 and the rest negative; such a ticket has
            // no contingent to reach, so its contingent warning is left out below.
            int restContingentTicket = (bi.TicketContingent.HasValue ? bi.TicketContingent.Value : -1) - presentSummary.TicketPresentSum;

            // The event contingent counts as reached at zero or below. Example: contingent 100
            // with 100 present leaves 0, so the alert fires.
            if (restContigent <= 0)
            {
                // Shown once per page instance under the key "Event".
                if (!ContingentMessageWarnings.Contains("Event"))
                {
                    //Anzahl der teilnehmenden Gäste hat das maximale Kontingent erreicht.
                    string msg = string.Format(uiRs.ScanPage_LastGuestContingent_Event, bi.Event.Name, bi.Event.Name);
                    // The format string receives the event name twice, for two placeholders in the
                    // resource text.
                    await DisplayAlert(uiRs.Info, msg, uiRs.Ok);
                    ContingentMessageWarnings.Add("Event");
                }
            }
            // Last-guest check: fires when the present count reaches the event total in
            // TicketGuestCount. Example: 40 of 40 triggers it, and so does any higher count.
            if (presentSummary.EventPresentSum >= Session.TicketGuestCount["Event"])
            {
                if (!LastGuestMessageWarnings.Contains("Event"))
                {
                    await DisplayAlert(uiRs.Info, uiRs.ScanPage_LastGuest_Event, uiRs.Ok);
                    LastGuestMessageWarnings.Add("Event");
                }
            }

            // Ticket checks only run for items with a TicketId; the id string is the key in all
            // counters and warning lists.
            if (bi.TicketId.HasValue)
            {
                // Requires an explicit ticket contingent. Example: contingent 20 with 20 present
                // leaves 0 and alerts; with 19 present the rest is 1 and nothing happens.
                if (bi.TicketContingent.HasValue && restContingentTicket <= 0)
                {
                    if (!ContingentMessageWarnings.Contains(bi.TicketId.ToString()))
                    {
                        // The name is resolved from the UI language, then "de", then the first
                        // entry. If it is still blank, no alert is shown and the key is not
                        // recorded, so the check runs again on the next scan.
                        string Ticketname = string.Empty;
                        if (bi.TicketName != null)
                        {
                            if (bi.TicketName.ContainsKey(Session.uiLangCode))
                            {
                                Ticketname = bi.TicketName[Session.uiLangCode];
                            }
                            if (string.IsNullOrWhiteSpace(Ticketname) && bi.TicketName.ContainsKey("de"))
                            {
                                Ticketname = bi.TicketName["de"].ToString();
                            }
                            if (string.IsNullOrWhiteSpace(Ticketname))
                            {
                                // First() throws on an empty dictionary; callers catch this and
                                // report a generic error.
                                Ticketname = bi.TicketName.First().Value;
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(Ticketname))
                        {
                            // The ticket name fills two placeholders of the contingent message.
                            string msg = string.Format(uiRs.ScanPage_LastGuestContingent_Ticket, Ticketname, Ticketname);
                            await DisplayAlert(uiRs.Info, msg, uiRs.Ok);
                            ContingentMessageWarnings.Add(bi.TicketId.ToString());
                        }
                    }
                }
                // The ticket last-guest check only runs when the session knows a guest total for
                // this ticket.
                if (Session.TicketGuestCount.ContainsKey(bi.TicketId.ToString()))
                {
                    // Example: 12 present with a ticket total of 12 triggers the alert once for
                    // that ticket id.
                    if (presentSummary.TicketPresentSum >= Session.TicketGuestCount[bi.TicketId.ToString()])
                    {
                        if (!LastGuestMessageWarnings.Contains(bi.TicketId.ToString()))
                        {
                            string Ticketname = string.Empty;
                            if (bi.TicketName != null)
                            {
                                if (bi.TicketName.ContainsKey(Session.uiLangCode))
                                {
                                    Ticketname = bi.TicketName[Session.uiLangCode];
                                }
                                if (string.IsNullOrWhiteSpace(Ticketname) && bi.TicketName.ContainsKey("de"))
                                {
                                    Ticketname = bi.TicketName["de"].ToString();
                                }
                                if (string.IsNullOrWhiteSpace(Ticketname))
                                {
                                    Ticketname = bi.TicketName.First().Value;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(Ticketname))
                            {
                                // Same name resolution as for the contingent alert; the last-guest
                                // text takes the name once.
                                string msg = string.Format(uiRs.ScanPage_LastGuest_Ticket, Ticketname);
                                await DisplayAlert(uiRs.Info, msg, uiRs.Ok);
                                LastGuestMessageWarnings.Add(bi.TicketId.ToString());
                            }
                        }
                    }
                }
            }
        }

        #endregion FeedbackWarning

        /// <summary>
        /// Builds a thread body that calls AutoFocus every _timeInMisec milliseconds (3000 by
        /// default) while the current view is analyzing. It reads the zxing field on each pass, so
        /// a view replaced by InitZXingScanner is picked up.
        /// </summary>
        private ThreadStart ScannerAutoFocusUpdate(int _timeInMisec = 3000)
        {
            return new ThreadStart(() =>
            {
                while (true)
                {
                    if (zxing != null && zxing.IsAnalyzing)
                        zxing.AutoFocus();
                    Thread.Sleep(_timeInMisec);
                }
            });
        }

        #region CheckIn

        /// <summary>
        /// Returns false when another barcode is still being handled or an outer exception occurs.
        /// Otherwise it returns true, even when the check-in itself was refused.
        /// </summary>
        private async Task<bool> AnalyzeBarcode(string barcode)
        {
            try
            {
                // Reentrancy guard: the flag is set on the main thread, where all scan handling
                // runs, so only one barcode is processed at a time.
                if (!IsAnalyzing)
                    return false;

                IsAnalyzing = false;

                // Strip barcode url to id
                if (barcode.Contains("/"))
                {
                    // URLs are reduced to their last path segment. Example: "a/b/XYZ" becomes
                    // "XYZ", which is then matched against guest UniqueIds.
                    var barSplitter = barcode.Split('/');
                    barcode = barSplitter.Last();
                }

                try
                {
                    // An upload is only tried after a successful local check-in, and it sends
                    // every Pending or Error item, not just this barcode.
                    if (await OfflineCheckIn(barcode))
                        await OnlineCheckIn();
                }
                catch (Exception ex)
                {
                    // Failures are tracked in App Center with the barcode attached, then signalled
                    // by sound and a generic alert.
                    Logger.Error(ex, $"Exception during checkin using barcode {barcode}");
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new Dictionary<string, string>() { { "barcode", barcode } });
                    DependencyService.Get<IDependencyService>().PlayError();
                    await DisplayAlert(uiRs.Error, uiRs.GenericError, uiRs.Ok);
                }

                // Re-enabled after the inner catch, so a failed check-in does not leave the
                // scanner blocked.
                IsAnalyzing = true;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Exception during barcode analyze {barcode}");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new Dictionary<string, string>() { { "barcode", barcode } });
                return false;
            }
        }

        /// <summary>
        /// Request if all pending guestlist data are synced
        /// </summary>
        /// <param name="_callback">Will be called after finish (if not set the return value is the state what is needed)</param>
        private async Task<bool> RequestSyncIsFinish(Action _callback = null)
        {
            // True means the caller may go on, for example with logout.
            bool readyForNext;
            // Only Pending items trigger a sync here, while OnlineCheckIn itself also retries
            // Error items.
            if (BarcodeItems.FirstOrDefault(x => x.SyncState == EnumSyncState.Pending) != null)
            {
                // Checks reachability first; when offline the user decides at once whether to
                // continue without syncing.
                if (await Services.apiService.Ping())
                {
                    // The loading screen is opened here because OnlineCheckIn(true) runs silently
                    // and leaves the overlay alone.
                    ShowLoadingScreen(uiRs.Sync_Runs, false);
                    var syncTask = OnlineCheckIn(true);
                    await syncTask;

                    CloseLoadingScreen();
                    // A successful sync means go on; otherwise the warning's Continue button gives
                    // true and Abort gives false.
                    if (!syncTask.IsCompleted || syncTask.IsCompleted && syncTask.Result)
                        readyForNext = true;
                    else
                        readyForNext = await DisplayAlert(uiRs.Warning, uiRs.Sync_Failed, uiRs.Continue, uiRs.Abort);
                }
                else
                {
                    readyForNext = await DisplayAlert(uiRs.Warning, uiRs.Sync_NoInternet, uiRs.Continue, uiRs.Abort);
                }
            }
            else
            {
                readyForNext = true;
            }

            // The callback runs only when the caller may proceed; OnLogout passes none and uses
            // the return value.
            if (readyForNext && _callback != null)
                _callback();

            return readyForNext;
        }

        private async Task<bool> OnlineCheckIn(bool _silence = false)
        {
            // Returns true when nothing is pending or every upload came back without conflict or
            // error. Returns false when offline, when any item failed or conflicted, or on an
            // exception.
            try
            {
                // Silent callers manage the overlay themselves; the finally block mirrors this
                // condition.
                if (!_silence)
                    ShowLoadingScreen(uiRs.Sync_Runs, false);

                // Error items are retried together with Pending ones; Conflict and Synced items
                // are left alone.
                var pendingCount = BarcodeItems.Count(x => x.SyncState == EnumSyncState.Pending || x.SyncState == EnumSyncState.Error);

                // Returns before the ping, so the online or offline icon is not updated when there
                // is nothing to send.
                if (pendingCount == 0)
                {
                    Logger.Debug($"No pending Barcodeitems, skip Sync.");
                    return true;
                }
                else
                    Logger.Debug($"Found {pendingCount} Barcodeitems ready to Sync.");

                // With more than one item, per-item conflict alerts are suppressed and a single
                // summary alert is shown at the end.
                var multiSync = pendingCount > 1;

                bool pingResult = false;
                // A ping that throws counts as offline instead of aborting the sync.
                try
                {
                    pingResult = await Services.apiService.Ping();
                }
                catch
                {
                    pingResult = false;
                }
                Logger.Debug($"Ping to Server: {pingResult}");

                // The icon and the sync button follow the ping result even when the upload is
                // skipped.
                ChangeSyncState(pingResult);

                if (pingResult && pendingCount > 0)
                {
                    // All rows are reset to white with a masked name; only the newest row gets its
                    // colour and name back from the server reply below.
                    foreach (BarcodeItem bi in BarcodeItems)
                    {
                        if (bi.BackgroundColor != "#fff")
                            bi.BackgroundColor = "#fff";
                        if (bi.Name != "*****")
                            bi.Name = "*****";
                    }
                    bool bError = false;
                    // Safe here because pendingCount is above zero, so the list is not empty.
                    BarcodeItem firstBi = BarcodeItems.First();
                    // Requests are sent one after another in list order, newest first.
                    foreach (BarcodeItem bi in BarcodeItems)
                    {
                        if (bi.SyncState == EnumSyncState.Pending || bi.SyncState == EnumSyncState.Error)
                        {
                            // A null reply means the request failed; the item becomes Error and is
                            // retried on the next sync.
                            var BarcodeRequest = await Services.apiService.CheckIn(bi.Barcode);

                            if (BarcodeRequest != null)
                            {
                                // Only the reply for the newest item restores a visible name and a
                                // green background.
                                if (firstBi.Barcode == BarcodeRequest.Barcode)
                                {
                                    bi.BackgroundColor = "#aadfbf";
                                    bi.Name = BarcodeRequest.Name;
                                }

                                // "-1" marks a guest that the log describes as missing from the
                                // API database, so the item becomes a Conflict and is not retried.
                                if (BarcodeRequest.UniqueId == "-1")
                                {
                                    bError = true;
                                    Logger.Debug($"Barcodeitem {bi.Barcode} outdated, guest don't exist on api db!");
                                    bi.SyncState = EnumSyncState.Conflict;
                                    if (!multiSync)
                                        await DisplayAlert(uiRs.Warning, uiRs.Resync_StatusRemovedUser, uiRs.Ok);
                                }
                                else if (BarcodeRequest.UniqueId == "-2")
                                {
                                    // "-2" marks a series guest that cannot register for this
                                    // event; the item is treated as a Conflict as well.
                                    bError = true;
                                    Logger.Debug(
                                        $"Barcodeitem {bi.Barcode} blocked, guest of serie can't register to this event!");
                                    bi.SyncState = EnumSyncState.Conflict;
                                    if (!multiSync)
                                        await DisplayAlert(uiRs.Warning, uiRs.Resync_StatusCantRegisterToEvent, uiRs.Ok);
                                }
                                else if (BarcodeRequest.Order.UniqueId == "deleted")
                                {
                                    // An order the server marks as deleted is handled like a
                                    // removed guest.
                                    bError = true;
                                    Logger.Debug($"Barcodeitem {bi.Barcode} outdated, guest is mark as deleted!");
                                    bi.SyncState = EnumSyncState.Conflict;
                                    if (!multiSync)
                                        await DisplayAlert(uiRs.Warning, uiRs.Resync_StatusRemovedUser, uiRs.Ok);
                                }
                                else if (!string.IsNullOrWhiteSpace(BarcodeRequest.Order?.OrderState) &&
                                         BarcodeRequest.AttendanceState == EnumAttendanceState.None)
                                {
                                    // An order state combined with no attendance means the server
                                    // refused the check-in; the alert shows the state text.
                                    bError = true;
                                    Logger.Debug(
                                        $"Barcodeitem {bi.Barcode} outdated, guest isn't allowed to come! {BarcodeRequest.Order?.OrderState}");
                                    bi.SyncState = EnumSyncState.Conflict;
                                    if (!multiSync)
                                        await DisplayAlert(uiRs.Warning,
                                            uiRs.ScanPage_Message_NotAllowedToCome + ": " +
                                            BarcodeRequest.Order.OrderState,
                                            uiRs.Ok);
                                }
                                else if (BarcodeRequest.PrevState != EnumAttendanceState.None &&
                                         BarcodeRequest.PrevState == BarcodeRequest.AttendanceState)
                                {
                                    // The server already had the same non-None attendance, so
                                    // another device checked the guest in first.
                                    bError = true;
                                    Logger.Debug($"Barcodeitem {bi.Barcode} outdated, guest is already presend!");
                                    bi.SyncState = EnumSyncState.Conflict;
                                    if (!multiSync)
                                        await DisplayAlert(uiRs.Warning,
                                            BarcodeRequest.Msg_GuestIsAlreadyPresend_ScanPage, uiRs.Ok);
                                }
                                else if (BarcodeRequest.UniqueId != BarcodeRequest.UniqueId)
                                {
                                    //no success on known error listing
                                    Logger.Debug(
                                        $"No answer handling of barcode {bi.Barcode}, API ID:{BarcodeRequest.UniqueId} Text:{BarcodeRequest.Name}");
                                    bi.SyncState = EnumSyncState.Synced;
                                    Logger.Debug($"Barcode {bi.Barcode} successfuly Synced!");
                                }
                                else
                                {
                                    // Any other reply counts as success.
                                    bi.SyncState = EnumSyncState.Synced;
                                    Logger.Debug($"Barcode {bi.Barcode} successfuly Synced!");
                                }

                                // The ticket data and the counters are only refreshed when the
                                // server sends a present summary.
                                if (BarcodeRequest.PresentSummary != null)
                                {
                                    // Ticket data is copied from the reply when the reply has a
                                    // ticket id and the local item has none or a different one.
                                    // Example: local null with reply 7 copies it; local 7 with
                                    // reply 7 leaves the item unchanged.
                                    if (BarcodeRequest.TicketId.HasValue &&
                                        (!bi.TicketId.HasValue ||
                                         BarcodeRequest.TicketId.GetValueOrDefault() != bi.TicketId.GetValueOrDefault() ||
                                         (BarcodeRequest.TicketId.HasValue != bi.TicketId.HasValue)))
                                    {
                                        //Update the information for the barcodeitem
                                        bi.TicketId = BarcodeRequest.TicketId;
                                        // Only non-null reply fields overwrite the local values,
                                        // so partial replies keep the existing data.
                                        if (BarcodeRequest.Event != null)
                                            bi.Event = BarcodeRequest.Event;
                                        if (BarcodeRequest.TicketContingent.HasValue)
                                            bi.TicketContingent = BarcodeRequest.TicketContingent;
                                        if (BarcodeRequest.TicketName != null)
                                            bi.TicketName = BarcodeRequest.TicketName;
                                    }
                                    if (!bi.TicketId.HasValue)
                                    {
                                        // Without a TicketId there is no counter key: only the
                                        // counter update and the warnings are left out.
                                        Logger.Warn("TicketId is missing after checkin!");
                                    }
                                    else
                                    {
                                        // Update present counters
                                        Session.UpdatePresentGuestCount(bi.TicketId.ToString(),
                                            BarcodeRequest.PresentSummary);
                                        // Stats are recomputed from the server-based counters
                                        // before warnings are checked.
                                        UpdateStats();

                                        // Check for warnings
                                        await CheckForWarnings(bi, BarcodeRequest.PresentSummary);
                                    }
                                }

                                // The counter only drops for answered items. Example: 3 pending
                                // that all answer pass false, false, true below; a null reply
                                // skips the decrement, so no call gets true in that pass.
                                pendingCount -= 1;
                                Logger.Debug($"{pendingCount} items left");

                                // Delete the  guest data from the local database
                                Services.dbService.DB_DeleteGuestData(bi, pendingCount <= 0);
                            }
                            else
                            {
                                // Marks the whole run as failed; with several items this leads to
                                // the summary alert.
                                bError = true;
                                Logger.Error($"Barcode {bi.Barcode} Error!");

                                bi.SyncState = EnumSyncState.Error;
                            }
                            // Sync icon by final state; every path above sets Synced, Conflict or
                            // Error, so the default branch is a fallback.
                            switch (bi.SyncState)
                            {
                                case EnumSyncState.Synced:
                                    bi.SyncImage = ImageSource.FromFile("sync_success.png");
                                    break;

                                case EnumSyncState.Conflict:
                                    bi.SyncImage = ImageSource.FromFile("sync_conflict.png");
                                    break;

                                case EnumSyncState.Error:
                                    bi.SyncImage = ImageSource.FromFile("sync_error.png");
                                    break;

                                default:
                                    bi.SyncImage = ImageSource.FromFile("state_none.png");
                                    break;
                            }
                        }
                    }
                    // The summary alert only appears for multi-item runs; single items already got
                    // their own alert.
                    if (bError & multiSync)
                        await DisplayAlert(uiRs.Error, uiRs.ScanPage_Sync_CheckInMultiFail, uiRs.Ok);
                    // Even one Conflict or Error makes the run report false, which
                    // RequestSyncIsFinish turns into a continue-or-abort prompt.
                    return !bError;
                }
                // Reached when the ping failed; nothing was sent and all items keep their sync
                // state.
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions end the run as failed; items not yet reached keep their state and are
                // retried next time.
                Logger.Error(ex, "Exception during online checkin");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                return false;
            }
            finally
            {
                // Mirrors the silent check at the top, so the overlay is only closed when this
                // method opened it.
                if (!_silence)
                    CloseLoadingScreen();
            }
        }

        /// <summary>
        /// Returns true only when the guest was marked present, added to BarcodeItems and saved.
        /// Duplicates, wrong event, refused orders, unknown codes and exceptions all return false.
        /// </summary>
        private async Task<bool> OfflineCheckIn(string barcode)
        {
            // Entry log for every local check-in attempt.
            Logger.Debug($"Try to offline CheckIn Barcode {barcode}");
            try
            {
                // The duplicate check only covers scans on this device; other devices are detected
                // later by the server reply.
                if (BarcodeItems.Any(x => x.Barcode == barcode))
                {
                    Logger.Debug($"This device has Barcode {barcode} already scaned!");
                    // The existing entry supplies the already-present message.
                    var res = BarcodeItems.FirstOrDefault(x => x.Barcode == barcode);
                    DependencyService.Get<IDependencyService>().PlayError();
                    await DisplayAlert(uiRs.Warning, res.Msg_GuestIsAlreadyPresend_ScanPage, uiRs.Ok);
                    return false;
                }
                else
                {
                    // Barcodes are matched against guest UniqueIds; Session.Guests must be
                    // non-null here, otherwise the catch below reports a generic error.
                    BarcodeItem bi = Session.Guests.FirstOrDefault(x => x.UniqueId == barcode);
                    if (bi != null)
                    {
                        Logger.Debug("Found Barcode in local Guestlist");

                        // A guest bound to another event is rejected. A guest without an event is
                        // a series guest and is accepted for the selected event.
                        if (bi.Event != null && bi.Event.UniqueId != Session.SelectedEvent.UniqueId)
                        {
                            // Error Handle
                            Logger.Debug(
                                $"Barcode {barcode} is part of another event of this serie, abort checkin");
                            // Looks the event up only to show its name; an unknown event gives the
                            // message without a name.
                            var EventData = Session.Events.FirstOrDefault(x => x.UniqueId == bi.Event.UniqueId);
                            if (EventData != null)
                            {
                                Logger.Debug($"->Event {EventData.UniqueId}");
                                DependencyService.Get<IDependencyService>().PlayError();
                                await DisplayAlert(uiRs.Error, uiRs.ScanPage_Message_AnotherEvent + ": " + EventData.Name, uiRs.Ok);
                                return false;
                            }
                            else
                            {
                                Logger.Debug("->Event [NOT FOUND!]");
                                DependencyService.Get<IDependencyService>().PlayError();
                                await DisplayAlert(uiRs.Error, uiRs.ScanPage_Message_AnotherEvent, uiRs.Ok);
                                return false;
                            }
                        }
                        else if (bi.Event == null)
                        {
                            Logger.Debug($"Barcode {barcode} is part of this serie, but not of this event, continiue");
                        }

                        Logger.Debug($"Current AttendanceState: {bi.AttendanceState}");
                        // Order is dereferenced here and below, so every guest needs an order
                        // object.
                        Logger.Debug($"Current OrderState: {bi.Order.OrderState}");
                        // Safe Prev Attendance State for feedback

                        bi.PrevState = bi.AttendanceState;
                        // Only guests with no attendance yet can be checked in; any other state
                        // counts as already present.
                        if (bi.AttendanceState == EnumAttendanceState.None)
                        {
                            string warningToShow = "";

                            Logger.Debug(
                                $"CheckIn only for confirmed guests: {Session.SelectedEvent.IsCheckinOnlyForConfirmedGuests}");

                            // In confirmed-only mode only orders that add to the contingent become
                            // present. The others stay None, get an error message and end at the
                            // final return false.
                            if (Session.SelectedEvent.IsCheckinOnlyForConfirmedGuests)
                            {
                                string errMsg = "";

                                // A counted order is checked in with the plain present icon.
                                if (bi.Order.AddsToContigent)
                                {
                                    bi.AttendanceState = EnumAttendanceState.Present;
                                    bi.Image = ImageSource.FromFile("state_present.png");
                                }
                                else
                                {
                                    // States other than these four give no message here but are
                                    // still refused.
                                    switch (bi.Order.OrderState)
                                    {
                                        case "new":
                                        case "reserved":
                                            errMsg = uiRs.ScanPage_Message_NotSigned;
                                            break;

                                        case "canceled":
                                            errMsg = uiRs.ScanPage_Message_Canceled;
                                            break;

                                        case "refused":
                                            errMsg = uiRs.ScanPage_Message_Rejected;
                                            break;

                                        case "waitlist":
                                            errMsg = uiRs.ScanPage_Message_Waitlist;
                                            break;
                                    }
                                }

                                // An error is shown only when a known state produced a message.
                                if (!string.IsNullOrEmpty(errMsg))
                                    await DisplayAlert(uiRs.Error, errMsg, uiRs.Ok);
                            }
                            else if (bi.Order.AddsToContigent)
                            {
                                bi.AttendanceState = EnumAttendanceState.Present;
                                bi.Image = ImageSource.FromFile("state_present.png");
                            }
                            else
                            {
                                // Without confirmed-only mode every order becomes present;
                                // non-counted orders get the warning icon and a message naming the
                                // reason.
                                switch (bi.Order.OrderState)
                                {
                                    case "new":
                                    case "reserved":
                                        bi.AttendanceState = EnumAttendanceState.Present;
                                        bi.Image = ImageSource.FromFile("state_present_with_warning.png");
                                        warningToShow = uiRs.ScanPage_Message_NotSigned;
                                        break;

                                    case "canceled":
                                        bi.AttendanceState = EnumAttendanceState.Present;
                                        bi.Image = ImageSource.FromFile("state_present_with_warning.png");
                                        warningToShow = uiRs.ScanPage_Message_Canceled;
                                        break;

                                    case "refused":
                                        bi.AttendanceState = EnumAttendanceState.Present;
                                        bi.Image = ImageSource.FromFile("state_present_with_warning.png");
                                        warningToShow = uiRs.ScanPage_Message_Rejected;
                                        break;

                                    case "waitlist":
                                        bi.AttendanceState = EnumAttendanceState.Present;
                                        bi.Image = ImageSource.FromFile("state_present_with_warning.png");
                                        warningToShow = uiRs.ScanPage_Message_Waitlist;
                                        break;

                                    // Unknown order states are accepted as well, and the raw state
                                    // text is appended to the warning.
                                    default:
                                        bi.AttendanceState = EnumAttendanceState.Present;
                                        Logger.Debug(
                                            $"Barcode {barcode} has a not catched OrderState \"{bi.Order.OrderState}\"!");
                                        bi.Image = ImageSource.FromFile("state_present_with_warning.png");
                                        warningToShow = uiRs.ScanPage_Message_NotAddsToContigent_Other +
                                                        $": \"{bi.Order.OrderState}\".";
                                        break;
                                }
                            }

                            // False only in the confirmed-only refusal case, which then falls
                            // through to return false.
                            if (bi.AttendanceState != EnumAttendanceState.None)
                            {
                                // The check-in time is stored in UTC together with the session
                                // user and device, for the later upload.
                                bi.CheckInDate = DateTime.UtcNow;
                                bi.CheckInUserId = Session.Id;
                                bi.Station = Session.DeviceName;

                                if (string.IsNullOrEmpty(bi.Name))
                                    bi.Name = uiRs.Anonym;

                                // Pending marks the item for OnlineCheckIn, which AnalyzeBarcode
                                // calls right after this returns true.
                                bi.SyncState = EnumSyncState.Pending;
                                bi.SyncImage = ImageSource.FromFile("state_pending.png");
                                // Only Present can be set above, so the icon already chosen is
                                // kept.
                                switch (bi.AttendanceState)
                                {
                                    case EnumAttendanceState.Substitute:
                                        bi.Image = ImageSource.FromFile("state_substitute.png");
                                        break;

                                    case EnumAttendanceState.NoShow:
                                        bi.Image = ImageSource.FromFile("state_noshow.png");
                                        break;

                                    case EnumAttendanceState.None:
                                        bi.Image = ImageSource.FromFile("state_none.png");
                                        break;

                                    case EnumAttendanceState.Present:
                                        break;

                                    default:
                                        bi.Image = ImageSource.FromFile("state_none.png");
                                        break;
                                }

                                // Series guests are bound to the selected event locally, so later
                                // event comparisons see this event.
                                if (bi.Event == null)
                                    bi.Event = Session.SelectedEvent;

                                //Succesfull Scan Feedback
                                DependencyService.Get<IDependencyService>().PlaySuccess();

                                // Counters are raised before CheckForWarnings reads them from
                                // Session; reversing the order would warn one guest late.
                                Session.IncreasePresentGuestCount(bi);

                                // The item goes into the visible list and the local database
                                // before any alert is awaited.
                                BarcodeItems.Insert(0, bi);
                                Services.dbService.DB_SaveGuestData(bi);

                                // The order-state warning comes before any contingent or
                                // last-guest warnings.
                                if (!string.IsNullOrEmpty(warningToShow))
                                    await DisplayAlert(uiRs.Warning, warningToShow, uiRs.Ok);

                                // do the contingent checks hier, for performance
                                await CheckForWarnings(bi);
                                // Stats are refreshed after the alerts, using the increased
                                // counters.
                                UpdateStats();
                                return true;
                            }
                        }
                        else
                        {
                            // The guest already had an attendance state in the local list.
                            DependencyService.Get<IDependencyService>().PlayError();
                            await DisplayAlert(uiRs.Warning, bi.Msg_GuestIsAlreadyPresend_ScanPage, uiRs.Ok);
                            return false;
                        }
                    }
                    else
                    {
                        //Gast nicht in der Gästeliste
                        DependencyService.Get<IDependencyService>().PlayError();
                        // The code matches no guest; the method then reaches the final return
                        // false.
                        await DisplayAlert(uiRs.Warning,
                            uiRs.ScanPage_Message_InvalidBarcode, uiRs.Ok);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with the barcode, signalled by sound and a generic
                // alert, and ends as false.
                Logger.Error(ex, $"Exception during offline checkin {barcode}");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new Dictionary<string, string>() { { "barcode", barcode } });
                DependencyService.Get<IDependencyService>().PlayError();
                await DisplayAlert(uiRs.Error, uiRs.GenericError, uiRs.Ok);
            }
            return false;
        }

        #endregion CheckIn

        #region ListView
        /// <summary>
        /// Rebuilds BarcodeItems from unsynced tickets after a restart. It applies OfflineCheckIn's
        /// rules without sounds or alerts and collects every ticket it cannot restore into a
        /// summary page. In confirmed-only mode, non-counted orders are reported with the
        /// already-present text.
        /// </summary>
        private void RestorePendingGuests(List<PendingTicketData> _pendingTickets)
        {
            // Collects the problem tickets; an empty list means no summary page is shown.
            List<PendingGuestMessage> pendingGuestMessages = new List<PendingGuestMessage>();

            foreach (var data in _pendingTickets)
            {
                // Null entries, blank barcodes or a missing or empty guest list are logged and
                // skipped.
                if (data == null || string.IsNullOrWhiteSpace(data.Barcode) || Session.Guests == null || Session.Guests.Count == 0)
                {
                    Logger.Error("Error while barcode restore!");
                    // Logs the IsNullOrWhiteSpace result, so "True" here means the barcode was
                    // blank.
                    Logger.Error("Valid Barcode? " + string.IsNullOrWhiteSpace(data?.Barcode).ToString());
                    Logger.Error("Session.Guests? " + (Session.Guests != null).ToString());

                    continue;
                }

                // Same lookup as OfflineCheckIn: the barcode equals the guest's UniqueId.
                var BarItem = Session.Guests.FirstOrDefault(x => x.UniqueId == data.Barcode);
                PendingGuestMessage pendingGuestMessage = new PendingGuestMessage();
                // Unknown guests are listed under the masked name.
                pendingGuestMessage.GuestName = BarItem == null ? "*****" : BarItem.Name;
                pendingGuestMessage.GuestCode = data.Barcode;

                if (BarItem == null)
                {
                    //Guest isn't in guest list - not found
                    pendingGuestMessage.Message = uiRs.Resync_StatusRemovedUser;
                    pendingGuestMessages.Add(pendingGuestMessage);
                }
                else
                {
                    // Tickets of another event are reported and not restored.
                    if (BarItem.Event != null && BarItem.Event.UniqueId != Session.SelectedEvent.UniqueId)
                    {
                        //guest found - wrong event
                        pendingGuestMessage.Message = uiRs.Resync_StatusWrongEvent;
                        pendingGuestMessages.Add(pendingGuestMessage);
                        continue;
                    }

                    // The previous state is kept before the change, as in OfflineCheckIn, for the
                    // server's duplicate comparison.
                    BarItem.PrevState = BarItem.AttendanceState;
                    if (BarItem.AttendanceState == EnumAttendanceState.None)
                    {
                        // Confirmed-only mode restores only counted orders; the rest stay None and
                        // are reported below.
                        if (Session.SelectedEvent.IsCheckinOnlyForConfirmedGuests)
                        {
                            if (BarItem.Order.AddsToContigent)
                            {
                                BarItem.AttendanceState = EnumAttendanceState.Present;
                                BarItem.Image = ImageSource.FromFile("state_present.png");
                            }
                        }
                        else
                        {
                            //Indipendent to the state, it is always present state!
                            BarItem.AttendanceState = EnumAttendanceState.Present;
                            if (BarItem.Order.AddsToContigent)
                                BarItem.Image = ImageSource.FromFile("state_present.png");
                            else
                                BarItem.Image = ImageSource.FromFile("state_present_with_warning.png");
                        }
                        if (BarItem.AttendanceState != EnumAttendanceState.None)
                        {
                            //Guest has valid answers, state update happened!
                            BarItem.CheckInDate = DateTime.UtcNow;
                            // Stores the current session user and device, not those of the
                            // original scan.
                            BarItem.CheckInUserId = Session.Id;
                            BarItem.Station = Session.DeviceName;

                            if (string.IsNullOrEmpty(BarItem.Name))
                                BarItem.Name = uiRs.Anonym;

                            // Pending makes OnAppearing's following OnlineCheckIn upload these
                            // items.
                            BarItem.SyncState = EnumSyncState.Pending;
                            BarItem.SyncImage = ImageSource.FromFile("state_pending.png");
                            if (BarItem.Event == null)
                                BarItem.Event = Session.SelectedEvent;

                            //Guest can only be add if there was no error at up there!
                            BarcodeItems.Insert(0, BarItem);
                        }
                        else
                        {
                            //Guest is not confirmed - not present
                            pendingGuestMessage.Message = BarItem.Msg_GuestIsAlreadyPresend_ResyncPage;
                            pendingGuestMessages.Add(pendingGuestMessage);
                        }
                    }
                    else
                    {
                        //Guest was present - not allowed to scan - allready present
                        pendingGuestMessage.Message = BarItem.Msg_GuestIsAlreadyPresend_ResyncPage;
                        pendingGuestMessages.Add(pendingGuestMessage);
                    }
                }
            }
            // Stats are refreshed once after the whole batch.
            UpdateStats();

            if (pendingGuestMessages.Count > 0)
            {
                // Shown only when at least one ticket could not be restored; the push is not
                // awaited.
                Navigation.PushAsync(new PendingGuestSummary(pendingGuestMessages));
            }
        }
        #endregion

        /// <summary>
        /// Settings are only opened with an API service and a session UniqueId; otherwise a login
        /// hint is shown.
        /// </summary>
        private async void menuSetting_Clicked(object sender, EventArgs e)
        {
            if (Services.apiService == null || Session.UniqueId == null)
            {
                await DisplayAlert(uiRs.Error, uiRs.LoginRequired, uiRs.Ok);
                return;
            }
            else
                await Navigation.PushAsync(new SettingPage());
        }

        /// <summary>
        /// Also runs when another page is pushed on top, so connectivity updates pause there until
        /// OnAppearing subscribes again.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Logger.Info("Disable IdleLock...");
            // Paired with the call in OnAppearing, so the screen only stays awake while this page
            // is visible.
            DependencyService.Get<IDependencyService>().IdleTimerDisable(false);

            CrossConnectivity.Current.ConnectivityChanged -= Current_ConnectivityChanged;
            CrossConnectivity.Current.ConnectivityTypeChanged -= Current_ConnectivityTypeChanged;
        }
    }
}
