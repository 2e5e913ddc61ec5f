/*
 * Each time the page appears, it fetches the login's events, stores them in Session.Events and
 * binds them to the list. A failed request shows the generic error alert; an exception is also
 * logged and reported to App Center. Tapping a row stores it as Session.SelectedEvent, which
 * ApiService's event paths read, and then pushes the scan page.
 */
using System;
using System.Linq;
using CheckIn.Data;
using CheckIn.Models;
using Microsoft.AppCenter.Crashes;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn
{
    /// <summary>
    /// The events of the login; choosing one opens the scan page for it.
    /// </summary>
    public partial class EventListPage : ContentPage
    {
        private static ILoggingService Logger => CrossLoggingService.Current;

        public EventListPage()
        {
            Logger.Debug("Open EventListPage");
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every appearance, also when returning from the scan page, so the list is fetched
        /// again each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var events = await Services.apiService.GetList("/events?method=GetCheckInEvents");
                if (events == null)
                {
                    await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
                    return;
                }
                Session.Events = events.Select(e => new Event(e)).ToList();
                eventsView.ItemsSource = Session.Events;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during get events");
                Crashes.TrackError(ex);
                await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
            }
        }

        private async void eventsView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The cast holds because the list's items are the Event objects stored in
            // Session.Events.
            Session.SelectedEvent = (Event)e.Item;
            await Navigation.PushAsync(new ScanPage());
        }
    }
}
