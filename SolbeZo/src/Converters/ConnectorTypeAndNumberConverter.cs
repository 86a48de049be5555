using SolbeZo.Abstractions;
using SolbeZo.Shared;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Labels a connector editor as "Input n" or "Output n", as the default connector names read.
    /// </summary>
    public class ConnectorTypeAndNumberConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is IConnectorEditorViewModel c ? $"{(c.Type == eNodeType.In ? "Input" : "Output")} {c.Number}" : string.Empty;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
