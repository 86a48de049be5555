using System.Runtime.CompilerServices;

namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with color representations, including parsing hexadecimal color strings and
/// formatting color values.
/// </summary>
/// <remarks>The methods in this class support conversion between hexadecimal color codes (such as "#RRGGBB" or
/// "#AARRGGBB") and normalized RGBA double values. Invalid input is handled gracefully by returning sentinel values
/// where appropriate. All coordinates are expected to be in the range of 0 to 1. These extensions are useful for UI
/// development, image processing, and any scenario where color format conversion is required.</remarks>
public static class ColorExtensions
{
    /// <summary>
    /// Converts a character representing a hexadecimal digit to its corresponding value, where '0'-'9' map to 0-9 and
    /// 'A'-'F' or 'a'-'f' map to 10-15.
    /// </summary>
    /// <remarks>If the character is not a valid hexadecimal digit, the method returns 0. This method supports
    /// both uppercase and lowercase hexadecimal digits.</remarks>
    /// <param name="c">The character to convert. Must be a hexadecimal digit ('0'-'9', 'A'-'F', or 'a'-'f').</param>
    /// <returns>An unsigned integer representing the hexadecimal value of the character. If the character is not valid, returns
    /// 0.</returns>
    static uint ToHex(char c)
    {
        // The check works on the UTF-16 code, where 48–57 are '0'–'9'.
        ushort letter = c;
        if (letter >= 48 && letter <= 57)
            return (byte)(letter - 48);
        // Setting bit 0x20 folds 'A'–'F' (65–70) onto 'a'–'f' (97–102), so one range check covers
        // both cases.
        letter |= 0x20;
        if (letter >= 97 && letter <= 102)
            return (byte)(letter - 97 + 10);
        // Any other character yields 0 instead of failing. For example, "#zz0" parses as black
        // rather than as invalid.
        return 0;
    }
    /// <summary>
    /// Converts a hexadecimal character to its corresponding nibble value and duplicates it to form a two-hex-digit
    /// value.
    /// </summary>
    /// <remarks>Useful for expanding single-character hexadecimal color codes (such as "a" or "f") to their
    /// two-digit equivalents.</remarks>
    /// <param name="c">The hexadecimal character to convert. Must be a valid hexadecimal digit ('0'-'9', 'a'-'f', or 'A'-'F').</param>
    /// <returns>The byte value represented by the hexadecimal character, duplicated to form a two-digit hexadecimal value. For
    /// example, converting 'f' returns 0xff.</returns>
    private static uint ToHexD(char c)
    {
        var value = ToHex(c);
        // The nibble is repeated in both halves: 'a' is 10, giving 0xAA = 170.
        return (value << 4) | value;
    }
    /// <summary>
    /// Converts a hexadecimal color string to normalized red, green, blue, and alpha component values.
    /// </summary>
    /// <remarks>The method accepts color strings in the following formats: "#RGB", "#ARGB", "#RRGGBB",
    /// "#AARRGGBB", as well as their variants without a leading '#'. Each color component and alpha value is normalized
    /// to the range 0.0 to 1.0. If the input string is null, empty, or does not match a valid format, the method
    /// returns (-1, -1, -1, -1) to indicate an invalid result.</remarks>
    /// <param name="hex">The hexadecimal color string to convert. Must be in the format #RGB, #ARGB, #RRGGBB, or #AARRGGBB. The leading
    /// '#' character is optional.</param>
    /// <returns>A tuple containing the normalized red, green, blue, and alpha components as values between 0.0 and 1.0.
    /// Returns (-1, -1, -1, -1) if the input is invalid.</returns>
    public static (double r, double g, double b, double a) FromHex(this string hex)
    {
        // Null, whitespace-only input and strings shorter than three characters return the -1
        // sentinel.
        if (string.IsNullOrWhiteSpace(hex) || hex.Length < 3)
            return new(-1, -1, -1, -1);

        // The '#' prefix is optional. index points at the first digit.
        var index = hex[0] == '#' ? 1 : 0;

        // The switch is on the digit count, so 5, 7 or more than 8 digits fall through to the
        // sentinel.
        switch (hex.Length - index)
        {
            // Short form example: "#f80" gives 0xFF, 0x88 and 0x00, so r = 1.0, g ≈ 0.533 and b =
            // 0, with alpha fixed at 1.
            case 3:
                {
                    var r = ToHexD(hex[index++]);
                    var g = ToHexD(hex[index++]);
                    var b = ToHexD(hex[index]);
                    return new(r / 255.0, g / 255.0, b / 255.0, 1);
                }
            // Alpha comes first, matching the #AARRGGBB order of the long form.
            case 4:
                {
                    var a = ToHexD(hex[index++]);
                    var r = ToHexD(hex[index++]);
                    var g = ToHexD(hex[index++]);
                    var b = ToHexD(hex[index]);
                    return new(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
                }
            case 6:
                // C# evaluates arguments left to right, so the index++ reads consume the digits in
                // order.
                return new(((ToHex(hex[index++]) << 4) | ToHex(hex[index++])) / 255.0,
                        ((ToHex(hex[index++]) << 4) | ToHex(hex[index++])) / 255.0,
                        ((ToHex(hex[index++]) << 4) | ToHex(hex[index])) / 255.0,
                        1);
            case 8:
                {
                    var a = (ToHex(hex[index++]) << 4) | ToHex(hex[index++]);
                    return new(((ToHex(hex[index++]) << 4) | ToHex(hex[index++])) / 255.0,
                            ((ToHex(hex[index++]) << 4) | ToHex(hex[index++])) / 255.0,
                            ((ToHex(hex[index++]) << 4) | ToHex(hex[index])) / 255.0,
                            a / 255.0);
                }
        }
        // -1 lies outside the normal 0–1 range, so callers can test any component for < 0.
        return (-1, -1, -1, -1);
    }

    /// <summary>
    /// Converts normalized red, green, blue, and alpha color components to an ARGB hexadecimal string representation.
    /// </summary>
    /// <remarks>The input values for each color component should be normalized between 0.0 and 1.0.</remarks>
    /// <param name="r">The red component of the color, as a normalized value between 0.0 and 1.0.</param>
    /// <param name="g">The green component of the color, as a normalized value between 0.0 and 1.0.</param>
    /// <param name="b">The blue component of the color, as a normalized value between 0.0 and 1.0.</param>
    /// <param name="a">The alpha component of the color, as a normalized value between 0.0 and 1.0.</param>
    /// <returns>A string representing the color in "#AARRGGBB" hexadecimal format, where each component is a two-digit
    /// uppercase hexadecimal value.</returns>
    public static string GetColorHex(double r, double g, double b, double a)
    {
        // The cast truncates rather than rounds: 0.5 * 255 = 127.5 becomes 127 (0x7F).
        var red = (int)(r * 255);
        var green = (int)(g * 255);
        var blue = (int)(b * 255);
        var alpha = (int)(a * 255);
        // Alpha is written first, the same order FromHex reads for eight digits.
        return $"#{alpha:X2}{red:X2}{green:X2}{blue:X2}";
    }
}
