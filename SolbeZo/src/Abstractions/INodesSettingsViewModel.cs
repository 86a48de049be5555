/*
 * Settings page contract for IP nodes. It has an observable node list, a count of found devices,
 * an edit flag, per-node commands, and page-wide commands to restart all, show all names, add,
 * refresh and go next.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface INodesSettingsViewModel: IViewModelBase, IWithId, IErrorHandler, IWithBusy
{
    bool IsEdit { get; }
    int FoundDevicesCount { get; }
    
    TrulyObservableCollection<IIpNodeDevice> Nodes { get; }
    /// <summary>
    /// The per-node commands take the node as their parameter; the commands from RestartAllCommand
    /// onward take none.
    /// </summary>
    IAsyncRelayCommand<IIpNodeDevice> EditNodeCommand { get; }
    IAsyncRelayCommand<IIpNodeDevice> RemoveNodeCommand { get; }
    IAsyncRelayCommand<IIpNodeDevice> ShowNameCommand { get; }
    IAsyncRelayCommand<IIpNodeDevice> RestartNodeCommand { get; }
    IAsyncRelayCommand RestartAllCommand { get; }
    IAsyncRelayCommand ShowAllNamesCommand { get; }
    IAsyncRelayCommand AddNewNodeCommand { get; }
    IAsyncRelayCommand NodeSettingsNextCommand { get; }
    IAsyncRelayCommand RefreshCommand { get; }
}
