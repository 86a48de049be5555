/*
 * Backs the device list page: the list is the shared collection of IAvailableDevices, reloaded
 * each time the page is navigated to. Menu commands close the side menu through ToggleSubMenu and
 * then navigate. Removing a device needs the routing's auth check and picks the store by device
 * model. Sign-out and account deletion end on the logout route after LogoutAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Styles;

namespace SolbeZo.ViewModel;

/// <summary>
/// The user's devices: open one, its settings (behind the PIN) or remove it; the side menu adds a
/// device, edits shortcuts, turns the PIN lock on or off and signs out; the account can be deleted.
/// </summary>
internal sealed partial class AvailableDevicesViewModel : ViewModelBase
{
    private readonly IAvailableDevices _availableDevices;
    private readonly ICommonRouting _routing;
    private readonly IConfigProvider _configProvider;
    private readonly IAuthenticate _authenticate;
    private readonly ILocalAuth _localAuth;

    public AvailableDevicesViewModel(IAvailableDevices availableDevices, ICommonRouting routing, IConfigProvider configProvider,
        IAuthenticate authenticate, ILocalAuth localAuth, ILogger<AvailableDevicesViewModel> logger)
    {
        _availableDevices = availableDevices;
        _routing = routing;
        _configProvider = configProvider;
        _authenticate = authenticate;
        _localAuth = localAuth;
        Logger = logger;
        // Built on the first read of Value; later reads return the same four items.
        MenuItems = new(() => new SubMenuItem[]
        {
            new SubMenuItem { Text = "Add device", Icon = FontIcons.Add, Command = AddDeviceCommand },
            new SubMenuItem { Text = "Shortcuts", Icon = FontIcons.Shortcut, Command = OpenShortcutsCommand },
            new SubMenuItem { Text = "PIN code", Icon = FontIcons.Pincode, Command = TogglePinCommand },
            new SubMenuItem { Text = "Sign out", Icon = FontIcons.Signout, Command = SignOutCommand },
        });
    }

    public override string Id => nameof(AvailableDevicesViewModel);

    protected override ILogger Logger { get; }

    public event ToggleSubMenu ToggleSubMenu;

    public TrulyObservableCollection<IMainViewModel> Devices => _availableDevices.Devices;

    public Lazy<IEnumerable<SubMenuItem>> MenuItems { get; }

    /// <summary>
    /// Read from this assembly's version; null when the assembly has none.
    /// </summary>
    public string AppVersion => typeof(AvailableDevicesViewModel).Assembly.GetName().Version?.ToString();

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Every arrival on the page, going back included, reloads the device list.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters) => RefreshDevicesCommand.Execute(null);

    [RelayCommand]
    private async Task RefreshDevices()
    {
        // finally clears IsBusy even when Update throws, so the busy indicator does not stay on.
        IsBusy = true;
        try
        {
            await _availableDevices.Update();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// MainView finds the device by this Id among the available devices.
    /// </summary>
    [RelayCommand]
    private Task Select(IMainViewModel device) => Navigate(NavRoutes.Device, ("Id", device.Id));

    [RelayCommand]
    private Task OpenSettings(IMainViewModel device) => _routing.OpenSettings(Navigation, device);

    [RelayCommand]
    private async Task Remove(IMainViewModel device)
    {
        // Nothing is deleted unless CheckAuth returns true.
        if (!await _routing.CheckAuth(Navigation))
            return;
        // The store is chosen by model family: matrix mixers, then IP swarms; any other model is
        // treated as a video wall cascade.
        if (device.DeviceModel.IsMatrixMixer())
            await _configProvider.MatrixMixers().DeleteItem(device.Id);
        else if (device.DeviceModel.IsIpSwarm())
            await _configProvider.AstGroup().DeleteItem(device.Id);
        else
            await _configProvider.VwCascades().DeleteItem(device.Id);
    }

    [RelayCommand]
    private Task AddDevice() => CloseMenuAnd(() => Navigate(NavRoutes.SelectModel));

    [RelayCommand]
    private Task OpenShortcuts() => CloseMenuAnd(() => Navigate(NavRoutes.Shortcuts));

    /// <summary>
    /// Sets a new PIN while the lock is off, and asks for the PIN to turn it off.
    /// </summary>
    [RelayCommand]
    private Task TogglePin() => CloseMenuAnd(() => Navigate(NavRoutes.EnterPincode,
        ("Name", _localAuth.Enabled ? "Enter PIN to turn off" : "Enter new PIN"),
        ("OnEnter", new Func<string, bool>(pin => _localAuth.Enabled ? _localAuth.Disable(pin) : _localAuth.Enable(pin))),
        ("OnClose", new Func<INavigationService, Task>(nav => nav.GoBackAsync())),
        (NavParams.MinPinLength, _localAuth.MinPinLength),
        ("CloseOnRemove", true),
        NavParams.UseModalInstance));

    /// <summary>
    /// The menu closes first; the logout route is opened only after LogoutAsync completes.
    /// </summary>
    [RelayCommand]
    private Task SignOut() => CloseMenuAnd(async () =>
    {
        await _authenticate.LogoutAsync();
        await Navigate(NavRoutes.Logout);
    });

    [RelayCommand]
    private Task RemoveAccount() => DisplayAlertAsync("Delete account", "All your devices and settings will be deleted.", "Delete", "Cancel", async () =>
    {
        // Sign-out follows only a successful deletion; a false result keeps the user signed in and
        // shows a second alert.
        if (await _configProvider.DeleteAccount())
        {
            await _authenticate.LogoutAsync();
            await Navigate(NavRoutes.Logout);
        }
        else
            await DisplayAlertAsync("Delete account", "The account could not be deleted.", "Dismiss");
    });

    private Task CloseMenuAnd(Func<Task> work)
    {
        // Raised before the work starts, so the menu closes even if the work then fails; with no
        // subscriber it is skipped.
        ToggleSubMenu?.Invoke();
        return work();
    }
}
