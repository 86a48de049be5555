/*
 * Keeps the source, receiver and video wall view models of one group of nodes in step with the
 * device model, and routes, selects and recalls presets on that group. UpdateFromModel moves the
 * node, collection and model event handlers onto the current group. Each change to a node's type,
 * Id, routing state or wall id is sent to the main thread. There the lists are rebuilt, or each
 * source's CurrentDestinations and each receiver's CurrentSource is redrawn from the node's
 * routing state. Selection handling keeps a wall and any of its receivers from being selected at
 * the same time.
 */
using System.Collections.Specialized;

using Microsoft.Extensions.Logging;

using SolbeZo.Abstractions;
using SolbeZo.Services;
using SolbeZo.Data.AST;
using SolbeZo.Devices;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.ViewModel.VideoWall;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Prism.Ioc;
using Prism.Navigation;

using Group = SolbeZo.Data.AST.Group;
using Preset = SolbeZo.Data.AST.Preset;

namespace SolbeZo.ViewModel.AST;

internal sealed class AstMainViewModel : MainViewModelBase<Group, IGroupOfNodes, Node, AstSource, AstDest,
    BasicPresetViewModel<Preset>, Preset, PresetDestinationViewModel>,
    IGroupOfNodesViewModel<Group, Node, IGroupOfNodes, NodeController, AstSource, AstDest, SimpleVideowallViewModel<Videowall
    , NodeVideowallParameters>, BasicPresetViewModel<Preset>, PresetDestinationViewModel, Videowall, NodeVideowallParameters
    , Preset>
{
    internal override string PresetPageRoute => "AstPreset";

    /// <summary>
    /// Holds the group whose events are subscribed; only UpdateFromModel replaces it, so the
    /// handlers move with it.
    /// </summary>
    protected override IGroupOfNodes _model { get; set; }

    private readonly ICloudTable<Videowall> _vwGroupsData;

    internal readonly RouteDelegate<ISource, IVwDestination> VwRouteDelegate;

    internal readonly RouteDelegate<ISource, IDestination> RouteDelegate;

    protected override ILogger Logger { get; }

    public AstMainViewModel(IDeviceRepository<eDeviceModels, Group, IGroupOfNodes> df, Lazy<IDeviceRepository<eDisplayModel
    , Data.Display, IGenericDisplay>> displayFactory, ICloudTable<Videowall> vwGroupsData, ICloudTable<Preset> presetData,
        ICloudTable<Node> connectors, ICloudTable<Data.Display> displays, IOnlineResolver or, ICommonRouting cr,
        ILoggerFactory loggerFactory, IContainerProvider container, IGroupOfNodes device)
            : base(df, displayFactory, presetData, connectors, displays, or, cr, loggerFactory, container)
    {
        Logger = loggerFactory.CreateLogger(GetType());

        _vwGroupsData = vwGroupsData;

        // Wraps the single target into a one-element array and routes to the wall's model; a
        // destination that is not a SimpleVideowallViewModel throws InvalidCastException.
        VwRouteDelegate = (t, s, d) => _model.Route([t], s, ((SimpleVideowallViewModel<Videowall, NodeVideowallParameters>)d).Model);
        // Casts both ends to their AST view models, so a source or destination of another type
        // throws InvalidCastException.
        RouteDelegate = (t, source, destination) => _model.Route(t, ((AstSource)source).Model, ((AstDest)destination).Model);

        // Runs last because the list rebuilds it starts resolve receivers and walls with
        // RouteDelegate and VwRouteDelegate, which must already be set.
        UpdateFromModel(device);
    }

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        // Loads a group by Id only when none was given at construction; an existing model is never
        // replaced here.
        if (Model == null && parameters.ContainsKey("Id"))
        {
            UpdateFromModel(DeviceFactory.Get(parameters.GetId()));
        }

        return Task.CompletedTask;
    }

    internal override async Task ApplyRouting()
    {
        // The selected source is captured, then cleared, so every routed destination receives the
        // same value.
        var selSource = SelectedSource;
        SelectedSource = null;

        // Only selected destinations whose command accepts this source are routed; the others keep
        // their selection.
        var destinations = Destinations.Value.Where(dest => dest.Selected && dest.RouteCommand.CanExecute(selSource)).ToArray();
        var tasks = new List<Task>(destinations.Length);
        foreach (var dest in destinations)
        {
            // Starts every route before awaiting any of them, so they run concurrently; await
            // Task.WhenAll rethrows the first failure once all have finished.
            tasks.Add(dest.RouteCommand.ExecuteAsync(selSource));
            dest.Selected = false;
        }
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private void Nodes_ItemPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Dispatch(() =>
        {
            switch (e.PropertyName)
            {
                // A changed type or Id can move a node between the source and receiver lists, so
                // both lists are rebuilt.
                case nameof(IWithNodeType.Type):
                case nameof(IWithId.Id):
                    UpdateNodes();
                    break;
                case nameof(NodeController.VideowallId):
                case nameof(NodeController.RoutingState):
                    if (sender is NodeController node)
                    {
                        ISource s = null;
                        // The source is the one whose model StreamIp equals the routing entry for
                        // the first enabled type; with no entry or no match, s stays null and the
                        // receiver shows no source.
                        if (node.RoutingState.TryGetValue(NodeController.EnabledTypes[0], out var streamIp))
                        {
                            s = Sources.Value.OfType<AstSource>().FirstOrDefault(x => x.Model.StreamIp == streamIp);
                        }

                        var d = Destinations.Value.GetByIdOrNull(node.Id);
                        if (d != null)
                        {
                            //Remove from every other source: a route sets CurrentSource before the poll reads it back
                            foreach (var old in Sources.Value.Where(x => x != s && x.CurrentDestinations.Contains(d)).ToArray())
                            {
                                // The candidates are copied with ToArray first, because removing
                                // from CurrentDestinations while enumerating it would throw.
                                old.CurrentDestinations.Remove(d);
                            }

                            // A node in video wall mode still gets CurrentSource but is not listed
                            // under the source; the Contains check keeps the source's list free of
                            // duplicates.
                            if (s != null && !node.IsInVideoWallMode && !s.CurrentDestinations.Contains(d))
                            {
                                s.CurrentDestinations.Add(d);
                            }
                            d.CurrentSource = s;

                            // The walls follow the receiver's wall id, as VwMainViewModel passes it on.
                            if (e.PropertyName == nameof(NodeController.VideowallId))
                            {
                                foreach (var vw in Destinations.Value.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>())
                                {
                                    vw.OnChildPropertyChanged(d, e);
                                }
                            }
                        }
                    }

                    break;
                default:
                    break;
            }
        });
    }

    private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Any add, remove or reset in the node list rebuilds both lists.
        UpdateNodes();
    }

    public sealed override void UpdateFromModel(IGroupOfNodes model)
    {
        // Handlers leave the old group before joining the new one, so a replaced group no longer
        // drives this view model and passing the same group again does not double them.
        base.UpdateFromModel(model);

        //Unsubscribe
        if (_model != null)
        {
            _model.Devices.ItemPropertyChanged -= Nodes_ItemPropertyChanged;
            _model.Devices.CollectionChanged -= Nodes_CollectionChanged;

            _model.PropertyChanged -= ModelOnPropertyChanged;
        }

        //Store model
        _model = model;

        //Subscribe
        _model.Devices.ItemPropertyChanged += Nodes_ItemPropertyChanged;
        _model.Devices.CollectionChanged += Nodes_CollectionChanged;

        //Sub to WallDeviceGroups
        _model.PropertyChanged += ModelOnPropertyChanged;

        UpdateNodes();
    }

    private void ModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to wall group changes, and only once the destination list exists, so the
        // lazy list is not created here.
        if (e.PropertyName == nameof(IVideoWallDevice<Group, NodeController, NodeController, Videowall, NodeVideowallParameters
        , Preset>.WallDeviceGroups) && Destinations.IsValueCreated)
        {
            DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
            {
                UpdateVw(Destinations.Value);
            });
        }
    }

    private void UpdateNodes()
    {
        DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
        {
            // Lists not yet created are skipped rather than forced into existence.
            if (Sources.IsValueCreated)
            {
                UpdateSources(Sources.Value);
            }

            if (Destinations.IsValueCreated)
            {
                UpdateDestinations(Destinations.Value);
            }
        }, this);
    }

    protected override void UpdateSources(in TrulyObservableCollection<ISource> col)
    {
        // Only enabled sources are shown; each new view model is resolved with its NodeController.
        col.UpdateCollection(Model.Sources.Where(x => x.Enabled), x => Container.Resolve<AstSource>((typeof(NodeController)
        , x)));
    }

    protected override void UpdateDestinations(in TrulyObservableCollection<IDestination> col)
    {
        // The bool passed in is true only when displays are supported and some display's
        // ReceiverId equals this node's Id; removeFilter limits removals to receivers, so walls
        // sharing the collection survive.
        col.UpdateCollection(Model.Destinations.Where(x => x.Enabled), x => Container.Resolve<AstDest>(
            (typeof(NodeController), x), (typeof(RouteDelegate<ISource, IDestination>), RouteDelegate),
            (typeof(bool), SupportsDisplays && displayFactory.Value.Devices.Any(display => display.ReceiverId == x.Id))),
            removeFilter: x => x is AstDest);

        // Walls are refreshed after the receivers, then routing state is replayed so newly created
        // receivers show their current source.
        UpdateVw(col);
        ShowRoutingState();
    }

    /// <summary>
    /// Once the list is built, each receiver takes its current source from its node.
    /// </summary>
    private void ShowRoutingState() => ShowRoutingState(() =>
    {
        // Feeds each receiver node through the same handler as a synthetic RoutingState change.
        foreach (var node in Model.Destinations)
            Nodes_ItemPropertyChanged(node, new(nameof(NodeController.RoutingState)));
    });

    private void UpdateVw(in TrulyObservableCollection<IDestination> col)
    {
        // Walls live in the same collection as receivers, so removeFilter limits removals to
        // walls; GetDestinations is passed so a wall can look up its receivers.
        col.UpdateCollection(Model.WallDeviceGroups, x => Container.Resolve<SimpleVideowallViewModel<Videowall
        , NodeVideowallParameters>>((typeof(Videowall), x), (typeof(RouteDelegate<ISource, IVwDestination>), VwRouteDelegate),
            (typeof(Func<TrulyObservableCollection<IVwDesinationPart>>), GetDestinations)), removeFilter: x => x is
            SimpleVideowallViewModel<Videowall, NodeVideowallParameters>);
    }

    /// <summary>
    /// Keeps walls and their receivers mutually exclusive in selection; clearing a selection
    /// changes nothing else. Example: wall A holds receivers 1 and 2, wall B holds 2 and 3.
    /// Selecting A clears 1, 2 and B; selecting 3 clears B.
    /// </summary>
    protected override void Destinations_ItemPropertyChanged(object sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        var col = Destinations.Value;
        switch (e.PropertyName)
        {
            // A receiver's source reaches every wall, which shows it once all its receivers have it.
            case nameof(IVwDesinationPart.CurrentSource) when sender is AstDest part:
                foreach (var vw in col.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>())
                {
                    vw.OnChildPropertyChanged(part, e);
                }
                break;
            case nameof(IDestination.Selected):
            {
                if (sender is SimpleVideowallViewModel<Videowall, NodeVideowallParameters> vw)
                {
                    if (vw.Selected)
                    {
                        foreach (var tar in col.Where(x => vw.DestinationParameters.Any(y => y.DestinationId == x.Id)))
                        {
                            tar.Selected = false;
                        }

                        foreach (var tar in col.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>().Where(
                                     x => x.Id != vw.Id && x.DestinationParameters.Any(node => vw.DestinationParameters.Any(
                                         currentNode => currentNode.DestinationId == node.DestinationId))))
                        {
                            tar.Selected = false;
                        }
                    }
                }
                else if (sender is AstDest node && node.Selected)
                {
                    foreach (var tar in col.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>().Where(x
                                 => x.DestinationParameters.Any(y => y.DestinationId == node.Id)))
                    {
                        tar.Selected = false;
                    }
                }

                break;
            }
        }

        // The base handler runs after the exclusivity rules, whatever the property.
        base.Destinations_ItemPropertyChanged(sender, e);
    }

    internal override async Task RecallPreset(IPresetViewModel preset)
    {
        // A receiver that refuses its route is reported in the page's alert.
        try
        {
            // The whole preset is routed in one call; failures go to HandleError and are not
            // rethrown to the caller.
            await Model.Route(((IPresetViewModel<Preset>)preset).Model);
        }
        catch (Exception ex)
        {
            HandleError(ex);
        }
    }

    internal override async Task RemovePreset(IPresetViewModel preset, CancellationToken cts = default)
    {
        // Nothing is deleted unless the auth check passes; the list is then reloaded from the
        // table.
        if (await _routing.CheckAuth(Navigation))
        {
            await presetData.DeleteItem(((IPresetViewModel<Preset>)preset).Model, cts);
            await UpdatePresetsView(cts);
        }
    }

    internal override async Task UpdatePresetsView(CancellationToken cts = default, bool sync = false)
    {
        if (sync)
        {
            // The table syncs only on request; otherwise the list is rebuilt from local data
            // filtered by this group's Id.
            await presetData.Sync(cts, sync);
        }

        await Presets.UpdateCollection(presetData.GetByGroupId(Model.Id), x => Container.Resolve<
            BasicPresetViewModel<Preset>>((typeof(Preset), x)));
    }

    internal override void SelectAll()
    {
        var col = Destinations.Value;
        // Walls are cleared before receivers are selected, so no wall stays selected alongside its
        // own receivers.
        foreach (var d in col.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>())
        {
            d.Selected = false;
        }
        foreach (var d in col.OfType<AstDest>())
        {
            d.Selected = true;
        }
    }
}
