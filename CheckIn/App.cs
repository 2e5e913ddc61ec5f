/*
 * Sets the UI resources' culture from the platform, creates the shared database service, then
 * shows MainPage inside a navigation stack.
 */
using CheckIn.Data;
using CheckIn.Interfaces;
using Xamarin.Forms;

namespace CheckIn
{
    public class App : Application
    {
        public App()
        {
            UiResources.Culture = DependencyService.Get<IDependencyService>().GetCurrentCultureInfo();
            Services.dbService = new DatabaseService();
            MainPage = new NavigationPage(new MainPage());
        }
    }
}
