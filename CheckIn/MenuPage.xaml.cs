/*
 * Xamarin.Forms page titled "Menu", with its layout loaded from XAML by InitializeComponent.
 */
using Xamarin.Forms;

namespace CheckIn
{
    public partial class MenuPage : ContentPage
    {
        public MenuPage()
        {
            Title = "Menu";
            InitializeComponent();
        }
    }
}
