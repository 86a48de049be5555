using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Unwraps a Lazy&lt;T&gt; to its Value, which builds it on first read; anything else gives null.
    /// </summary>
    public abstract class LazyConverter<T> : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is Lazy<T> lazy ? lazy.Value : null;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
