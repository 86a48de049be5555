using SolbeZo.Shared;
using SolbeZo.ViewModel;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// True when the bound model is the one of the row: the parameter is the row element, whose
    /// binding context is its DeviceModel.
    /// </summary>
    public class DeviceModelEqualsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is eDeviceModels model && parameter is BindableObject { BindingContext: DeviceModel row } && row.Model == model;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
