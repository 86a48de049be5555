/*
 * Lets the user pick a colour from a fixed list and returns it to the previous page. On arrival it
 * preselects the entry matching the incoming colour string. A tap navigates back with the chosen
 * item and the caller's Id.
 */
#nullable enable

using SolbeZo.Constants;
using SolbeZo.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Prism.Common;
using Prism.Navigation;
using System.Diagnostics.CodeAnalysis;

namespace SolbeZo.ViewModel;

public partial class ColorPickerViewModel : ViewModelBase
{
	[ObservableProperty]
	private ColorItem selectedColor;

	private string _id;

    public override Task InitializeAsync(INavigationParameters parameters)
    {

		base.InitializeAsync(parameters);

		_id = parameters.GetId();

		var colorString = parameters.GetValue<string>("Color");
		// A missing colour string and an unparsable one are treated the same way, both falling
		// back to the default colour.
		var color = colorString != null ? colorString.ToColor() : null;

		if(color == null)
		{
			color = Constants.Colors.Default;
		}

		// When no entry matches, the first colour in the list is preselected.
		this.SelectedColor = this.Colors.FirstOrDefault(x => x.color == color, this.Colors.First());

		return Task.CompletedTask;
    }

	public override string Id => this._id;

    [RelayCommand]
	private async Task SelectColor(ColorItem item)
	{
		this.SelectedColor = item;

		// Echoes back the caller's Id and tags the route, so the previous page can tell which
		// element the colour belongs to.
		await this.Navigation.GoBackAsync(
			("Id", this.Id),
			("Color", item),
			("LastRoute", "ColorPicker"));
	}

	public ColorItem[] Colors { get; } = Constants.Colors.Custom.Value;
}
