using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Ioc;

namespace SolbeZo.ViewModel.VideoWall.Settings;

internal sealed partial class Connectors : EditConnectorsViewModel<VwConnector, ConnectorEditorViewModel<VwConnector>>, IWithMirrorModes, IWithRotation
{
    /// <summary>
    /// Only devices whose CascadeId equals this view model's Id are read, so connectors outside
    /// this cascade are never listed.
    /// </summary>
    private readonly ICloudTable<VwDevice> _devices;
    private readonly IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> _df;

    public Connectors(ILogger<EditConnectorsViewModel<VwConnector, ConnectorEditorViewModel<VwConnector>>> logger, ICloudTable<VwDevice> devices, ICloudTable<VwConnector> cp, IContainerProvider containerProvider, IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> df) : base(logger, cp, containerProvider)
    {
        Guard.IsNotNull(devices);
        _devices = devices;
        _df = df;
    }

    /// <summary>
    /// Connectors are found in two steps: the cascade's device ids first, then each device's
    /// connectors of this Type. A cascade with no devices gives an empty list.
    /// </summary>
    internal override IAsyncEnumerable<VwConnector> GetConnectors() => _devices
        .GetItems(x => x.CascadeId == this.Id)
        .Select(x => x.Id).SelectMany(x => configProvider.GetItems(c =>
        {
            return c.GroupId == x && c.Type == this.Type;
        }));

    public IList<PickerOption<eMirrorModes>> MirrorModes => eMirroModesHelpers.MirrorModes.Value;

    [RelayCommand]
    internal async Task SetMirrorMode(VwConnectorAction<eMirrorModes> c)
    {
        var device = GetMirrorHandler(c.connector);
        // A connector whose device is not running (no handler), or with no entry in MirrorState,
        // is skipped, and so is one already in the requested mode, so no command is sent for any.
        if (device is not null && device.MirrorState.TryGetValue(c.connector.Number, out var mirrorMode) && mirrorMode != c.arg)
        {
            await device.SetMirror(c.connector.Number, c.arg);
        }
    }

    /// <summary>
    /// Looks up the live device whose Id matches the connector's GroupId. The result is null when
    /// no device matches or the device does not implement IOutputsMirror.
    /// </summary>
    IOutputsMirror GetMirrorHandler(VwConnector c) => _df.Devices.SelectMany(x => x.Devices).FirstOrDefault(d => d.Id == c.GroupId) as IOutputsMirror;

    public IList<PickerOption<eRotationState>> RotationModes => eRotationModesHelpers.RotationModes.Value;

    IOutputsRotations GetRotationHandler(VwConnector c) => _df.Devices.SelectMany(x => x.Devices).FirstOrDefault(d => d.Id == c.GroupId) as IOutputsRotations;

    [RelayCommand]
    internal async Task SetRotationMode(VwConnectorAction<eRotationState> c)
    {
        var device = GetRotationHandler(c.connector);
        // Mirrors SetMirrorMode: a rotation is sent only when the connector's device is running and
        // has a known state that differs from the requested one.
        if (device is not null && device.RotationState.TryGetValue(c.connector.Number, out var state) && state != c.arg)
        {
            await device.SetRotation(c.connector.Number, c.arg);
        }
    }
}
