/*
 * Declares a MAUI content page whose XAML is compiled at build time.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SolbeZo.View.AST.Settings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class GroupSettingsPage : ContentPage
{
	public GroupSettingsPage()
	{
		// Loads the page's XAML controls; omitting it leaves the page empty.
		InitializeComponent();
	}
}
