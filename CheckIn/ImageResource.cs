/*
 * XAML markup extension that loads an image from an embedded resource named by Source, or yields
 * null when Source is unset.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CheckIn
{
    [ContentProperty("Source")]
    public class ImageResource : IMarkupExtension
    {

        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }
            return ImageSource.FromResource(Source);
        }
    }
}
