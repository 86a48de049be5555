/*
 * Image file names for icons, kept as compile-time constants.
 */
namespace SolbeZo.Styles;

public static class FileIcons
{
    public const string MultiRoute = "multi_route.png";
    public const string Logo = "logo.png";

}
