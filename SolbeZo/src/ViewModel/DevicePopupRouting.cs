/*
 * Shared navigation helpers that use a Prism navigation service: an auth check and opening a
 * device's settings. The file also has a parameterless delegate for toggling a submenu.
 */
using SolbeZo.Abstractions;
using CommunityToolkit.Mvvm.Input;
using Prism.Navigation;

namespace SolbeZo.ViewModel;

public interface ICommonRouting
{
    Task<bool> CheckAuth(INavigationService navigationService, CancellationToken ct = default);
    Task OpenSettings(INavigationService navigationService, IMainViewModel device, CancellationToken ct = default);
}

internal delegate void ToggleSubMenu();
