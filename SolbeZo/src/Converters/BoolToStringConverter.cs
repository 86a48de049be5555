/*
 * Picks one of two configurable strings for a bool, and turns a string back into true only when it
 * equals the True string.
 */
using System.Globalization;

namespace SolbeZo.Converters
{
    public class BoolToStringConverter : IValueConverter
    {
        public string True { get; set; }
        public string False { get; set; }

        /// <summary>
        /// Both texts start empty, so with this constructor Convert yields "" either way and
        /// ConvertBack turns "" into true.
        /// </summary>
        public BoolToStringConverter() : this(string.Empty, string.Empty)
        {
        }
        public BoolToStringConverter(string True, string False)
        {
            this.True = True;
            this.False = False;
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolean)
            {
                if (boolean == false)
                    return this.False;
                else
                    return this.True;
            }
            // Non-bool input, including null, shows as empty text.
            return string.Empty;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                return str == this.True ? true : false;
            }
            return false;
        }

    }
}
