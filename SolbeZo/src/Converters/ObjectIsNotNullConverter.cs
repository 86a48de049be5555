/*
 * Binding converter that gives true for any non-null value; converting back throws
 * NotSupportedException.
 */
using System.Globalization;

namespace SolbeZo.Converters
{
    public class ObjectIsNotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
