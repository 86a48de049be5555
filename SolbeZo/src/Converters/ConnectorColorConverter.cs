using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// The button colour of a connector (or anything with a ButtonColor).
    /// </summary>
    public class ConnectorColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => (value as IWithColor)?.ButtonColor.ToColor() ?? SolbeZo.Constants.Colors.Default;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
