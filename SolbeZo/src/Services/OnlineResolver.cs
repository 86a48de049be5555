using System.Net.NetworkInformation;

namespace SolbeZo.Services;

/// <summary>
/// Online while any network interface other than loopback is up.
/// </summary>
internal class OnlineResolver : IOnlineResolver
{
    public bool IsOnline => NetworkInterface.GetIsNetworkAvailable();
}

/// <summary>
/// The app's data folder on a desktop: the user's local application data, created on first use.
/// </summary>
internal class LocalPlatformHelper : IPlatformHelper
{
    public string DirPwd => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolbeZo")).FullName;
}
