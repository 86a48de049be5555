/*
 * Pair of async commands that enable or disable the implementing item.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithEnableViewModel
{
    IAsyncRelayCommand EnableCommand { get; }
    IAsyncRelayCommand DisableCommand { get; }
}
