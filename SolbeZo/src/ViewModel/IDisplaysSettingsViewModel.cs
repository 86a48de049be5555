/*
 * Displays settings page contract: an observable display list with busy state, and async commands
 * to add a display or to edit, remove or toggle a given one.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.ViewModel;

public interface IDisplaysSettingsViewModel: IWithBusy
{
    IAsyncRelayCommand<IGenericDisplayViewModel> EditDisplayCommand { get; }
    IAsyncRelayCommand<IGenericDisplayViewModel> RemoveDisplayCommand { get; }
    IAsyncRelayCommand AddDisplayCommand { get; }
    TrulyObservableCollection<IGenericDisplayViewModel> Displays { get; }
    IAsyncRelayCommand<IGenericDisplayViewModel> ToggleDisplayCommand { get; }
}
