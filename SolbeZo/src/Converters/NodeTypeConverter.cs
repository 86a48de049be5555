using SolbeZo.Shared;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Names a node by its role: In is a transmitter, Out a receiver.
    /// </summary>
    public class NodeTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value switch
            {
                eNodeType.In => "Transmitter",
                eNodeType.Out => "Receiver",
                _ => "Unknown"
            };
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
