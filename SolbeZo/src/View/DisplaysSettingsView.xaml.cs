namespace SolbeZo.View;

/// <summary>
/// A device's displays ("Displays"): tap turns one on or off; its menu edits or removes it.
/// </summary>
public partial class DisplaysSettingsView : ContentPage
{
    public DisplaysSettingsView()
    {
        InitializeComponent();
    }
}
