/*
 * Settings page contract for video wall groups: an observable list of walls, with commands to add,
 * edit and remove them and a next command. It also carries busy and error handling.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

internal interface IGroupsSettingsViewModel: IViewModelBase, IWithId, IErrorHandler, IWithBusy
{
    public IAsyncRelayCommand VideowallSettingsNextCommand { get; }
    public IAsyncRelayCommand AddVideowallCommand { get; }
    public TrulyObservableCollection<IVwDestination> Videowalls { get; }

    public IAsyncRelayCommand<IVwDestination> EditVideowallCommand { get; }
    public IAsyncRelayCommand<IVwDestination> RemoveVideowallCommand { get; }

}
