/*
 * Defines the per-device view model that the app binds to. It combines many capability interfaces
 * with source and destination lists and a settings command, and the generic forms tie it to stored
 * data and a device type.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;

namespace SolbeZo.Abstractions;

public interface IMainViewModel: IViewModelBase, IWithId, IErrorHandler, IWithName,IWithOnline, IWithAsyncEnable,
    IWithEnable,IWithRebootViewModel, IWithEnableViewModel, IWithPowerControl, IWithMultiRouting, IWithAuthorization, IWithDisplays, IWithPresets, IWithModel<eDeviceModels>, IWithBusy
{
    /// <summary>
    /// Lazy, so each collection is built on the first access to Value, not when the view model is
    /// created.
    /// </summary>
    Lazy<TrulyObservableCollection<ISource>> Sources { get; }
    Lazy<TrulyObservableCollection<IDestination>> Destinations { get; }
    /// <summary>
    /// Calling this returns the Lazy wrapper itself, so the list stays unbuilt until its Value is
    /// read.
    /// </summary>
    Func<Lazy<TrulyObservableCollection<IDestination>>> GetDestinations { get; }
    
    IAsyncRelayCommand OpenSettingsCommand { get; }

}

/// <summary>
/// A device's view model over its running device TDevice, built from the stored TData.
/// </summary>
public interface IMainViewModel<TData, TDevice> : IMainViewModel, IAlbetixDeviceViewModel<TData, TDevice>
{
}

public interface IAlbetixDeviceViewModel<TData, TDevice> : IViewModelBase<TDevice>, IUpdatable<TDevice>
{
}
