/*
 * String ids for the login page and the available-devices page, one static class per page. Each
 * value is the page name, or the page name followed by the element name, such as
 * "LoginPageButton".
 */
namespace SolbeZo.View.Ids;

public static class LoginPage
{
    public const string Page = "LoginPage";
    public const string Indicator = "LoginPageIndicator";
    public const string Button = "LoginPageButton";
    public const string Logo = "LoginPageLogo";
}

public static class AvailableDevices
{
    public const string Page = "AvailableDevices";
    public const string Settings = "AvailableDevicesSettings";
    public const string List = "AvailableDevicesList";
    public const string SubMenu = "AvailableDevicesSubMenu";
    public const string Indicator = "AvailableDevicesIndicator";
}
