/*
 * Builds a device card's context menu from the view model bound to it, adding or removing display
 * power, reboot, standby and sync items according to that view model's capability flags. On each
 * binding-context change it detaches from the previous view model, drops the cached items,
 * rebuilds them against the new one and subscribes again. After that, only a HasDisplays change
 * updates the menu. Taps on the card and on its settings and remove items pass the bound view
 * model to commands that the parent supplies through bindable properties.
 */
using APES.UI.XF;
using SolbeZo.Abstractions;
using SolbeZo.Converters;
using SolbeZo.ViewModel.VideoWall;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;

namespace SolbeZo.View;

public partial class DeviceView : ContentView
{
    /// <summary>
    /// Cached menu items, null until built for the current view model and reset to null on every
    /// binding-context change.
    /// </summary>
    ContextMenuItem displayPowerOnMenuItem;
    ContextMenuItem displayPowerOffMenuItem;
    ContextMenuItem rebootMenuItem;
    ContextMenuItem standbyContextMenuItem;
    ContextMenuItem syncContextMenuItem;
    /// <summary>
    /// The view model that holds this card's PropertyChanged handler, kept so the handler can be
    /// detached even after BindingContext already points to a new object.
    /// </summary>
    IMainViewModel subscribedViewModel;

    /// <summary>
    /// Null whenever the binding context is not an IMainViewModel.
    /// </summary>
    IMainViewModel ViewModel => BindingContext as IMainViewModel;

    public DeviceView()
    {
        InitializeComponent();
    }

    protected override void OnBindingContextChanged()
    {
        // The base call comes first so that ViewModel already reflects the new context below.
        base.OnBindingContextChanged();
        // The handler is detached before the field is replaced, so a recycled card stops reacting
        // to its old view model's events.
        if (subscribedViewModel is not null)
            subscribedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        subscribedViewModel = ViewModel;

        // With no usable view model the method stops after detaching, leaving the menu items as
        // they were.
        if (ViewModel is null)
            return;

        // A recycled card drops the items built for its previous view model, so they are built
        // again with this one's commands.
        foreach (var item in new[] { displayPowerOnMenuItem, displayPowerOffMenuItem, rebootMenuItem, standbyContextMenuItem, syncContextMenuItem })
            contextMenuContainer.MenuItems.Remove(item);
        // Nulling the fields makes the ??= and null checks in the Update methods create fresh
        // items bound to the new commands instead of reusing the previous ones.
        displayPowerOnMenuItem = displayPowerOffMenuItem = rebootMenuItem = standbyContextMenuItem = syncContextMenuItem = null;

        // Items are appended in call order, so a card with every capability ends with display on,
        // display off, reboot, standby and sync after any items already in the container.
        UpdateDisplayContextMenu();
        UpdateRebootContextMenu();
        UpdateShutdownContextMenu();
        UpdateSyncContextMenu();

        // Subscribing only after the rebuild, paired with the detach above, leaves one handler
        // attached per card.
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only HasDisplays is watched, so a later change to HasReboot, HasStandby or HasSync
        // alters nothing until the binding context changes again.
        if (e.PropertyName == nameof(IWithDisplays.HasDisplays))
        {
            UpdateDisplayContextMenu();
        }
    }

    void UpdateDisplayContextMenu()
    {
        // All three conditions must hold. For example, a view model that supports displays but has
        // HasDisplays false takes the else branch and loses both power items.
        if (ViewModel is IWithDisplays withDisplaysViewModel &&
            withDisplaysViewModel.SupportsDisplays &&
            withDisplaysViewModel.HasDisplays)
        {
            // Each item is built once a view model and kept in a field, so the same instance can
            // later be found by Contains and Remove.
            displayPowerOnMenuItem ??= new ContextMenuItem()
            {
                BindingContext = ViewModel,
                Command = withDisplaysViewModel.SetDisplaysPowerCommand,
                CommandParameter = true,
                Text = "Turn on all displays",
                Icon = "turn_on.png"
            };

            displayPowerOffMenuItem ??= new ContextMenuItem()
            {
                BindingContext = ViewModel,
                Command = withDisplaysViewModel.SetDisplaysPowerCommand,
                CommandParameter = false,
                Text = "Turn off all displays",
                Icon = "turn_off.png"
            };

            // The Contains guard stops a repeated HasDisplays notification from adding the same
            // item twice.
            if (!contextMenuContainer.MenuItems.Contains(displayPowerOnMenuItem))
            {
                contextMenuContainer.MenuItems.Add(displayPowerOnMenuItem);
            }

            if (!contextMenuContainer.MenuItems.Contains(displayPowerOffMenuItem))
            {
                contextMenuContainer.MenuItems.Add(displayPowerOffMenuItem);
            }
        }
        else
        {
            // A null field means the item was never built for this view model, so there is nothing
            // to remove.
            if (displayPowerOnMenuItem is not null 
                && contextMenuContainer.MenuItems.Contains(displayPowerOnMenuItem))
            {
                contextMenuContainer.MenuItems.Remove(displayPowerOnMenuItem);
            }

            if (displayPowerOffMenuItem is not null 
                && contextMenuContainer.MenuItems.Contains(displayPowerOffMenuItem))
            {
                contextMenuContainer.MenuItems.Remove(displayPowerOffMenuItem);
            }
        }
    }

    void UpdateRebootContextMenu()
    {
        if (ViewModel == null)
        {
            return;
        }

        // When reboot is unavailable, the item is removed only if it was built earlier and is
        // still in the menu.
        if (ViewModel.HasReboot)
        {
            rebootMenuItem ??= new ContextMenuItem
            {
                Text = "Reboot",
                IsDestructive = true,
                Command = ViewModel.RebootCommand,
                BindingContext = ViewModel
            };

            if (!contextMenuContainer.MenuItems.Contains(rebootMenuItem))
            {
                contextMenuContainer.MenuItems.Add(rebootMenuItem);
            }
        }
        else if (!ViewModel.HasReboot && rebootMenuItem != null)
        {
            if (contextMenuContainer.MenuItems.Contains(rebootMenuItem))
            {
                contextMenuContainer.MenuItems.Remove(rebootMenuItem);
            }
        }
    }

    void UpdateShutdownContextMenu()
    {
        if (ViewModel == null)
        {
            return;
        }

        if (ViewModel.HasStandby)
        {
            if (standbyContextMenuItem == null)
            {
                // No Text is set here because the label comes from the binding below.
                standbyContextMenuItem = new ContextMenuItem
                {
                    IsDestructive = true,
                    Command = ViewModel.StandbyCommand,
                    BindingContext = ViewModel
                };

                // The label follows PowerState through the converter, which turns it into one of
                // the two strings. The path resolves against the view model set as this item's
                // BindingContext.
                standbyContextMenuItem.SetBinding(
                    ContextMenuItem.TextProperty,
                    nameof(ViewModel.PowerState),
                    converter: new BoolToStringConverter("Standby", "Turn on"));
            }

            if (!contextMenuContainer.MenuItems.Contains(standbyContextMenuItem))
            {
                contextMenuContainer.MenuItems.Add(standbyContextMenuItem);
            }
        }
        else if (!ViewModel.HasStandby && standbyContextMenuItem != null)
        {
            if (contextMenuContainer.MenuItems.Contains(standbyContextMenuItem))
            {
                contextMenuContainer.MenuItems.Remove(standbyContextMenuItem);
            }
        }
    }

    void UpdateSyncContextMenu()
    {
        if (ViewModel == null)
        {
            return;
        }

        // Sync applies only to VwMainViewModel, so any other view model type takes the removal
        // branch.
        if (ViewModel is VwMainViewModel vwMainViewModel &&
            vwMainViewModel.HasSync)
        {
            if (syncContextMenuItem == null)
            {
                syncContextMenuItem = new ContextMenuItem
                {
                    IsDestructive = false,
                    Command = vwMainViewModel.ToggleSyncCommand,
                    BindingContext = vwMainViewModel
                };

                // As with standby, the label tracks SyncState through the converter rather than a
                // fixed Text.
                syncContextMenuItem.SetBinding(
                    ContextMenuItem.TextProperty,
                    nameof(vwMainViewModel.SyncState),
                    converter: new BoolToStringConverter("Sync is on", "Sync is off"));
            }

            if (!contextMenuContainer.MenuItems.Contains(syncContextMenuItem))
            {
                contextMenuContainer.MenuItems.Add(syncContextMenuItem);
            }
        }
        else if (syncContextMenuItem != null)
        {
            if (contextMenuContainer.MenuItems.Contains(syncContextMenuItem))
            {
                contextMenuContainer.MenuItems.Remove(syncContextMenuItem);
            }
        }
    }

    /// <summary>
    /// The default is null, and the tap handlers call Execute without checking, so the parent must
    /// bind these commands before the card is tapped.
    /// </summary>
    public static BindableProperty SelectCommandProperty = 
        BindableProperty.Create(
            nameof(DeviceView.SelectCommand), 
            typeof(IAsyncRelayCommand<IMainViewModel>), 
            typeof(DeviceView), 
            null, 
            BindingMode.TwoWay);

    public static BindableProperty SettingsCommandProperty =
        BindableProperty.Create(
            nameof(DeviceView.SettingsCommand), 
            typeof(IAsyncRelayCommand<IMainViewModel>), 
            typeof(DeviceView), 
            null, 
            BindingMode.TwoWay);

    public static BindableProperty RemoveCommandProperty =
        BindableProperty.Create(
            nameof(DeviceView.RemoveCommand), 
            typeof(IAsyncRelayCommand<IMainViewModel>), 
            typeof(DeviceView), 
            null, 
            BindingMode.TwoWay);

    public IAsyncRelayCommand<IMainViewModel> SelectCommand
    {
        get 
        {
            return (IAsyncRelayCommand<IMainViewModel>)GetValue(SelectCommandProperty);
        }
        set
        {
            SetValue(SelectCommandProperty, value);
        }
    }

    public IAsyncRelayCommand<IMainViewModel> SettingsCommand
    {
        get
        {
            return (IAsyncRelayCommand<IMainViewModel>)GetValue(SettingsCommandProperty);
        }
        set
        {
            SetValue(SettingsCommandProperty, value);
        }
    }

    public IAsyncRelayCommand<IMainViewModel> RemoveCommand
    {
        get
        {
            return (IAsyncRelayCommand<IMainViewModel>)GetValue(RemoveCommandProperty);
        }
        set
        {
            SetValue(RemoveCommandProperty, value);
        }
    }

    /// <summary>
    /// The card passes its own view model as the parameter, which tells the parent's command which
    /// device was selected.
    /// </summary>
    public void OnSelectedTapped(object sender, EventArgs e)
    {
        SelectCommand.Execute(ViewModel);
    }

    /// <summary>
    /// The tapped menu item is ignored; only the card's view model is passed on.
    /// </summary>
    public void OnSettingsTapped(ContextMenuItem obj)
    {
        SettingsCommand.Execute(ViewModel);
    }

    public void OnRemoveTapped(ContextMenuItem obj)
    {
        // Like settings, removal hands the bound view model to the parent-supplied command.
        RemoveCommand.Execute(ViewModel);
    }
}
