/*
 * Reboot capability: a flag for reboot support and an async reboot command.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithRebootViewModel
{
    bool HasReboot { get; }
    IAsyncRelayCommand RebootCommand { get; }
}
