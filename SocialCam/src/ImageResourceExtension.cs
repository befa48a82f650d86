/*
 * A XAML markup extension that turns its Source string into an image loaded from embedded
 * resources in App's assembly, and yields null when Source is unset.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SocialCam
{
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }
            return Xamarin.Forms.ImageSource.FromResource(Source, typeof(App));
        }
    }
}
