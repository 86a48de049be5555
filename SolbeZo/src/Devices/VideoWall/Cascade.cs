using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using VwDeviceDriver = SolbeZo.Abstractions.IVideoWallDevice<SolbeZo.Data.VideoWall.VwDevice, SolbeZo.Data.VideoWall.VwConnector,
    SolbeZo.Data.VideoWall.VwConnector, SolbeZo.Data.VideoWall.VwGroups, SolbeZo.Data.VideoWall.VwParameters, SolbeZo.Data.VideoWall.VwRoutingPreset>;

namespace SolbeZo.Devices.VideoWall;

/// <summary>
/// The cascade of both cascade models (2x2 and 3x3): they differ only in their connector counts and
/// wall modes, which are stored, so each device of either is a <see cref="CascadeDevice"/>.
/// </summary>
[SupportedDevice(eDeviceModels.ChromeCascader2x2, eDeviceModels.ChromeCascader3x3)]
internal sealed class Cascade : AVideoWallDevices
{
    public Cascade(ILoggerFactory loggerFactory, IConfigProvider cp, VwCascade data) : base(loggerFactory, cp, data)
    {
    }

    protected override VwDeviceDriver CreateDevice(VwDevice data) =>
        new CascadeDevice(data, ConfigProvider, LoggerFactory.CreateLogger<CascadeDevice>());
}
