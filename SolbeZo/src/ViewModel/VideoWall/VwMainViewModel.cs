/*
 * Keeps a video-wall device's source and destination lists in step with its model, and routes
 * sources to the selected destinations. It subscribes to the device list and to the devices'
 * property changes. On a change it reruns the source and destination updates on the main thread,
 * but only for lists that have already been built. The destinations hold single outputs next to
 * wall view models, which the container builds from the model's wall device groups. Selection
 * changes are cross-checked so that a wall and its own outputs, or two walls sharing a device, are
 * not selected together.
 */
using System.Collections.Specialized;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.VideoWall;
using SolbeZo.Devices;
using SolbeZo.Devices.VideoWall;
using SolbeZo.ViewModel.MatrixMixer;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Extensions;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Prism.Ioc;
using Prism.Navigation;
using Microsoft.Extensions.Logging;

namespace SolbeZo.ViewModel.VideoWall;
internal sealed partial class VwMainViewModel : MainViewModel<VwCascade, AVideoWallDevices, VwConnector, SourceConnectorViewModel<VwConnector>, DestinationConnectorViewModel<VwConnector>, BasicPresetViewModel<VwRoutingPreset>, VwRoutingPreset, PresetDestinationViewModel>
{
    internal override string PresetPageRoute => "VwPreset";
    /// <summary>
    /// Each wall view model receives this delegate. It routes through whatever model is current at
    /// call time and returns a faulted task instead of throwing when there is no model.
    /// </summary>
    internal readonly RouteDelegate<ISource, IVwDestination> VwRouteDelegate;

    protected VwMainViewModel(IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> df,
        Lazy<IDeviceRepository<eDisplayModel, Display, IGenericDisplay>> displayFactory,
        ICloudTable<VwRoutingPreset> presetData, ICloudTable<VwConnector> connectors, ICloudTable<Display> displays, IOnlineResolver or,
        ICommonRouting cr, ILoggerFactory loggerFactory, Prism.Ioc.IContainerProvider container, AVideoWallDevices device) : base(df, displayFactory, presetData, connectors, displays, or,
        cr, loggerFactory, container, device)
    {
        Logger = loggerFactory.CreateLogger(GetType());
        // The destination must be a wall view model, because its Model is what the device route
        // receives; the single source is wrapped in a one-element array.
        VwRouteDelegate = (t, s, d) => _model?.Route([t], s, ((SimpleVideowallViewModel<VwGroups, VwParameters>)d).Model) ??
                                        Task.FromException(new ArgumentNullException(nameof(_model), "Underlying model was null"));
    }

    public override void UpdateFromModel(AVideoWallDevices model)
    {
        Guard.IsNotNull(model);
        // Handlers are taken off the previous model first, so a replaced model stops notifying
        // this view model and repeated calls never subscribe twice.
        if (_model != null)
        {
            _model.Devices.CollectionChanged -= Nodes_CollectionChanged;
            _model.Devices.ItemPropertyChanged -= Nodes_ItemPropertyChanged;
        }
        base.UpdateFromModel(model);
        _model = model;
        _model.Devices.CollectionChanged += Nodes_CollectionChanged;
        _model.Devices.ItemPropertyChanged += Nodes_ItemPropertyChanged;
        // Lists built for the previous model are refreshed against the new one; lists not yet
        // created are left unbuilt.
        updateIfCreated();
    }

    /// <summary>
    /// Device list changes are marshalled to the main thread before the bound lists are touched.
    /// </summary>
    private void Nodes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        DispatcherProvider.BeginInvokeOnMainThreadSafely(updateIfCreated);

    /// <summary>
    /// A device's place is its outputs' wall, so the walls look at its outputs again.
    /// </summary>
    private void Nodes_ItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a Place change matters here. A VideowallId change is re-raised for each output
        // whose GroupId is the device's Id, so every wall re-checks which outputs belong to it.
        // The outputs are copied to an array before the loop so changes made by the handlers
        // cannot disturb the enumeration.
        if (e.PropertyName == nameof(CascadeDevice.Place) && sender is IWithId device)
            DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
            {
                if (Destinations.IsValueCreated)
                    foreach (var output in Destinations.Value.Where(x => x.GroupId == device.Id).ToArray())
                        Destinations_ItemPropertyChanged(output, new(nameof(IVwDesinationPart.VideowallId)));
            });
    }

    /// <summary>
    /// An output is in the wall that has its device in the place the device reports.
    /// </summary>
    protected override Func<string> CurrentVideowallId(VwConnector output) => () =>
        Destinations.Value.OfType<SimpleVideowallViewModel<VwGroups, VwParameters>>().FirstOrDefault(vw => vw.DestinationParameters.Any(p =>
            p.DestinationId == output.GroupId && p.Mode == (Model.Devices.GetByIdOrNull(output.GroupId) as CascadeDevice)?.Place))?.Id ?? string.Empty;

    internal override void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The base handling runs first, then the change is mapped to the list it affects.
        base.Model_PropertyChanged(sender, e);
        switch (e.PropertyName)
        {
            case nameof(_model.Sources):
                DispatcherProvider.BeginInvokeOnMainThreadSafely(updateSourceIfCreated);
                break;
            case nameof(_model.Destinations):
            // Walls are built from WallDeviceGroups, so a group change rebuilds destinations just
            // as a destination change does.
            case nameof(_model.WallDeviceGroups):
                DispatcherProvider.BeginInvokeOnMainThreadSafely(updateDestIfCreated);
                break;
            case nameof(_model.SyncState):
                // SyncState here is computed from the model, so the model's change is re-raised to
                // refresh bindings.
                OnPropertyChanged(nameof(SyncState));
                break;

        }
    }

    /// <summary>
    /// A new wall view model is resolved for each group. The group, the route delegate and the
    /// destination accessor are passed to it as arguments, matched by type.
    /// </summary>
    private SimpleVideowallViewModel<VwGroups, VwParameters> GetVideowallVm(VwGroups x) =>
        Container.Resolve<SimpleVideowallViewModel<VwGroups, VwParameters>>(
            (typeof(VwGroups), x), (typeof(RouteDelegate<ISource, IVwDestination>), VwRouteDelegate),
            (typeof(Func<TrulyObservableCollection<IVwDesinationPart>>), GetDestinations));

    private void updateSourceIfCreated()
    {
        // The test on IsValueCreated keeps a refresh from forcing the lazy list into existence.
        if (Sources.IsValueCreated)
            UpdateSources(Sources.Value);
    }

    private void updateDestIfCreated()
    {
        if (Destinations.IsValueCreated)
            UpdateDestinations(Destinations.Value);
    }

    private void updateIfCreated()
    {
        // Sources are refreshed before destinations.
        updateSourceIfCreated();
        updateDestIfCreated();
    }

    protected override void UpdateDestinations(in TrulyObservableCollection<IDestination> col)
    {
        base.UpdateDestinations(in col);
        // Wall entries are synced to the model's groups, or to an empty set when there is no
        // model. The predicate limits the sync to wall view models, so entries the base update
        // placed are left alone.
        col.UpdateCollection(Model?.WallDeviceGroups ?? [], GetVideowallVm, true, destination => destination is SimpleVideowallViewModel<VwGroups, VwParameters>);
    }

    public override void OnNavigatedTo(Prism.Navigation.INavigationParameters parameters)
    {
        /*
         if the update was from a modal, we should be adding/updating the videowall model in here
         */
        if (parameters.GetNavigationMode() == global::Prism.Navigation.NavigationMode.Back &&
            parameters.GetPreviousRoute() == "EditVideowallModal" && parameters.WasSaved())
        {
            // After the edit modal returns with a save, its group is added to the model or
            // replaces the existing entry.
            var item = parameters.GetModel<VwGroups>();
            Guard.IsNotNull(item);
            if(Model is not { } model)
                return;
            model.WallDeviceGroups.AddOrUpdate(item);
        }
        base.OnNavigatedTo(parameters);
    }

    internal override async Task ApplyRouting()
    {
        // The source is read and then cleared before any routing starts.
        var src = SelectedSource!;
        SelectedSource = null;
        // The targets are taken as an array first, so clearing Selected inside the loop cannot
        // change which destinations are routed.
        var destinations = Destinations.Value.Where(x => x.Selected && x.RouteCommand.CanExecute(src)).ToArray();
        List<Task> tasks = new List<Task>(destinations.Length);
        foreach (var destination in destinations)
        {
            // All routes are started without waiting and awaited together. A failing route faults
            // the combined task only after the other routes have finished. The continuation need
            // not resume on the main thread.
            tasks.Add(destination.RouteCommand.ExecuteAsync(src));
            destination.Selected = false;
        }
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    internal override void SelectAll()
    {
        // Only single outputs are selected. Each selection passes through the selection handler,
        // which in turn clears any wall that holds that output.
        foreach (var destination in Destinations.Value.Where(x => x is DestinationConnectorViewModel<VwConnector>))
        {
            destination.Selected = true;
        }
    }

    protected override void Destinations_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Destinations.IsValueCreated)
        {
            // Every wall is told about the change first, then the base handling runs; if the list
            // was never created, nothing happens.
            foreach (var vw in Destinations.Value.OfType<SimpleVideowallViewModel<VwGroups, VwParameters>>().ToArray())
            {
                vw.OnChildCollectionChanged();
            }
            base.Destinations_CollectionChanged(sender, e);
        }
    }

    protected override void Destinations_ItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reading Value creates the list if it does not exist yet.
        TrulyObservableCollection<IDestination> col = Destinations.Value;
        /*
         * if the videowall has changed in any way, we need to bubble it up to all the other videowalls
         * so that they can update as needed
         */
        switch (e.PropertyName)
        {
            // Status and membership changes of any part are forwarded to every wall, so each wall
            // can recompute its own state.
            case nameof(IVwDesinationPart.Online) or nameof(IVwDesinationPart.CurrentSource)
                or nameof(IVwDesinationPart.IsBusy) or nameof(IVwDesinationPart.VideowallId) when sender is
                IVwDesinationPart changedPart:
                foreach (var videowall in Destinations.Value.OfType<SimpleVideowallViewModel<VwGroups, VwParameters>>())
                {
                    videowall.OnChildPropertyChanged(changedPart, e);
                }
                break;
            // A wall and its own outputs, or two overlapping walls, cannot stay selected together.
            case nameof(IDestination.Selected):
                var vw = sender as SimpleVideowallViewModel<VwGroups, VwParameters>;
                if (vw != null)
                {
                    /*
                     * If a videowall is selected, we need to unselect everything else
                     */
                    if (vw.Selected == false) break;
                    // A selected wall clears every output of its own devices, so the same screen
                    // is never routed twice, once alone and once as part of the wall.
                    foreach (var otherDestination in col.Where(x =>
                                 vw.DestinationParameters.Any(y => y.DestinationId == x.GroupId)))
                    {
                        // For example, selecting a wall over devices 1 and 2 clears the selection
                        // of every output whose GroupId is 1 or 2.
                        otherDestination.Selected = false;
                    }

                    // Any other wall sharing at least one device is cleared. A wall over devices 2
                    // and 3 is cleared when the wall over 1 and 2 is selected, while a wall over 4
                    // and 5 keeps its selection.
                    foreach (var currentWalls in col.OfType<SimpleVideowallViewModel<VwGroups, VwParameters>>().Where(x =>
                                 x.Id != vw.Id && x.DestinationParameters.Any(node =>
                                     vw.DestinationParameters.Any(currentNode =>
                                         currentNode.DestinationId == node.DestinationId))))
                    {
                        currentWalls.Selected = false;
                    }
                }
                else
                {
                    /*
                     * if a destination is selected, check our videowalls, if that destination belongs to a videowall, unselect that
                     * wall
                     */
                    if (sender is DestinationConnectorViewModel<VwConnector> { Selected: true } dest)
                    {
                        // Selecting an output clears every wall built on that output's device.
                        // Deselecting an output changes nothing.
                        foreach (var curr in col.OfType<SimpleVideowallViewModel<VwGroups, VwParameters>>()
                            .Where(x => x.DestinationParameters.Any(y => y.DestinationId == dest.GroupId)))
                        {
                            curr.Selected = false;
                        }
                    }
                }

                break;
        }

        // The base handler runs for every property name, after the wall-specific handling.
        base.Destinations_ItemPropertyChanged(sender, e);
    }

    [RelayCommand]
    private Task ToggleSync()
    {
        // A model without a sync handler makes the toggle a no-op that completes at once.
        if (_model is not IWithSyncHandler syncHandler)
            return Task.CompletedTask;
        // The new state is the inverse of the handler's current state.
        return syncHandler.SetSync(!syncHandler.SyncState);
    }

    /// <summary>
    /// Reads false when there is no model or the model has no sync handler.
    /// </summary>
    public bool SyncState => _model is IWithSyncHandler handler && handler.SyncState;

    /// <summary>
    /// Whether this device supports sync
    /// </summary>
    public bool HasSync => _model is IWithSyncHandler;
    /// <summary>
    /// Set once in the constructor from the runtime type, replacing the base logger.
    /// </summary>
    protected override ILogger Logger { get; }
}
