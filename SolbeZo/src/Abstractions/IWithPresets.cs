/*
 * Preset capability: an observable preset list with a refreshing flag, and async commands to add,
 * recall, edit, remove and refresh presets. Recall, edit and remove take the preset as their
 * parameter.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithPresets
{
    TrulyObservableCollection<IPresetViewModel> Presets { get; }
    bool IsRefreshingPresets { get; }
    
    IAsyncRelayCommand AddPresetCommand { get; }
    IAsyncRelayCommand<IPresetViewModel> RecallPresetCommand { get; }
    IAsyncRelayCommand<IPresetViewModel> EditPresetCommand { get; }

    IAsyncRelayCommand<IPresetViewModel> RemovePresetCommand { get; }

    IAsyncRelayCommand RefreshPresetsCommand { get; }
}
