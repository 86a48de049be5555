/*
 * Binding converter that gives true only for a null value; converting back throws
 * NotSupportedException.
 */
using System.Globalization;

namespace SolbeZo.Converters
{
    public class ObjectIsNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
