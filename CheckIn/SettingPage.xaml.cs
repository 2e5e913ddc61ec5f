/*
 * Settings page that shows the device identifier and the session's station id and device name, and
 * renames the station through the API service.
 */
using System;
using CheckIn.Data;
using CheckIn.Interfaces;
using Microsoft.AppCenter.Crashes;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
  public partial class SettingPage : ContentPage
  {
    private static ILoggingService Logger
    {
      get { return CrossLoggingService.Current; }
    }

    public SettingPage()
    {
      Logger.Debug("Open SettingPage");
      InitializeComponent();
      Init();
    }

    private void Init()
    {
      // Filled once at construction from Session; an edited name is sent to the API but not
      // written back to Session here.
      txtDeviceId.Text = DependencyService.Get<IDependencyService>().GetDeviceIdentifier();
      txtStationUniqueId.Text = Session.UniqueId;
      txtStationName.Text = Session.DeviceName;

      btnUpdate.Clicked += async (a, b) =>
      {
        try
        {
          // A false result shows the failure alert. Exceptions are logged, sent to App Center
          // Crashes and shown as a generic error, so none escape the async handler.
          if (await Services.apiService.UpdateStationName(txtStationName.Text))
          {
            await DisplayAlert(UiResources.Info, UiResources.SettingPage_Success, UiResources.Ok);
          }
          else
          {
            await DisplayAlert(UiResources.Error, UiResources.SettingPage_Fail, UiResources.Ok);
          }
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Exception during update of station name");
          Crashes.TrackError(ex);
          await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
        }
      };
    }
  }
}
