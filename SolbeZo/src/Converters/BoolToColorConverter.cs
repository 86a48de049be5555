/*
 * Maps a bool to one of two configurable colors, green for true and red for false by default, and
 * maps a color back to true only when it equals the True color.
 */
using System.Globalization;

namespace SolbeZo.Converters
{
    public class BoolToColorConverter : IValueConverter
    {
        public Color True { get; set; }
        public Color False { get; set; }

        /// <summary>
        /// The parameterless form lets XAML create the converter and then set True and False as
        /// properties.
        /// </summary>
        public BoolToColorConverter() : this(Microsoft.Maui.Graphics.Colors.Green, Microsoft.Maui.Graphics.Colors.Red)
        {
        }
        public BoolToColorConverter(Color True, Color False)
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
            // Non-bool input returns the default color.
            return SolbeZo.Constants.Colors.Default;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color color)
            {
                // The False color and every other color both convert back to false.
                return color == this.True ? true : false;
            }
            // Non-color input returns false.
            return false;
        }

    }
}
