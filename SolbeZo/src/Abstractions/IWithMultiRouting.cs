/*
 * Multi-routing selection state: commands to select a source and destinations, select or clear
 * them, and apply the routing.
 */
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithMultiRouting
{
    IAsyncRelayCommand ApplyRoutingCommand { get; }
    
    IAsyncRelayCommand<ISource> SelectSourceCommand { get; }
    IAsyncRelayCommand<IDestination> SelectDestinationCommand { get; }
    /// <summary>
    /// Select-all, deselect-all and clear commands are synchronous relay commands, unlike the async
    /// selection commands.
    /// </summary>
    IRelayCommand SelectAllCommand { get; }

    IRelayCommand DeselectAllCommand { get; }
    IRelayCommand ClearSelectedSourceCommand { get; }
    bool IsSourceSelected { get; }
    bool IsDestinationSelected { get; }
    
    ISource SelectedSource { get; set; }
}
