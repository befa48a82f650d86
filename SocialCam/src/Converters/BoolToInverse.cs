using System;
using System.Globalization;
using Xamarin.Forms;

namespace SocialCam.Converters
{
    /// <summary>
    /// Negates a bool in both directions; a value that is not a bool counts as false.
    /// </summary>
    public class BoolToInverse : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool && (bool)value);
        }
    }
}
