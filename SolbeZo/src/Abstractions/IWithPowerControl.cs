/*
 * Standby command plus flags for standby support and the current power state.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithPowerControl
{
    IAsyncRelayCommand StandbyCommand { get; }
    bool HasStandby { get; }

    bool PowerState { get; }
}
