using SolbeZo.Extensions;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Shows an enum value by its Display name, or by its member name when it has none.
    /// </summary>
    public class EnumDisplayAttributeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Enum e ? e.GetDisplayName() : string.Empty;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
