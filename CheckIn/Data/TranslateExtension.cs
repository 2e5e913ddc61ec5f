using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn.Data
{
    /// <summary>
    /// XAML markup extension that gives the UiResources text of the key in Text, in the UI culture;
    /// an unknown key gives the key itself.
    /// </summary>
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Text == null)
                return "";
            return UiResources.ResourceManager.GetString(Text, UiResources.Culture) ?? Text;
        }
    }
}
