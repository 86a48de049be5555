using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SolbeZo.View;

[ObservableObject]
public partial class AddPreset : ContentPage
{
    [ObservableProperty]
    private double minimumSourceWidth;

    public AddPreset()
	{
		InitializeComponent();

        // Recomputes source widths whenever the list is resized.
        DestinationsList.SizeChanged += RoutingList_SizeChanged;
    }

    private void RoutingList_SizeChanged(object sender, EventArgs e)
    {
        MinimumSourceWidth = GetMinimumSourceWidth();
    }

    public double GetMinimumSourceWidth()
    {
        var width = DestinationsList.Width - 80;
        var values = ViewModel?.Sources.Value.Count();

        // Null when there is no IAddPresetViewModel, giving 100; a count of zero yields infinity.
        // Example: list width 480, 4 sources: (480-80)/4 = 100.
        return (width / values) ?? 100;
    }

    internal IAddPresetViewModel? ViewModel => BindingContext as IAddPresetViewModel;
}
