/*
 * Binding converter that adds a double parameter to a double source value, e.g. value 10.0 with
 * parameter 2.5 gives 12.5; both must already be boxed doubles.
 */
using Microsoft.Maui.Controls;
using System.Globalization;

namespace SolbeZo.Converters
{
    public class AppendValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double doubleValue)
            {
                // A parameter written as plain text in XAML arrives as a string, not a double, and
                // falls through to the exception.
                if (parameter is double doubleDelta)
                {
                    return doubleValue + doubleDelta;
                }
            }

            // A null value or parameter shows as an empty type name.
            throw new NotSupportedException($"Not suppoerted types value [{value?.GetType()}] param [{parameter?.GetType()}]");
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
