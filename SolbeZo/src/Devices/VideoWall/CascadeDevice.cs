using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.Devices.VideoWall;

/// <summary>
/// One device of a video-wall cascade (a VwDevice row) over TCP to its address. Its inputs and
/// outputs are the device's VwConnector rows; routes, its place in a wall, sync, edge, mirror and
/// rotation go out as the commander's requests; its state (and so SyncState, MirrorState,
/// RotationState, X and Y) is what its polls report, and its routes come back as routing feedback.
/// It is Online from its first answer until its connection fails.
/// </summary>
internal sealed class CascadeDevice : GenericTcpVideowall<VwDevice, VwConnector, VwGroups, VwParameters, VwRoutingPreset, CascadeCommander>,
    IEdgeControl, IOutputsMirror, IOutputsRotations, IWithSyncHandler
{
    private readonly ICloudTable<VwConnector> _connectors;
    private VwDevice _data;
    private VwConnector[] _own = [];
    private bool _online;

    public CascadeDevice(VwDevice data, IConfigProvider cp, ILogger logger)
        : base(new CascadeCommander(data), cp.GetTable<VwParameters>(), logger)
    {
        _logger = logger;
        _connectors = cp.GetTable<VwConnector>();
        // Connectors stored or changed while the device runs (a new device's defaults are stored
        // after it) show up in Sources and Destinations.
        _connectors.ItemUpdated += c => ConnectorChanged(c, false);
        _connectors.ItemRemoved += c => ConnectorChanged(c, true);
        _transport.CommunicationSucceed += () => SetOnline(true);
        _transport.FailedToConnect += (_, _) => SetOnline(false);
        _commander.Answered += OnAnswered;
        UpdateFromModel(data);
    }

    protected override ILogger _logger { get; }
    public override string Id => _data.Id;
    public override eDeviceModels Model => _data.DeviceModel;
    public override string Name => _data.Name;
    public override VwDevice Data => _data;
    public override bool Authorized => _data.Authorized;
    public override bool HasOnlineProperty => true;
    public override bool Online => _online;
    public override IEnumerable<VwConnector> Sources => _own.Where(c => c.Type == eNodeType.In);
    public override IEnumerable<VwConnector> Destinations => _own.Where(c => c.Type == eNodeType.Out);

    /// <summary>The cascade keeps the walls (AVideoWallDevices.WallDeviceGroups); a device has none of its own.</summary>
    public override IList<VwGroups> WallDeviceGroups { get; } = new List<VwGroups>();

    public override IReadOnlyDictionary<VwConnector, VwConnector> RoutingState =>
        _commander.Routes.Where(r => Destinations.Any(d => d.Number == r.Key) && Sources.Any(s => s.Number == r.Value))
            .ToDictionary(r => Destinations.First(d => d.Number == r.Key), r => Sources.First(s => s.Number == r.Value));

    public override void UpdateFromModel(VwDevice data)
    {
        _data = data;
        OnPropertyChanged(nameof(Name));
        LoadConnectors().FireAndForgetSafeAsync(this);
    }

    private async Task LoadConnectors() => SetConnectors(await _connectors.GetItems(c => c.GroupId == Id).ToArrayAsync().ConfigureAwait(false));

    private void ConnectorChanged(VwConnector connector, bool removed)
    {
        var ours = !removed && connector.GroupId == Id;
        if (ours || _own.Any(c => c.Id == connector.Id))
            SetConnectors(_own.Where(c => c.Id != connector.Id).Concat(ours ? [connector] : []));
    }

    private void SetConnectors(IEnumerable<VwConnector> connectors)
    {
        _own = connectors.ToArray();
        OnPropertyChanged(nameof(Sources));
        OnPropertyChanged(nameof(Destinations));
    }

    private void SetOnline(bool online) => SetProperty(ref _online, online, nameof(Online));

    /// <summary>Each reported route is passed on as feedback; the sync state and the place may have changed.</summary>
    private void OnAnswered()
    {
        foreach (var (output, input) in _commander.Routes)
            InvokeFeedback(new MatrixMixerRouteEventArgs(Id, input, output, eSignalType.Video));
        OnPropertyChanged(nameof(SyncState));
        OnPropertyChanged(nameof(Place));
    }

    /// <summary>The device's place in a wall (an eVwMode), 0 when it is in none.</summary>
    public int Place => _commander.Place;

    public override Task Route(eSignalType type, VwConnector source, VwConnector destination) => Route(type, source, [destination]);

    /// <summary>The cascade routes a preset's pairs itself (AVideoWallDevices.Route(VwRoutingPreset)).</summary>
    public override Task Route(VwRoutingPreset preset) => throw new NotSupportedException();

    public override Task<bool> EnableVideoWall(VwConnector destination, VwParameters parameters, CancellationToken ct = default) => SetPlace(parameters.Mode);

    /// <summary>The device leaves its wall place, so its outputs can be routed one by one.</summary>
    public override Task<bool> DisableVideoWall(VwConnector destination, CancellationToken ct = default) => SetPlace(0);

    public override Task<bool> DisableVideoWall(VwGroups destination, CancellationToken ct = default) => SetPlace(0);

    private async Task<bool> SetPlace(int place)
    {
        await _transport.SendRequest(_commander.Mode(place));
        return true;
    }

    public int X => _commander.X;
    public int Y => _commander.Y;

    public Task SetEdge(int x, int y) => _transport.SendRequest(_commander.Edge(x, y));

    public IReadOnlyDictionary<int, eMirrorModes> MirrorState => _commander.Mirrors;

    public Task SetMirror(int number, eMirrorModes rotation) => _transport.SendRequest(_commander.Mirror(number, rotation));

    public IReadOnlyDictionary<int, eRotationState> RotationState => _commander.Rotations;

    public Task SetRotation(int number, eRotationState rotation) => _transport.SendRequest(_commander.Rotation(number, rotation));

    public bool SyncState => _commander.Sync;

    public Task SetSync(bool state) => _transport.SendRequest(_commander.SetSync(state));
}
