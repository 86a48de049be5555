/*
 * Collects the page names used as navigation route segments and composes full routes from them
 * with the slash separator. The full routes are fixed at compile time by concatenation, while
 * BuildRoute joins segments at run time for routes that vary.
 */
namespace SolbeZo
{
    public static class NavRoutes
    {
        /// <summary>
        /// Segment placed ahead of a page name in several full routes below, so those routes read
        /// as this segment, a slash, then the page.
        /// </summary>
        public const string RemovePage = "__RemovePage";
        public const string Splash = nameof(Splash);
        public const string WindowsFix = nameof(WindowsFix);
        public const string Login = nameof(Login);
        public const string Devices = nameof(Devices);
        public const string Device = nameof(Device);
        public const string DeviceSettings = nameof(DeviceSettings);
        public const string EnterPincode = nameof(EnterPincode);
        public const string SelectModel = nameof(SelectModel);
        public const string Shortcuts = nameof(Shortcuts);
        public const string MatrixPreset = nameof(MatrixPreset);
        public const string AstPreset = nameof(AstPreset);
        public const string VwPreset = nameof(VwPreset);
        public const string AddDisplay = nameof(AddDisplay);
        public const string AstNodesSettings = nameof(AstNodesSettings);
        public const string AstNodePopupSettings = nameof(AstNodePopupSettings);
        public const string AstVideowallSettings = nameof(AstVideowallSettings);
        public const string VideowallSettings = nameof(VideowallSettings);
        public const string EditVideowallModal = nameof(EditVideowallModal);
        public const string AstGroupSettings = nameof(AstGroupSettings);
        public const string AstVideowallNodeSettings = nameof(AstVideowallNodeSettings);
        public const string AstVideowallEndpointSettings = nameof(AstVideowallEndpointSettings);
        public const string MatrixConnectionSettings = nameof(MatrixConnectionSettings);
        public const string MatrixConnectorsSettings = nameof(MatrixConnectorsSettings);
        public const string VwConnectorsSettings = nameof(VwConnectorsSettings);
        public const string VwConnection = nameof(VwConnection);
        public const string Displays = nameof(Displays);
        public const string ColorPicker = nameof(ColorPicker);
        public const string NavigationPage = nameof(NavigationPage);
        public const string PathSeparator = "/";
        /// <summary>
        /// Root is empty, so BuildRoute(Root, Login) yields "/Login" with a leading separator,
        /// while BuildRoute(OneLevelUp, Device) yields "../Device".
        /// </summary>
        public const string Root = "";
        public const string OneLevelUp = "..";

        // full local navigation route
        public const string SplashFull = PathSeparator + NavigationPage + PathSeparator + Splash;
        /// <summary>
        /// SplashFull expands to "/NavigationPage/Splash" and DevicesFull to
        /// "__RemovePage/Devices"; Logout, "/NavigationPage/Login", reaches the same page as
        /// LoginFull but through NavigationPage rather than the remove segment.
        /// </summary>
        public const string DevicesFull = RemovePage + PathSeparator + Devices;
        public const string WindowsFixFull = RemovePage + PathSeparator + WindowsFix;
        public const string LoginFull = RemovePage + PathSeparator + Login;
        public const string Logout = PathSeparator + NavigationPage + PathSeparator + Login;

        /// <summary>
        /// Joins the parts with "/" and adds no checks: empty parts still get separators, so ("A",
        /// "", "B") gives "A//B", and no parts gives an empty string.
        /// </summary>
        public static string BuildRoute(params string[] parts)
        {
            return string.Join(PathSeparator, parts);
        }
    }
}
