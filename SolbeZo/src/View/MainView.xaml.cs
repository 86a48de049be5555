using Prism.Navigation;
using SolbeZo.Abstractions;

namespace SolbeZo.View;

/// <summary>
/// The "Device" page: routing, multi routing, presets and state tabs of one device. It has no view
/// model of its own; the tabs share the device's, found among the available devices by the "Id"
/// the page is navigated with.
/// </summary>
public partial class MainView : TabbedPage, IInitialize
{
    private readonly IAvailableDevices _devices;

    public MainView(IAvailableDevices devices)
    {
        _devices = devices;
        InitializeComponent();
    }

    public void Initialize(INavigationParameters parameters)
    {
        var id = parameters.GetId();
        BindingContext = _devices.Devices.FirstOrDefault(x => x.Id == id);
    }
}
