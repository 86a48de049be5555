/*
 * Shows presets and recalls one when tapped. On appearing, it refreshes presets on Windows and Mac
 * Catalyst every time, elsewhere only when the list is empty. A tap passes the tapped item's
 * preset to the recall command.
 */
using SolbeZo.Abstractions;
using SolbeZo.ViewModel;
using SolbeZo.Shared.Types;
using CommunityToolkit.Mvvm.Input;
using Prism.Ioc;
using SolbeZo.Shared;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;


namespace SolbeZo.View;

public partial class PresetsView : ContentPage
{
    public PresetsView()
    {
        InitializeComponent();
    }
    
    /// <summary>
    /// Yields null when BindingContext is not an IMainViewModel.
    /// </summary>
    private IMainViewModel ViewModel => BindingContext as IMainViewModel;
    
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Comparing with true makes a missing IWithPresets count as not empty, so no refresh.
        if (DeviceInfo.Platform == DevicePlatform.WinUI
            || DeviceInfo.Platform == DevicePlatform.MacCatalyst
            || (ViewModel as IWithPresets)?.Presets.IsEmpty() == true)
            (ViewModel as IWithPresets)?.RefreshPresetsCommand.Execute(null);
    }

    private void TapGestureRecognizer_OnTapped(object sender, TappedEventArgs e)
    {
        if (sender is Element element)
        {
            // Each tapped item's binding context is its own preset, not the page's view model.
            var preset = element.BindingContext as IPresetViewModel;
            if (preset != null && ViewModel.RecallPresetCommand?.CanExecute(preset) == true)
                ViewModel.RecallPresetCommand.Execute(preset);
        }
    }
}
