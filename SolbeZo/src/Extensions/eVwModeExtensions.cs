using SolbeZo.Data.VideoWall;

namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with eVwMode enumeration values and converting them to eVwModeGroups
/// representations.
/// </summary>
/// <remarks>These extensions simplify the conversion of eVwMode values to their corresponding eVwModeGroups,
/// which can be useful when grouping or categorizing video wall modes. The methods assume that the eVwMode and
/// eVwModeGroups enumerations are named consistently for string-based conversion. If an invalid value is passed, an
/// exception may be thrown.</remarks>
public static class eVwModeExtensions
{
    /// <summary>
    /// Converts a video wall mode to its corresponding video wall mode group.
    /// </summary>
    /// <remarks>If the specified mode is 1x1, the method returns the Disabled group. Otherwise, the method
    /// parses the first four characters of the mode's string representation to determine the appropriate
    /// group.</remarks>
    /// <param name="mode">The video wall mode to convert.</param>
    /// <returns>The eVwModeGroups value corresponding to the specified video wall mode.</returns>
    public static eVwModeGroups ToGroup(this eVwMode mode)
    {
        // _1x1 maps to Disabled before any name parsing.
        if (mode == eVwMode._1x1) return eVwModeGroups.Disabled;
        // The group is the first four characters of the mode's name. Every other mode name must be
        // at least four characters long and start with an eVwModeGroups member name, or this
        // throws.
        return Enum.Parse<eVwModeGroups>(mode.ToString().Substring(0, 4));
    }
}
