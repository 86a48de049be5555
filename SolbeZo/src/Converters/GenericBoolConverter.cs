using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Maps a bool to one of two values of T; non-bool input gives the default of T.
    /// </summary>
    public class GenericBoolConverter<T> : IValueConverter
    {
        public T True { get; set; }
        public T False { get; set; }

        public GenericBoolConverter()
        {
        }
        public GenericBoolConverter(T True, T False)
        {
            this.True = True;
            this.False = False;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is bool boolean ? (boolean ? this.True : this.False) : default(T);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Equals(value, this.True);
    }
}
