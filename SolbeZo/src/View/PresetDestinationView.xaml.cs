/*
 * Flips the bound preset destination's Enabled flag on each tap.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.View;

public partial class PresetDestinationView
{
	public PresetDestinationView()
	{
		InitializeComponent();
	}

	private IPresetDestination ViewModel => BindingContext as IPresetDestination;

	private void TapGestureRecognizer_OnTapped(object sender, TappedEventArgs e)
	{
		// Taps do nothing until the binding context is an IPresetDestination.
		if (ViewModel == null) return;
		
		ViewModel.Enabled = !ViewModel.Enabled;
	}
}
