/*
 * Slides a submenu in and out of this view: animateIn scales SubMenu to full width and shifts
 * layout left, and animateOut reverses both. submenuIsShown records which of the two ran last. A
 * generated command toggles the submenu, while the bound view model can only hide it, through
 * HideSubMenu.
 */
#region

using SolbeZo.ViewModel;
using CommunityToolkit.Mvvm.Input;

#endregion

namespace SolbeZo.View;

public sealed partial class AvailableDevicesView
{
    private bool submenuIsShown;
    private const int animationLen = 300;

    public AvailableDevicesView()
    {
        InitializeComponent();
        // Starts hidden, so the first toggle animates in.
        animateOut();
    }

    [RelayCommand]
    private void ToggleSubMenu()
    {
        if (submenuIsShown)
        {
            animateOut();
            return;
        }

        animateIn();
    }

    private void HideSubMenu()
    {
        if (submenuIsShown) animateOut();
    }

    private AvailableDevicesViewModel? ViewModel =>
        BindingContext as AvailableDevicesViewModel;

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        if (ViewModel is not null) ViewModel.ToggleSubMenu += HideSubMenu;
    }

    void animateIn()
    {
        SubMenu.ScaleXTo(1);
        layout.TranslateTo(-100, 0, animationLen, Easing.CubicInOut);
        // Set as soon as the animations start, because TranslateTo is not awaited.
        submenuIsShown = true;
    }

    void animateOut()
    {
        SubMenu.ScaleXTo(0);
        layout.TranslateTo(100, 0, animationLen, Easing.CubicInOut);
        submenuIsShown = false;
    }
}
