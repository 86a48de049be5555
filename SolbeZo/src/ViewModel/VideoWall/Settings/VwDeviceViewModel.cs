using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace SolbeZo.ViewModel.VideoWall.Settings;

/// <summary>
/// One device of the cascade on the connection page. Name, address and port write through to the
/// device row; the edge is set on the running device, which only a stored device has.
/// </summary>
public partial class VwDeviceViewModel : ObservableObject, IWithId, IEquatable<VwDeviceViewModel>
{
    private readonly VwDevice _data;
    private readonly ILogger _logger;
    private readonly IEdgeControl? _edge;
    [ObservableProperty] private int edgeX;
    [ObservableProperty] private int edgeY;

    internal VwDeviceViewModel(VwDevice data, bool isEdit, ILogger logger, IEdgeControl? edge = null)
    {
        _data = data;
        _logger = logger;
        // A new device has no driver yet, so its edge cannot be set.
        _edge = isEdit ? edge : null;
        edgeX = _edge?.X ?? 0;
        edgeY = _edge?.Y ?? 0;
    }

    public string Id => _data.Id;

    public string Name
    {
        get => _data.Name;
        set => SetProperty(_data.Name, value, _data, (d, v) => d.Name = v);
    }

    public string Hostname
    {
        get => _data.Hostname;
        set => SetProperty(_data.Hostname, value, _data, (d, v) => d.Hostname = v);
    }

    public ushort Port
    {
        get => _data.Port;
        set => SetProperty(_data.Port, value, _data, (d, v) => d.Port = v);
    }

    public bool HasEdgeControl => _edge is not null;

    public Task SetEdge(int x, int y)
    {
        EdgeX = x;
        EdgeY = y;
        _logger.LogDebug("Edge of {Device}: {X}, {Y}", Name, x, y);
        return _edge?.SetEdge(x, y) ?? Task.CompletedTask;
    }

    /// <summary>
    /// A device needs a name and an address to be saved.
    /// </summary>
    public bool CanSave() => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Hostname) && Port > 0;

    /// <summary>
    /// The device row as edited, belonging to the given cascade and of its model.
    /// </summary>
    public VwDevice ToData(eDeviceModels model, string cascadeId)
    {
        _data.DeviceModel = model;
        _data.CascadeId = cascadeId;
        return _data;
    }

    public bool Equals(VwDeviceViewModel? other) => other is not null && Id == other.Id;
}
