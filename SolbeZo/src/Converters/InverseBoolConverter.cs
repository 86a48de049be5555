using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Negates a bool, both ways; non-bool input gives false.
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool boolean && !boolean;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Convert(value, targetType, parameter, culture);
    }
}
