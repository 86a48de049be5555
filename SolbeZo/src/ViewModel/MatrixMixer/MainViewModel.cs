/*
 * View model for a matrix mixer device page. It binds one device model to lazily built source and
 * destination lists and keeps those lists in step with the device's routing feedback. It also
 * routes signals and recalls or removes stored presets. UpdateFromModel moves the feedback and
 * connect-failure subscriptions to the new device and rebuilds whichever lists already exist. Each
 * rebuild then replays the device's routing state through the same handler that live feedback
 * uses. Routing from the UI either goes through ApplyRouting, using the selected destinations and
 * selected source, or through the route delegate handed to each destination view model.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Devices;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Prism.Events;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;

namespace SolbeZo.ViewModel.MatrixMixer;

internal class MainViewModel<TData, TDeviceClass, TConnector, TSource, TDestination, TPreset, TPresetData,
    TPresetDestination> : MainViewModelBase<TData, TDeviceClass, TConnector, TSource, TDestination, TPreset,
    TPresetData, TPresetDestination>
    where TData : ITableData, IAlbetixDevice<eDeviceModels>
    where TDeviceClass : IMatrixMixer<TData, TConnector, TConnector, TPresetData>, IWithAuthorization, IWithName,
    IWithOnline
    where TConnector : IConnector, ITableData
    where TSource : ISource, IEquatable<TSource>, IConnectorBase, IViewModelBase<TConnector>
    where TDestination : IDestination, IEquatable<TDestination>, IConnectorBase, IViewModelBase<TConnector>
    where TPreset : IPresetViewModel<TPresetData>
    where TPresetData : TableData, IGenericPresetData, new()
    where TPresetDestination : IPresetDestination
{

    /// <summary>
    /// Casts the interface arguments back to the concrete view model types to reach their connector
    /// models, so only TSource and TDestination instances can be routed through it.
    /// </summary>
    private readonly RouteDelegate<ISource, IDestination> _routeHandler;

    public MainViewModel(IDeviceRepository<eDeviceModels, TData, TDeviceClass> df, 
        Lazy<IDeviceRepository<eDisplayModel, Display, IGenericDisplay>> displayFactory,
        ICloudTable<TPresetData> presetData, ICloudTable<TConnector> connectors, ICloudTable<Display> displays, IOnlineResolver or,
        ICommonRouting cr, ILoggerFactory loggerFactory,
        IContainerProvider container, TDeviceClass device) : base(df, displayFactory, presetData, connectors, displays, or, cr, loggerFactory,
        container)
    {
        // Throws before any subscription is made if no device is supplied.
        Guard.IsNotNull(device);
        Logger = loggerFactory.CreateLogger<MainViewModel<TData, TDeviceClass, TConnector, TSource, TDestination, 
            TPreset, TPresetData, TPresetDestination>>();
        // The lambda reads _model when it is invoked, not when it is created, so after
        // UpdateFromModel switches devices it routes on the new device.
        _routeHandler = (t, s, d) => _model.Route(t, ((TSource)s).Model, ((TDestination)d).Model);
        // Logger is assigned first because the feedback handler subscribed here logs every event.
        UpdateFromModel(device);
    }

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        // The id from the navigation parameters is used only when no model has been set yet;
        // otherwise the constructor's device stays.
        if (Model == null) UpdateFromModel(DeviceFactory.Get(parameters.GetId()));
        return Task.CompletedTask;
    }

    private void OnFailedToConnect(Exception e)
    {
        // Only login failures produce an alert; any other exception is ignored here. The alert is
        // not awaited.
        if (e is TelnetLoginException)
            DisplayAlertAsync($"Failed to connect to {Name}", "Wrong username or password", "Ok").FireAndForgetSafeAsync(
                this);
    }

    /// <summary>
    /// For each reported output, this gives the matching destination its new current source and
    /// adds the destination to that source's list. It then removes the destination from every other
    /// source that still lists it. Example: input 2 feeding outputs [1,3], where output 1 was fed
    /// by input 4, leaves destinations 1 and 3 on source 2 and removes destination 1 from source 4.
    /// </summary>
    private void Device_Feedback(MatrixMixerRouteEventArgs e)
    {
        Logger.LogTrace("{0} feedback i {1} - o {2} - t {3}", e.ID, e.Input, string.Join(",", e.Output), e.Type);
        // Feedback can arrive before the view has built either list; forcing the lazy values here
        // would create them off the main thread, so the event is dropped and the lists start from
        // the device's routing state when they are built (ShowRoutingState).
        if (!Destinations.IsValueCreated || !Sources.IsValueCreated) return;
        DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
        {
            // Outputs or inputs that are not listed (for example connectors that cannot route
            // video) are skipped instead of throwing from First(). Both are the reporting device's
            // own (a connector's GroupId is its device's id).
            foreach (var output in e.Output)
                if ((from x in Destinations.Value
                        where x.GroupId == e.ID && x.Number == output
                        select x).Any() &&
                    (from s in Sources.Value where s.GroupId == e.ID && s.Number == e.Input select s).Any())
                {
                    // The Any() checks above guarantee that both First() calls find a match.
                    var dest = (from x in Destinations.Value
                        where x.GroupId == e.ID && x.Number == output
                        select x).First();
                    var src = (from x in Sources.Value
                        where x.GroupId == e.ID && x.Number == e.Input
                        select x).First();
                    dest.CurrentSource = src;
                    // Matching by Id keeps repeated feedback for the same route from adding the
                    // destination twice.
                    if (src.CurrentDestinations.All(x => x.Id != dest.Id))
                        src.CurrentDestinations.Add(dest);
                    foreach (var other in Sources.Value.Where(s =>
                                 s.Number != e.Input &&
                                 s.CurrentDestinations.Any(x => x.Id == dest.Id)))
                        other.CurrentDestinations.Remove(dest);
                }
        },this);
    }
    
    internal override async Task RecallPreset(IPresetViewModel preset)
    {
        // Sends the whole stored preset to the device in one call.
        await Model.Route(((TPreset)preset).Model);
    }

    internal override async Task RemovePreset(IPresetViewModel preset, CancellationToken cts)
    {
        // Nothing is removed unless the authorization check passes; the view entry goes before the
        // stored item is deleted.
        if (await _routing.CheckAuth(Navigation, cts))
        {
            Presets.Remove(preset);
            await presetData.DeleteItem(preset.Id, cts);
        }
    }

    internal override async Task UpdatePresetsView(CancellationToken cts = default, bool sync = false)
    {
        // Throws if no device model has been set.
        Guard.IsNotNull(Model);
        // The presets are pulled first only on request; the list then shows this device's stored
        // presets.
        if (sync)
            await presetData.Sync(cts, false);
        IPresetViewModel createPresetVm(TPresetData x)
        {
            return GetPresetVm(x);
        }
        // Only presets whose group id equals this device's id are shown; each new one gets its own
        // view model.
        await Presets.UpdateCollection(presetData.GetByGroupId(Model.Id), createPresetVm);
    }

    private IPresetViewModel GetPresetVm(TPresetData data)
    {
        return Container.Resolve<TPreset>((typeof(TPresetData), data));
    }

    internal override string PresetPageRoute => "MatrixPreset";


    internal override async Task ApplyRouting()
    {
        // The selection is copied so that clearing it after routing uses the same set that was
        // routed.
        var selected = Destinations.Value.Where(dest => dest.Selected).ToArray();
        // Routes video only, from the selected source to every selected destination in one call.
        await Model.Route(eSignalType.Video, Model.Sources.GetById(SelectedSource), Model.Destinations.GetByIds(selected).ToArray());
        // The selection is cleared only after the route call completes; if it throws, the
        // selection stays.
        SelectedSource = null;
        foreach (var dest in selected) dest.Selected = false;
    }

    protected override TDeviceClass _model { get; set; }

    public override void UpdateFromModel(TDeviceClass matrixMixer)
    {
        // The old device is unsubscribed before the swap so its events no longer reach this view
        // model.
        if (_model != null)
        {
            if (_model is IWithRoutingFeedback old)
                old.Feedback -= Device_Feedback;
            if (_model is IWithFailedToConnect oldFailed)
                oldFailed.FailedToConnect -= OnFailedToConnect;
        }

        base.UpdateFromModel(matrixMixer);
        if (Model is IWithRoutingFeedback changed)
            changed.Feedback += Device_Feedback;
        if (Model is IWithFailedToConnect changedFailed)
            changedFailed.FailedToConnect += OnFailedToConnect;
        // Lists that have not been built yet are skipped; they are built from the new model when
        // first read.
        if (Sources.IsValueCreated)
        {
            UpdateSources(Sources.Value);
        }

        if (Destinations.IsValueCreated)
        {
            UpdateDestinations(Destinations.Value);
        }
    }

    internal override void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The base handling runs first, then connector list changes are applied.
        base.Model_PropertyChanged(sender, e);
        switch (e.PropertyName)
        {
            case nameof(Model.Sources):
                // Only an existing list is rebuilt, and the rebuild is queued on the main thread
                // because it changes bound collections.
                if (Sources.IsValueCreated)
                    DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
                    {
                        UpdateSources(Sources.Value);
                    },this);
                break;
            case nameof(Model.Destinations):
                if (Destinations.IsValueCreated)
                    DispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
                    {
                        UpdateDestinations(Destinations.Value);
                    },this);
                break;
        }
    }

    /// <summary>
    /// Once both lists are built, each destination takes its current source from the device's
    /// routing state.
    /// </summary>
    private void ShowRoutingState() => ShowRoutingState(() =>
    {
        // Each routed pair is replayed as a single-output video feedback event from the output's
        // device, so restored state and live feedback share one update path.
        foreach (var (output, input) in Model.RoutingState)
            Device_Feedback(new MatrixMixerRouteEventArgs(output.GroupId, input.Number, output.Number, eSignalType.Video));
    });

    protected override void UpdateSources(in TrulyObservableCollection<ISource> col)
    {
        // Only video-capable connectors are listed, ordered by number; new entries are resolved as
        // TSource with their connector.
        col.UpdateCollection(Model.Sources.Where(x => x.CanRouteVideo).OrderBy(x => x.Number), x =>
        {
            return (ISource)Container.Resolve<TSource>((typeof(TConnector), x));
        });
        ShowRoutingState();
    }

    protected override void UpdateDestinations(in TrulyObservableCollection<IDestination> col)
    {
        // Destinations are filtered and ordered like sources; each new one also receives the
        // shared route delegate and the wall lookup.
        col.UpdateCollection(Model.Destinations.Where(x => x.CanRouteVideo).OrderBy(x => x.Number), x =>
        {
            // The flag marks destinations that feed a display, and is only set when displays are
            // supported.
            return (IDestination)Container.Resolve<TDestination>((typeof(TConnector), x),
                (typeof(RouteDelegate<ISource, IDestination>), _routeHandler),
                (typeof(bool), SupportsDisplays && displayFactory.Value.Devices.Any(d => d.ReceiverId == x.Id)),
                (typeof(Func<string>), CurrentVideowallId(x)));
        });
        ShowRoutingState();
    }

    /// <summary>What a destination reads as the wall it is in now; none here.</summary>
    protected virtual Func<string>? CurrentVideowallId(TConnector destination) => null;

    /// <summary>
    /// Reading Value builds the destination list if it does not exist yet, then marks every entry
    /// selected.
    /// </summary>
    internal override void SelectAll()
    {
        foreach (var item in Destinations.Value)
            item.Selected = true;
    }

    /// <summary>
    /// Set once in the constructor with a category for this closed generic type.
    /// </summary>
    protected override ILogger Logger { get; }
}
