/*
 * Stations page that lists the check-in stations returned by the API whenever it appears or the
 * refresh menu is tapped. It prefixes each device name with its platform, marks this device's own
 * entry and picks an online or offline icon.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.Interfaces;
using CheckIn.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
  public partial class SyncPage : ContentPage
  {
    /// <summary>
    /// Bound to the view once in Init; refreshes Clear and Add on this instance.
    /// </summary>
    ObservableCollection<Station> _stations;

    private static ILoggingService Logger
    {
      get { return CrossLoggingService.Current; }
    }

    public ObservableCollection<Station> Stations
    {
      get
      {
        return this._stations;
      }
      set
      {
        this._stations = value;
      }
    }

    public SyncPage()
    {
      Logger.Debug("Open SyncPage (Stations)");
      InitializeComponent();
      Init();
    }

    private void Init()
    {
      _stations = new ObservableCollection<Station>();
      stationsView.ItemsSource = Stations;
    }

    protected async override void OnAppearing()
    {
      base.OnAppearing();
      await GetStationsAsync();
    }

    private async void menuRefresh_Clicked(Object sender, EventArgs e)
    {
      await GetStationsAsync();
    }

    private async Task<object> LaunchScanPageAsync()
    {
      await Navigation.PopAsync();
      return true;
    }
    
    private async Task<object> GetStationsAsync()
    {
      try
      {
        string deviceName = DependencyService.Get<IDependencyService>().GetDeviceName();

        StationList stationList = await Services.apiService.GetCheckInStations();
        if (stationList != null)
        {
          Stations.Clear();
          foreach (Station station in stationList.Stations)
          {
            // Compares with the name reported by the dependency service, exactly and before
            // rewriting. E.g. platform Android and name Tab1 become "Android - Tab1 " followed by
            // the localized Me text.
            if (station.DeviceName == deviceName)
              station.DeviceName = station.DevicePlatform + " - " + station.DeviceName + " " + UiResources.Me;
            else
              station.DeviceName = station.DevicePlatform + " - " + station.DeviceName;
            if (station.IsOnline)
              station.Image = ImageSource.FromFile("online.png");
            else
              station.Image = ImageSource.FromFile("offline.png");
            Stations.Add(station);
          }
          lbLastUpdatedOn.Text = DateTime.Now.ToString(Config.DateTimeFormat);
          DependencyService.Get<IDependencyService>().ShowToast(UiResources.ToastMessage_Updated);
        }
        // Also returns true when the API gives null; the old list and timestamp then stay and no
        // alert is shown.
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception during get stations");
        Crashes.TrackError(ex);
        await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
        return false;
      }
    }
  }
}
