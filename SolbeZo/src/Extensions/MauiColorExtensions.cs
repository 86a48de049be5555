/*
 * Converts between MAUI Color values and the two ways the data types store button colors: four
 * separate 0–1 channel fields on Connector, and an #AARRGGBB hex string on Videowall, Node and
 * IWithColor.
 */
namespace SolbeZo.Extensions;

using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using Microsoft.Maui.Graphics;

/// <summary>
/// Properties to assist with conversions for MAUI colors.
/// </summary>
internal static class MauiColorExtensions {
    #region Old Connector
    public static Color ToColor(this Connector con)
        => Color.FromRgba(con.buttonColorR, con.buttonColorG, con.buttonColorB, con.buttonColorA);
    #endregion

    #region Interface Colors
    /// <summary>
    /// Throws InvalidCastException when the connector does not also implement IWithColor.
    /// </summary>
    public static Color ToColor(this IConnector con) => Color.FromArgb(((IWithColor)con).ButtonColor);
    #endregion

    #region Hex String Colors
    public static void SetColor(this Connector con, Color val) {
        con.buttonColorR = val.Red;
        con.buttonColorG = val.Green;
        con.buttonColorB = val.Blue;
        con.buttonColorA = val.Alpha;
    }

    /// <summary>
    /// Null, empty or whitespace input yields Colors.Default instead of reaching FromArgb.
    /// </summary>
    public static Color ToColor(this string ButtonColorHex)
        => string.IsNullOrWhiteSpace(ButtonColorHex) ? SolbeZo.Constants.Colors.Default : Color.FromArgb(ButtonColorHex);

    public static string GetColorHex(this Color value) {
        // Channels are truncated, not rounded, so Red 0.5 gives 127, written as 7F, and opaque
        // pure red becomes #FFFF0000.
        int R = (int)(value.Red * 255);
        int G = (int)(value.Green * 255);
        int B = (int)(value.Blue * 255);
        int A = (int)(value.Alpha * 255);

        return $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    /// <summary>
    /// A blank ButtonColor falls back to the default color through the string overload.
    /// </summary>
    public static Color ToColor(this Videowall vw) => vw.ButtonColor.ToColor();
    public static Color ToColor(this Node node) => node.ButtonColor.ToColor();

    public static void SetColor(this Videowall vw, Color color) =>
        vw.ButtonColor = color.GetColorHex();

    public static void SetColor(this Node node, Color color) =>
        node.ButtonColor = color.GetColorHex();
    #endregion
}
