/*
 * Lists the displays attached to one device and lets the user add, edit, remove and toggle them.
 * InitializeAsync takes the device Id, the device model and a destinations factory from the
 * navigation parameters, then fills Displays from the repository. The same factory is handed
 * unchanged to every display view model and to the add/edit page, so all of them draw on one
 * destinations source. Coming back from that page with a saved result reloads the whole list,
 * while removing deletes the stored row first and then drops the item from the list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// The displays behind one device's outputs: add, edit, remove, and turn each on or off.
/// </summary>
internal sealed partial class DisplaysSettingsViewModel : ViewModelBase, IDisplaysSettingsViewModel
{
    private readonly IDeviceRepository<eDisplayModel, Display, IGenericDisplay> _displays;
    private readonly ICloudTable<Display> _displayData;
    private readonly IContainerProvider _container;
    /// <summary>
    /// Not evaluated here; it is passed on as it stands to child view models and pages.
    /// </summary>
    private Func<Lazy<TrulyObservableCollection<IDestination>>> _destinations;
    private eDeviceModels _deviceModel;
    private string _id;

    public DisplaysSettingsViewModel(IDeviceRepository<eDisplayModel, Display, IGenericDisplay> displays, ICloudTable<Display> displayData,
        IContainerProvider container, ILogger<DisplaysSettingsViewModel> logger)
    {
        _displays = displays;
        _displayData = displayData;
        _container = container;
        Logger = logger;
    }

    public override string Id => _id;

    protected override ILogger Logger { get; }

    public TrulyObservableCollection<IGenericDisplayViewModel> Displays { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        // Id must be set before UpdateDisplays, because the repository is queried by it.
        _id = parameters.GetId();
        _deviceModel = parameters.GetDeviceModel<eDeviceModels>();
        _destinations = parameters.GetDestinations();
        UpdateDisplays();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Back from the display page with a saved display.
    /// </summary>
    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        if (parameters.WasSaved())
            UpdateDisplays();
    }

    /// <summary>
    /// Rebuilds the list wholesale. Each display gets its own GenericDisplayViewModel from the
    /// container, with the display and the destinations factory supplied as constructor arguments
    /// matched by type.
    /// </summary>
    private void UpdateDisplays() => Displays.ReplaceRange(_displays.GetAllDisplaysForDevice(Id)
        .Select(d => (IGenericDisplayViewModel)_container.Resolve<GenericDisplayViewModel>((typeof(IGenericDisplay), d), (typeof(Func<Lazy<TrulyObservableCollection<IDestination>>>), _destinations))));

    [RelayCommand]
    private Task AddDisplay() => Navigate(NavRoutes.AddDisplay, (NavParams.DeviceModel, _deviceModel), (NavParams.Destinations, _destinations));

    [RelayCommand]
    private Task EditDisplay(IGenericDisplayViewModel display) => Navigate(NavRoutes.AddDisplay, (NavParams.DeviceModel, _deviceModel),
        (NavParams.Destinations, _destinations), NavParams.IsEditInstance, (NavParams.Model, display));

    [RelayCommand]
    private async Task RemoveDisplay(IGenericDisplayViewModel display)
    {
        IsBusy = true;
        try
        {
            // The row is deleted first. If DeleteItem throws, the display stays in the list and
            // the exception leaves the command, while the finally block still clears IsBusy.
            await _displayData.DeleteItem(display.Id);
            Displays.Remove(display);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ToggleDisplay(IGenericDisplayViewModel display, CancellationToken ct) => display.ToggleState(ct);
}
