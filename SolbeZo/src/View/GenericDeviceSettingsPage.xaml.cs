namespace SolbeZo.View;

/// <summary>
/// A device's settings menu ("DeviceSettings"): each entry opens its settings page.
/// </summary>
public partial class GenericDeviceSettingsPage : ContentPage
{
    public GenericDeviceSettingsPage()
    {
        InitializeComponent();
    }
}
