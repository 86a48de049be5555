/*
 * Builds the toolbar for a nodes settings page: a Next button unless the navigation parameters
 * carry the edit flag, and a secondary Refresh item on WinUI and macOS only. Once the binding
 * context is an INodesSettingsViewModel, each item's command is bound by name to that view model.
 */
using System.Diagnostics.CodeAnalysis;
using APES.UI.XF;
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using SolbeZo.Styles;
using CommunityToolkit.Diagnostics;
using Prism.Navigation;

namespace SolbeZo.View.AST.Settings;

public partial class NodesSettingsPage : ContentPage, IInitialize
{
    /// <summary>
    /// Lazy, so the Refresh item is created only on platforms that show it; Initialize and the
    /// binding code share one instance through Value.
    /// </summary>
    private readonly Lazy<ToolbarItem> refresh = new(() => new()
    {
        Order = ToolbarItemOrder.Secondary,
        IconImageSource = "\uE86A", // Refresh
        Text = "Refresh"
    });
    private readonly ToolbarItem nextButton = new()
    {
        Text       = "Next",
        IconImageSource = FontIcons.NextImageSource.Value
    };

    public void Initialize(INavigationParameters parameters)
    {
        if (!parameters.GetEditFlag())
            ToolbarItems.Add(nextButton);
        
        if (DeviceInfo.Platform == DevicePlatform.WinUI || DeviceInfo.Platform == DevicePlatform.macOS)
            ToolbarItems.Add(refresh.Value);
    }

    public NodesSettingsPage()
    {
        InitializeComponent();
    }

    public INodesSettingsViewModel? ViewModel => BindingContext as INodesSettingsViewModel;

    protected override void OnBindingContextChanged()
    {
        if (ViewModel is not null)
        {
            // Bound by path string, so the view model's command property must have exactly this
            // name.
            nextButton.SetBinding(MenuItem.CommandProperty, "NodeSettingsNextCommand");
            if (DeviceInfo.Platform == DevicePlatform.WinUI || DeviceInfo.Platform == DevicePlatform.macOS)
                refresh.Value.SetBinding(MenuItem.CommandProperty, "RefreshCommand");
        }
        
        base.OnBindingContextChanged();
    }
}
