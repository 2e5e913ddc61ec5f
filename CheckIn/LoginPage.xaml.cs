/*
 * Checks that a code was typed, stores scope and code in the app's properties and in
 * Session.Scope, then logs in with the code as both code and QR code. On success it opens the
 * event list. An empty code or a refused login shows an alert; exceptions are logged, reported and
 * shown as the generic error.
 */
using System;
using CheckIn.Data;
using Microsoft.AppCenter.Crashes;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;

namespace CheckIn
{
    /// <summary>
    /// Manual login: the typed twin of the event QR code, for the tenant picked before.
    /// </summary>
    public partial class LoginPage : ContentPage
    {
        private static ILoggingService Logger => CrossLoggingService.Current;

        public LoginPage()
        {
            Logger.Debug("Open LoginPage");
            InitializeComponent();
        }

        private async void btnLogin_Clicked(object sender, EventArgs e)
        {
            try
            {
                var code = txtCode.Text;
                if (string.IsNullOrEmpty(code))
                {
                    await DisplayAlert(UiResources.Error, UiResources.MainPage_ProvideValidCode, UiResources.Ok);
                    return;
                }

                // Without a pick the scope is a single event.
                var scope = (string)pickerScope.SelectedItem ?? "events";
                // Stored before the login, so they remain even when the login fails.
                Application.Current.Properties["Scope"] = scope;
                Application.Current.Properties["Code"] = code;
                // Must precede EventLogin because BaseUrl reads it, giving
                // {url}/api/ci/{tenant}/events/{code}/login when no scope was picked.
                Session.Scope = scope;

                // Null covers both a refusal and a failed request; ApiService.LastHttpResponse
                // tells them apart.
                if (await Services.apiService.EventLogin(code, code) == null)
                {
                    await DisplayAlert(UiResources.Error, UiResources.LoginFailed, UiResources.Ok);
                    return;
                }

                await Navigation.PushAsync(new EventListPage());
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during manual login");
                Crashes.TrackError(ex);
                await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
            }
        }
    }
}
