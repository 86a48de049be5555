/*
 * Shows a routing destination and adds a display-toggle item to Container's menu items only while
 * the bound destination reports HasDisplay. On every binding context change it unsubscribes from
 * the previous destination, applies the current HasDisplay value and subscribes to
 * PropertyChanged, so later HasDisplay changes add or remove the item.
 */
using APES.UI.XF;
using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace SolbeZo.View;

public sealed partial class RoutingDestinationView : ContentView
{
    public static BindableProperty ToggleDisplayCommandProperty = BindableProperty.Create(nameof(ToggleDisplayCommand), typeof(IAsyncRelayCommand<IDestination>), typeof(RoutingDestinationView));
    /// <summary>
    /// If the menu item already exists, the setter also pushes the new command to it directly; if
    /// not, the item reads this property through its binding when it is built.
    /// </summary>
    public IAsyncRelayCommand<IDestination> ToggleDisplayCommand { get => (IAsyncRelayCommand<IDestination>)GetValue(ToggleDisplayCommandProperty); set { SetValue(ToggleDisplayCommandProperty, value); if (toggleDisplay.IsValueCreated) toggleDisplay.Value.SetValue(ContextMenuItem.CommandProperty, value); } }
    private readonly Lazy<ContextMenuItem> toggleDisplay;
    private IDestination? subscribedViewModel;

	public RoutingDestinationView()
	{
        // The menu item is built only on first use; its text and icon follow DisplayState, and its
        // command parameter is the item's own binding context.
        toggleDisplay = new Lazy<ContextMenuItem>(() =>
        {
            ContextMenuItem result = new ContextMenuItem();
            result.SetBinding(ContextMenuItem.TextProperty, nameof(IDestination.DisplayState), converter: new Converters.BoolToStringConverter("Display power off", "Display power on"));
            result.SetBinding(ContextMenuItem.IconProperty, nameof(IDestination.DisplayState), converter: new Converters.GenericBoolConverter<FileImageSource>("\uE99D", "\uE30C"));
            result.SetBinding(ContextMenuItem.CommandProperty, new Binding(nameof(ToggleDisplayCommand), source: this));
            result.SetBinding(ContextMenuItem.CommandParameterProperty, ".");
            result.SetBinding(BindingContextProperty, ".");
            return result;
        });
        InitializeComponent();
	}

    private IDestination? ViewModel { get => BindingContext as IDestination; }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // Unsubscribing first stops a replaced destination from still adding or removing the item
        // here.
        if (subscribedViewModel is not null)
            subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        subscribedViewModel = ViewModel;
        if (ViewModel is null)
            return;

        if (ViewModel.HasDisplay)
            enableDisplayBinding();
        else
            disableDisplayBinding();
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private void enableDisplayBinding()
    {
        var value = toggleDisplay.Value;
        // Checking first keeps the item from being added twice when HasDisplay is reported true
        // more than once.
        if (Container.MenuItems.Contains(value))
            return;
        Container.MenuItems.Add(value);
    }

    private void disableDisplayBinding()
    {
        // Checking IsValueCreated first means the item is never built just to be removed.
        if (!toggleDisplay.IsValueCreated || !Container.MenuItems.Contains(toggleDisplay.Value))
            return;
        Container.MenuItems.Remove(toggleDisplay.Value);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IDestination.HasDisplay))
        {
            if (ViewModel is null)
                return;
            if (ViewModel.HasDisplay)
            {
                enableDisplayBinding();
                return;
            }
            disableDisplayBinding();
        }
    }
}
