using SolbeZo.Extensions;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Hex colour string to Color (empty gives the default colour), and back to #AARRGGBB.
    /// </summary>
    public class StringColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => (value as string).ToColor();
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => (value as Color)?.GetColorHex();
    }
}
