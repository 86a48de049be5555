/*
 * Display capability: toggle one destination's display, set display power from a boolean, and
 * flags for support and presence.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithDisplays
{
    IAsyncRelayCommand<IDestination> ToggleDisplayCommand { get; }
    IAsyncRelayCommand<bool> SetDisplaysPowerCommand { get; }

    bool SupportsDisplays { get; }
    bool HasDisplays { get; }
}
