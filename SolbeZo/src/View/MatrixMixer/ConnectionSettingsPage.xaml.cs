/*
 * Code-behind for a MAUI page whose constructor only loads the layout defined in its XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;

using Microsoft.Maui.Controls;

using SolbeZo.ViewModel.MatrixMixer.Settings;
namespace SolbeZo.View.MatrixMixer;

public partial class ConnectionSettingsPage : ContentPage
{
	public ConnectionSettingsPage()
	{
		// Named XAML elements stay unassigned until this generated method has run.
		InitializeComponent();
	}
}
