/*
 * Shows a Next toolbar button only outside edit mode, and binds that button's command to the
 * page's view model whenever the binding context changes.
 */
namespace SolbeZo.View.VideoWall.Settings;

using SolbeZo.Abstractions;
using SolbeZo.Styles;
using Prism.Navigation;
using APES.UI.XF;

public partial class GroupsSettingsPage : ContentPage, IInitialize
{
	private readonly ToolbarItem nextButton;
	public GroupsSettingsPage()
	{
		nextButton = new ToolbarItem { Text = "Next", IconImageSource = FontIcons.NextImageSource.Value };
		InitializeComponent();
	}

	public void Initialize(INavigationParameters parameters)
	{
		// In edit mode the button is never added to the toolbar.
		if(!parameters.GetEditFlag())
			ToolbarItems.Add(nextButton);
	}

	IGroupsSettingsViewModel ViewModel => BindingContext as IGroupsSettingsViewModel;

	protected override void OnBindingContextChanged()
	{
		if(ViewModel is not null)
		{
			// The binding path is resolved against the new binding context. It is skipped when
			// that context is not the expected view model.
			nextButton.SetBinding(MenuItem.CommandProperty, nameof(ViewModel.VideowallSettingsNextCommand));
		}

		base.OnBindingContextChanged();
	}
}
