using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;

namespace SolbeZo.ViewModel;

/// <summary>
/// The first page: a user restored from an earlier sign-in goes on to the devices, anyone else to
/// the login page.
/// </summary>
internal sealed class SplashViewModel : ViewModelBase
{
    private readonly IAuthenticate _authenticate;

    public SplashViewModel(IAuthenticate authenticate, ILogger<SplashViewModel> logger)
    {
        _authenticate = authenticate;
        Logger = logger;
    }

    public override string Id => nameof(SplashViewModel);

    protected override ILogger Logger { get; }

    public override void OnAppearing() => ResolveNextPage().FireAndForgetSafeAsync(this);

    internal async Task ResolveNextPage()
    {
        if (!await _authenticate.RestoreToken())
            await Navigate(NavRoutes.LoginFull);
        else
            await Navigate(DeviceInfo.Platform == DevicePlatform.WinUI ? NavRoutes.WindowsFixFull : NavRoutes.DevicesFull);
    }
}
