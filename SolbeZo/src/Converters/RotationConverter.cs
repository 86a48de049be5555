/*
 * Maps rotation modes to degrees for a binding, and degrees back to modes.
 */
using SolbeZo.Shared;
using System.Globalization;

namespace SolbeZo.Converters
{
    /// <summary>
    /// Turns a video-wall rotation mode into degrees (for a view's Rotation), and back.
    /// </summary>
    public class RotationConverter : IValueConverter
    {
        /// <summary>
        /// ang_0 and any mode not listed give 0 degrees.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value switch
            {
                eVideowallRotationModes.ang_180 => 180d,
                eVideowallRotationModes.ang_270 => 270d,
                _ => 0d
            };
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => System.Convert.ToDouble(value) switch
            {
                180d => eVideowallRotationModes.ang_180,
                270d => eVideowallRotationModes.ang_270,
                _ => eVideowallRotationModes.ang_0
            };
    }
}
