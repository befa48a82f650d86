using System;
using System.Globalization;
using Xamarin.Forms;

namespace SocialCam.Converters
{
    /// <summary>
    /// Turns a colour name or hex string ("Red", "#FF526189") into a Color; anything else gives
    /// Color.Default.
    /// </summary>
    public class StringToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            if (string.IsNullOrWhiteSpace(str))
                return Color.Default;
            try
            {
                return new ColorTypeConverter().ConvertFromInvariantString(str);
            }
            catch (InvalidOperationException)
            {
                return Color.Default;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Color ? ((Color)value).ToHex() : null;
        }
    }
}
