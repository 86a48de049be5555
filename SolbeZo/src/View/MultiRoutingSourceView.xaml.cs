/*
 * Content view built from compiled XAML, reading its binding context as the main view model.
 */
using SolbeZo.Abstractions;
using SolbeZo.ViewModel;

namespace SolbeZo.View;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MultiRoutingSourceView : ContentView
{
	/// <summary>
	/// Null when the binding context is unset or is not an IMainViewModel.
	/// </summary>
	private IMainViewModel ViewModel => BindingContext as IMainViewModel;
	public MultiRoutingSourceView()
	{
		InitializeComponent();
	}
}
