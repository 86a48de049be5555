/*
 * Recomputes a bindable minimum source width whenever the destinations list resizes, splitting the
 * list width minus 80 evenly across the bound view model's sources.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.View;

public partial class AddPreset : ContentPage
{
    private double minimumSourceWidth;

    public double MinimumSourceWidth
    {
        get => minimumSourceWidth;
        // Notifies only on an actual change, so resizes yielding the same width raise no binding
        // update.
        set { if (minimumSourceWidth != value) { minimumSourceWidth = value; OnPropertyChanged(); } }
    }

    public AddPreset()
	{
		InitializeComponent();

        DestinationsList.SizeChanged += DestinationsList_SizeChanged;
    }

    private void DestinationsList_SizeChanged(object sender, EventArgs e)
    {
        MinimumSourceWidth = GetMinimumSourceWidth();
    }

    public double GetMinimumSourceWidth()
    {
        var width = DestinationsList.Width - 80;
        var sourceCount = ViewModel?.Sources.Value.Count();

        // With no view model the count is null, so 100 is returned; for example, width 480 with 4
        // sources gives 100.
        return (width / sourceCount) ?? 100;
    }

    internal IAddPresetViewModel? ViewModel => BindingContext as IAddPresetViewModel;
}
