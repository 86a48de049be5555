/*
 * Works like a bool-to-string converter, but True and False are format strings whose {0} is filled
 * from the converter parameter after it is resolved to a name.
 */
using SolbeZo.Abstractions;
using System.Globalization;

namespace SolbeZo.Converters
{

    public class DynamicBoolToStringConverter : IValueConverter
    {
        public string True { get; set; }
        public string False { get; set; }

        public DynamicBoolToStringConverter() : this(string.Empty, string.Empty)
        {
        }

        public DynamicBoolToStringConverter(string True, string False)
        {
            this.True = True;
            this.False = False;
        }
        /// <summary>
        /// An IWithName gives its Name, an Element is resolved again through its BindingContext,
        /// null gives "", and anything else gives its ToString; IWithName is matched first.
        /// </summary>
        private static string CastParameter(object? p)
        {
            return p switch
            {
                IWithName withName => withName.Name,
                Element element => CastParameter(element.BindingContext),
                null => string.Empty,
                _ => p.ToString()
            } ?? string.Empty;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool boolean)
            {
                // With False "Connect {0}" and a parameter named "Lobby", false gives "Connect
                // Lobby"; malformed braces make string.Format throw FormatException.
                return string.Format(boolean == false ? this.False : this.True, CastParameter(parameter));
            }
            return string.Empty;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string str)
            {
                // This is true only for exactly the text that True formats to with this parameter.
                return str == string.Format(this.True, CastParameter(parameter));
            }
            return false;
        }
    }
}
