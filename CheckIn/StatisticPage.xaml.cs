/*
 * Statistics page that loads event check-in statistics from the API whenever it appears or the
 * refresh menu is tapped. It fills a summary list of coloured, titled counts and a list of
 * per-entry bars, then stamps the update time. GetStatsAsync changes the fetched Statistic objects
 * in place, turning attendant, guest and contingent counts into pixel widths for the chart after
 * building their text.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.Interfaces;
using CheckIn.Models;
using Microsoft.AppCenter.Crashes;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
  public partial class StatisticPage : ContentPage
  {
    /// <summary>
    /// Created once in Init and bound to the views there, so refreshes Clear and Add on these same
    /// instances; the property setters only swap the field and don't rebind the views.
    /// </summary>
    ObservableCollection<KeyValue> _stats;
    ObservableCollection<Statistic> _charts;

    private static ILoggingService Logger
    {
      get { return CrossLoggingService.Current; }
    }

    public ObservableCollection<KeyValue> Stats
    {
      get
      {
        return this._stats;
      }
      set
      {
        this._stats = value;
      }
    }

    public ObservableCollection<Statistic> Charts
    {
      get
      {
        return this._charts;
      }
      set
      {
        this._charts = value;
      }
    }

    public StatisticPage()
    {
      Logger.Debug("Open StatisticPage");
      InitializeComponent();
      Init();
    }

    private void Init()
    {
      _stats = new ObservableCollection<KeyValue>();
      statsView.ItemsSource = Stats;

      _charts = new ObservableCollection<Statistic>();
      chartsView.ItemsSource = Charts;
    }

    protected async override void OnAppearing()
    {
      base.OnAppearing();
      await GetStatsAsync();
    }

    private async void menuRefresh_Clicked(Object sender, EventArgs e)
    {
      await GetStatsAsync();
    }

    private async Task<object> LaunchScanPageAsync()
    {
      await Navigation.PopAsync();
      return true;
    }
    
    private async Task<object> GetStatsAsync()
    {
      try
      {
        EventStat guestVM = await Services.apiService.GetCheckInStatistics();
        if (guestVM != null)
        {
          // The lists are cleared only when a result arrives; a null result keeps the earlier
          // contents and returns false without an alert.
          Stats.Clear();

          // confirmed
          guestVM.Confirmed.Color = "Green";
          Stats.Add(guestVM.Confirmed);

          // canceled
          guestVM.Canceled.Color = "Red";
          Stats.Add(guestVM.Canceled);

          // empty
          guestVM.None.Title = guestVM.None.Name.ContainsKey(Session.uiLangCode) ? guestVM.None.Name[Session.uiLangCode] : "";
          if (string.IsNullOrWhiteSpace(guestVM.None.Title))
            guestVM.None.Title = guestVM.None.Name["de"].ToString();
          Stats.Add(guestVM.None);

          // substitute
          Stats.Add(guestVM.Substitute);

          // total
          if (string.IsNullOrEmpty(guestVM.Attendant.Title))
            guestVM.Attendant.Title = "Anwesend";
          Stats.Add(guestVM.Attendant);

          // divider
          Stats.Add(null);

          // checked by me
          Stats.Add(guestVM.CheckedByMe);

          // Bars are scaled to the page width less a 20 unit margin; before the page is laid out
          // (Width -1 on the first appearance) the width of the main page that holds it is used.
          int maxWidth = (int)(Width > 0 ? Width : Application.Current.MainPage.Width) - 20;
          Charts.Clear();
          foreach (Statistic statistic in guestVM.Statistics)
          {
            // An entry counts as blocked once attendants reach the contingent. The subtitle is
            // built before scaling, so it keeps the raw counts, e.g. "40/50/40 !".
            if (statistic.Attendant >= statistic.Contingent)
            {
              statistic.Color = "Red";// blocked
              statistic.Subtitle = statistic.Attendant + "/" + statistic.Guests + "/" + statistic.Contingent + " !";
            }
            else
            {
              statistic.Color = "Gray";
              statistic.Subtitle = statistic.Attendant + "/" + statistic.Guests + "/" + statistic.Contingent;
            }

            // The larger of guests and contingent maps to full width, e.g. 50 guests, 40
            // contingent, 30 attendant, width 300 gives 300, 240, 180. Integer division truncates;
            // with no guests and no contingent nothing is scaled.
            if (statistic.Guests > statistic.Contingent)
            {
              statistic.Attendant = statistic.Attendant * maxWidth / statistic.Guests;
              statistic.Contingent = statistic.Contingent * maxWidth / statistic.Guests;
              statistic.Guests = maxWidth;
            }
            else if (statistic.Contingent > 0)
            {
              statistic.Attendant = statistic.Attendant * maxWidth / statistic.Contingent;
              statistic.Guests = statistic.Guests * maxWidth / statistic.Contingent;
              statistic.Contingent = maxWidth;
            }

            //small values in chart are not showing on Android, so increase value to 1
            if (statistic.Attendant < 1)
              statistic.Attendant = 1;
            if (statistic.Guests < 1)
              statistic.Guests = 1;
            if (statistic.Contingent < 1)
              statistic.Contingent = 1;

            Charts.Add(statistic);
          }
          // Reached only after every statistic was added; any failure in between leaves the old
          // timestamp.
          lbLastUpdatedOn.Text = DateTime.Now.ToString(Config.DateTimeFormat);

          DependencyService.Get<IDependencyService>().ShowToast(UiResources.ToastMessage_Updated);
          return true;
        }
      }
      catch (Exception ex)
      {
        // Every exception while fetching or processing ends here and makes the method return
        // false.
        Logger.Error(ex, "Exception during get statistics");
        Crashes.TrackError(ex);
        await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
      }
      return false;
    }
  }
}
