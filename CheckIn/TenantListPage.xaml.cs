/*
 * First step of login: loads the tenant list from the API's /config document and lets the user
 * pick one. The chosen tenant's UniqueId goes into the application properties and into Session,
 * then the login page is pushed. A logout menu item asks for confirmation, calls the API logout
 * and on success replaces the navigation root with a new MainPage.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CheckIn.Data;
using CheckIn.Models;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json.Linq;
using Plugin.CheckIn.Logging;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
  public partial class TenantListPage : ContentPage
  {
    ObservableCollection<Tenant> _tenants;
    /// <summary>
    /// Set only in ConfirmAsync, from the picker's selected item.
    /// </summary>
    public Tenant SelectedTenant;

    private static ILoggingService Logger
    {
      get { return CrossLoggingService.Current; }
    }

    public ObservableCollection<Tenant> Tenants
    {
      get
      {
        return this._tenants;
      }
      set
      {
        this._tenants = value;
      }
    }

    public TenantListPage()
    {
      Logger.Debug("Open TenantListPage");
      InitializeComponent();
      Init();
    }

    private void Init()
    {
      _tenants = new ObservableCollection<Tenant>();
      pickerTenants.ItemsSource = Tenants;
      
      btnConfirm.Clicked += async (a, b) =>
      {
        try
        {
          // ConfirmAsync catches and reports its own errors, so this catch only logs and reports.
          await ConfirmAsync();
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Exception during confirm go to tenants");
          Crashes.TrackError(ex);
        }
      };
      
      menuLogout.Clicked += async (a, b) =>
      {
        try
        {
          if (await DisplayAlert(UiResources.Logout_Title, UiResources.Logout_Message, UiResources.Yes, UiResources.No))
          {
            if (await Services.apiService.Logout())
            {
              // Replacing MainPage drops the whole navigation stack rather than popping back.
              Application.Current.MainPage = new NavigationPage(new MainPage());
            }
            else
            {
              await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
            }
          }
        }
        catch (Exception ex)
        {
          Logger.Error(ex, "Exception during logout");
          Crashes.TrackError(ex);
          await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
        }
      };
    }

    protected async override void OnAppearing()
    {
      base.OnAppearing();
      await GetTenantsAsync();
    }
    
    private async Task<object> ConfirmAsync()
    {
      try
      {
        // SelectedIndex is -1 while nothing is picked, which shows the warning and stays on the
        // page.
        if (pickerTenants.SelectedIndex >= 0)
        {
          SelectedTenant = (Tenant)pickerTenants.SelectedItem;

          // store tenant
          Application.Current.Properties["Tenant"] = SelectedTenant.UniqueId;
          Session.Tenant = SelectedTenant.UniqueId;

          await Navigation.PushAsync(new LoginPage());
        }
        else
        {
          await DisplayAlert(UiResources.Warning, UiResources.TenantListPage_Label, UiResources.Ok);
        }

        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception during confirm picked tenant");
        Crashes.TrackError(ex);
        await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
        return false;
      }
    }

    private async Task<object> GetTenantsAsync()
    {
      try
      {
        JObject jObj = await Services.apiService.Get("/config");
        if (jObj != null)
        {
          _tenants.Clear();
          // Expects data.Tenants to be an array of objects with Name.de and UniqueId. The shown
          // name is e.g. "Name (ABC)"; a tenant without Name or UniqueId throws, and the catch
          // below reports it.
          foreach (JToken tenant in jObj["data"]["Tenants"])
          {
            Tenants.Add(new Tenant
            {
              Name = tenant["Name"]["de"] + " (" + tenant["UniqueId"] + ")",
              UniqueId = tenant["UniqueId"].ToString()
            }
          );
          }
        }
        else
        {
          // A null response shows the load error but still returns true; the earlier list stays.
          await DisplayAlert(UiResources.Error, UiResources.TenantListPage_LoadError, UiResources.Ok);
        }
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Exception during get tenants");
        Crashes.TrackError(ex);
        await DisplayAlert(UiResources.Error, UiResources.GenericError, UiResources.Ok);
        return false;
      }
    }

  }
}
