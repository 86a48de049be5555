/*
 * Keeps one driver per stored device row of a cascade in step with the device and wall tables, and
 * sends cascade commands on to those drivers. Table update events and LoadAsync both pass device
 * rows to AddOrUpdateDevice, which refreshes a known driver or builds one through CreateDevice.
 * Adding a driver to Devices wires its feedback and connect-failure events, and removing it
 * unwires and disables it. Enable and Disable set _enabled, which decides whether drivers built
 * later start enabled. Commands are split by the driver that owns each destination, or by the
 * drivers placed in a wall, and run concurrently.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SolbeZo.Data.VideoWall;
using SolbeZo.Devices;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using VwDeviceDriver = SolbeZo.Abstractions.IVideoWallDevice<SolbeZo.Data.VideoWall.VwDevice, SolbeZo.Data.VideoWall.VwConnector,
    SolbeZo.Data.VideoWall.VwConnector, SolbeZo.Data.VideoWall.VwGroups, SolbeZo.Data.VideoWall.VwParameters, SolbeZo.Data.VideoWall.VwRoutingPreset>;

namespace SolbeZo.Abstractions;

/// <summary>
/// A video-wall cascade seen as one device: a driver per VwDevice row of the cascade (Devices), the
/// cascade's walls (its VwGroups rows) and its sync. A route goes to the device that owns the
/// destination (a connector's GroupId is its device's id); a wall route goes to the devices placed in
/// the wall. The drivers talk the product's protocol: each concrete cascade builds them (CreateDevice).
/// </summary>
internal abstract class AVideoWallDevices : ObservableObject,
    IVideoWallDevices<VwCascade, VwDevice, VwDeviceDriver, VwConnector, VwConnector, VwGroups, VwParameters, VwRoutingPreset>,
    IWithSyncHandler
{
    private readonly ILogger _logger;
    /// <summary>
    /// The row tables are taken from the config provider once; the device and wall tables also push
    /// live changes through the handlers wired below.
    /// </summary>
    private readonly ICloudTable<VwDevice> _devicesData;
    private readonly ICloudTable<VwGroups> _groupsData;
    private readonly ICloudTable<VwParameters> _paramsData;
    private readonly ICloudTable<VwConnectorPresetPair> _presetPairs;
    private readonly ICloudTable<VwGroupPresetPair> _vwPresetPairs;
    private VwCascade _data;
    private bool _enabled;

    protected AVideoWallDevices(ILoggerFactory loggerFactory, IConfigProvider cp, VwCascade data)
    {
        LoggerFactory = loggerFactory;
        ConfigProvider = cp;
        _logger = loggerFactory.CreateLogger(GetType());
        _devicesData = cp.GetTable<VwDevice>();
        _groupsData = cp.GetTable<VwGroups>();
        _paramsData = cp.GetTable<VwParameters>();
        _presetPairs = cp.GetTable<VwConnectorPresetPair>();
        _vwPresetPairs = cp.GetTable<VwGroupPresetPair>();
        // Hooked before any driver is added, so the events of every driver are wired through
        // Devices_CollectionChanged.
        Devices.CollectionChanged += Devices_CollectionChanged;
        Devices.ItemPropertyChanged += Devices_ItemPropertyChanged;
        _devicesData.ItemUpdated += row =>
        {
            // Only rows of this cascade are taken: an unknown id builds a new driver, and a known
            // one refreshes it.
            if (row.CascadeId == Id) AddOrUpdateDevice(row);
        };
        // No cascade check here: a removed row of any cascade is looked up by id, and removing a
        // found driver unhooks and disables it.
        _devicesData.ItemRemoved += row => Devices.Remove(Devices.GetByIdOrNull(row.Id));
        _groupsData.ItemUpdated += row =>
        {
            if (row.GroupId != Id) return;
            WallDeviceGroups.AddOrUpdate(row);
            OnPropertyChanged(nameof(WallDeviceGroups));
        };
        _groupsData.ItemRemoved += row =>
        {
            // PropertyChanged is raised only when a wall was actually removed.
            if (WallDeviceGroups.Remove(WallDeviceGroups.GetByIdOrNull(row.Id)))
                OnPropertyChanged(nameof(WallDeviceGroups));
        };
        // Runs after every subscription; the load it starts is not awaited, so the constructor
        // returns before Devices and WallDeviceGroups are filled.
        UpdateFromModel(data);
    }

    /// <summary>
    /// The driver of one device of the cascade.
    /// </summary>
    protected abstract VwDeviceDriver CreateDevice(VwDevice data);

    /// <summary>What CreateDevice builds a driver with; set before the cascade's devices are loaded.</summary>
    protected ILoggerFactory LoggerFactory { get; }
    protected IConfigProvider ConfigProvider { get; }

    public TrulyObservableCollection<VwDeviceDriver> Devices { get; } = new();
    public IList<VwGroups> WallDeviceGroups { get; } = new List<VwGroups>();
    public VwCascade Data => _data;
    public string Id => _data.Id;
    public eDeviceModels Model => _data.DeviceModel;
    public string Name => _data.Name;
    public bool Authorized => _data.Authorized;
    public bool HasOnlineProperty => true;
    /// <summary>
    /// With no drivers, Online is false while Enabled is true, since Any over an empty set is false
    /// and All is true.
    /// </summary>
    public bool Online => Devices.Any(x => x.Online);
    public bool Enabled => Devices.All(x => x.Enabled);
    /// <summary>
    /// Drivers that do not implement IWithSyncHandler are left out here and in SetSync.
    /// </summary>
    public bool SyncState => Devices.OfType<IWithSyncHandler>().Any(x => x.SyncState);
    public IEnumerable<VwConnector> Sources => Devices.SelectMany(x => x.Sources);
    public IEnumerable<VwConnector> Destinations => Devices.SelectMany(x => x.Destinations);
    /// <summary>
    /// A new dictionary is built on each read; ToDictionary throws if two drivers report the same
    /// destination key.
    /// </summary>
    public IReadOnlyDictionary<VwConnector, VwConnector> RoutingState =>
        Devices.SelectMany(x => x.RoutingState).ToDictionary(x => x.Key, x => x.Value);

    public event RoutingFeedback Feedback;
    public event FailedToConnect FailedToConnect;

    public void UpdateFromModel(VwCascade data)
    {
        _data = data;
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Authorized));
        // Not awaited: the reload runs on after this method returns, with this object passed as
        // the handler.
        LoadAsync().FireAndForgetSafeAsync(this);
    }

    /// <summary>
    /// The cascade's device and wall rows as stored; devices whose rows are gone are dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        // Made into a list because it is read twice: once to add or update drivers, and once to
        // find drivers whose row is gone.
        var rows = await _devicesData.GetItems(x => x.CascadeId == Id).ToListAsync().ConfigureAwait(false);
        foreach (var row in rows)
            AddOrUpdateDevice(row);
        // ToArray takes a snapshot so Devices can change inside the loop; with stored rows A and B
        // and drivers A, B and C, only C is removed.
        foreach (var gone in Devices.Where(d => rows.All(r => r.Id != d.Id)).ToArray())
            Devices.Remove(gone);
        // Walls are cleared and refilled, and a single change notification follows the refill.
        WallDeviceGroups.Clear();
        await foreach (var wall in _groupsData.GetByGroupId(Id).ConfigureAwait(false))
            WallDeviceGroups.Add(wall);
        OnPropertyChanged(nameof(WallDeviceGroups));
    }

    private void AddOrUpdateDevice(VwDevice row)
    {
        // A driver with the row's Id is refreshed in place, not rebuilt.
        if (Devices.GetByIdOrNull(row.Id) is { } device)
            device.UpdateFromModel(row);
        else
        {
            var created = CreateDevice(row);
            // Adding raises CollectionChanged, so the driver's events are wired before Enable is
            // started below.
            Devices.Add(created);
            // The cascade's devices load after it is enabled, and more can be added later.
            if (_enabled)
                created.Enable().FireAndForgetSafeAsync(this);
        }
    }

    private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems and OldItems are null for changes that carry no items of that kind, so an empty
        // array is used instead.
        foreach (VwDeviceDriver device in e.NewItems ?? Array.Empty<VwDeviceDriver>())
        {
            ((IWithRoutingFeedback)device).Feedback += OnFeedback;
            device.FailedToConnect += OnFailedToConnect;
        }
        foreach (VwDeviceDriver device in e.OldItems ?? Array.Empty<VwDeviceDriver>())
        {
            ((IWithRoutingFeedback)device).Feedback -= OnFeedback;
            device.FailedToConnect -= OnFailedToConnect;
            device.Disable().FireAndForgetSafeAsync(this);
        }
        // These values are computed from the collection, so they are announced again after any
        // change to it.
        OnPropertyChanged(nameof(Sources));
        OnPropertyChanged(nameof(Destinations));
        OnPropertyChanged(nameof(Online));
    }

    /// <summary>
    /// A device's state is the cascade's: its changes are passed on under the same names.
    /// </summary>
    private void Devices_ItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When a driver raises Online, the cascade raises Online, and the value is computed again
        // across all drivers; other property names are dropped.
        if (e.PropertyName is nameof(Online) or nameof(Enabled) or nameof(SyncState) or nameof(Sources) or nameof(Destinations))
            OnPropertyChanged(e.PropertyName);
    }

    private void OnFeedback(MatrixMixerRouteEventArgs args) => Feedback?.Invoke(args);

    private void OnFailedToConnect(Exception ex) => FailedToConnect?.Invoke(ex);

    /// <summary>
    /// Finds the driver whose Id equals the connector's GroupId; every per-destination command goes
    /// through this lookup.
    /// </summary>
    private VwDeviceDriver OwnerOf(VwConnector connector) => Devices.GetById(connector.GroupId);

    /// <summary>
    /// The devices placed in the wall (its VwParameters rows).
    /// </summary>
    private async Task<VwDeviceDriver[]> DevicesOf(VwGroups videowall)
    {
        // The DestinationId of each parameter row of this wall is the id of a driver placed in it.
        var ids = await _paramsData.GetItems(x => x.VideowallId == videowall.Id).Select(x => x.DestinationId).ToListAsync().ConfigureAwait(false);
        // Ids with no loaded driver are ignored, and drivers without a parameter row get no wall
        // commands.
        return Devices.Where(d => ids.Contains(d.Id)).ToArray();
    }

    public Task Route(eSignalType type, VwConnector source, VwConnector destination) =>
        OwnerOf(destination).Route(type, source, destination);

    /// <summary>
    /// Destinations are split by owning driver, and each driver gets one call: if d1 and d2 are on
    /// X and d3 is on Y, X routes [d1, d2] and Y routes [d3], at the same time. With no
    /// destinations, the task completes at once.
    /// </summary>
    public Task Route(eSignalType type, VwConnector source, params VwConnector[] destinations) =>
        Task.WhenAll(destinations.GroupBy(OwnerOf).Select(g => g.Key.Route(type, source, g.ToArray())));

    public async Task Route(eSignalType[] type, IConnectorBase source, VwGroups videowall) =>
        await Task.WhenAll((await DevicesOf(videowall).ConfigureAwait(false)).Select(d => d.Route(type, source, videowall)));

    /// <summary>
    /// The preset's enabled pairs: connector to connector, and connector to wall.
    /// </summary>
    public async Task Route(VwRoutingPreset preset)
    {
        var tasks = new List<Task>();
        // Each enabled connector pair of the preset is routed as AV, and its task starts while
        // later pairs are still being read.
        await foreach (var pair in _presetPairs.GetItems(x => x.PresetId == preset.Id && x.Enabled))
            tasks.Add(Route(eSignalType.AV, Sources.GetById(pair.SourceId), Destinations.GetById(pair.DestinationId)));
        // Enabled wall pairs use the wall route above, which makes one call per driver placed in
        // the wall.
        await foreach (var pair in _vwPresetPairs.GetItems(x => x.PresetId == preset.Id && x.Enabled))
            tasks.Add(Route([eSignalType.AV], Sources.GetById(pair.SourceId), WallDeviceGroups.GetById(pair.DestinationId)));
        // Awaiting WhenAll waits for every route to finish, then rethrows the first failure, if
        // there is one.
        await Task.WhenAll(tasks);
    }

    public Task<bool> EnableVideoWall(VwConnector destination, VwParameters parameters, CancellationToken ct = default) =>
        OwnerOf(destination).EnableVideoWall(destination, parameters, ct);

    public Task<bool> DisableVideoWall(VwConnector destination, CancellationToken ct = default) =>
        OwnerOf(destination).DisableVideoWall(destination, ct);

    /// <summary>
    /// True only when every driver in the wall reports true; a wall with no placed drivers gives
    /// true, since All over nothing is true.
    /// </summary>
    public async Task<bool> DisableVideoWall(VwGroups videowall, CancellationToken ct = default) =>
        (await Task.WhenAll((await DevicesOf(videowall).ConfigureAwait(false)).Select(d => d.DisableVideoWall(videowall, ct)))).All(x => x);

    public Task SetSync(bool state) => Task.WhenAll(Devices.OfType<IWithSyncHandler>().Select(d => d.SetSync(state)));

    public Task Enable(CancellationToken ct = default)
    {
        // Set before enabling, so drivers built from later rows are enabled as they are added.
        _enabled = true;
        return Task.WhenAll(Devices.Select(d => d.Enable(ct)));
    }

    public Task Disable()
    {
        // Cleared first, so drivers added after this call stay disabled.
        _enabled = false;
        return Task.WhenAll(Devices.Select(d => d.Disable()));
    }

    public Task Poll() => Task.WhenAll(Devices.Select(d => d.Poll()));

    public void HandleError(Exception ex) => _logger.LogError(ex, "{Cascade}", Name);

    public bool Equals(IVideoWallDevice<VwCascade, VwConnector, VwConnector, VwGroups, VwParameters, VwRoutingPreset>? other) =>
        other is not null && Id == other.Id;
}
