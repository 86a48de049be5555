using Microsoft.Maui.Graphics;

namespace SolbeZo.Constants;

/// <summary>
/// A colour of the button palette and its name.
/// </summary>
public record ColorItem(Color color, string name);

/// <summary>
/// The button colours: the default one and the palette the colour picker offers.
/// </summary>
public static class Colors
{
    public static Color Default { get; } = Color.FromArgb(ColorsBase.Default);

    public static Lazy<ColorItem[]> Custom { get; } = new(() => new[]
    {
        new ColorItem(Default, "Blue"),
        new ColorItem(Color.FromArgb("#FF2E7D32"), "Green"),
        new ColorItem(Color.FromArgb("#FFC62828"), "Red"),
        new ColorItem(Color.FromArgb("#FFEF6C00"), "Orange"),
        new ColorItem(Color.FromArgb("#FF6A1B9A"), "Purple"),
        new ColorItem(Color.FromArgb("#FF00838F"), "Teal"),
        new ColorItem(Color.FromArgb("#FF5D4037"), "Brown"),
        new ColorItem(Color.FromArgb("#FF546E7A"), "Grey"),
    });
}
