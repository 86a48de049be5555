using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Colours a source button: Routed when the bound source (the current or selected one) is the
    /// button's own source, its binding context, passed as the parameter; Default otherwise.
    /// </summary>
    public class SourceToColorConverter : IValueConverter
    {
        public Color Routed { get; set; }
        public Color Default { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is not null && parameter is BindableObject button && Equals(value, button.BindingContext) ? this.Routed : this.Default;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
