using SolbeZo.Abstractions;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;

namespace SolbeZo.Devices.VideoWall
{
    /// <summary>
    /// Binds the transport layer to TcpTransport with raw byte arrays for both request and
    /// response, so subclasses supply only the device data, group, parameter, preset and commander
    /// types.
    /// </summary>
    internal abstract class GenericTcpVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset, TCommander> : GenericTransportVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset, GenericRequestContainer<byte[], byte[]>, byte[], byte[], TcpTransport, TCommander> where TData : IAlbetixDevice<eDeviceModels> where TConnectorData : IConnector where TVwDest : IVwGroup where TVwParams : IVideoWallDestinationParameters where TPreset : IGenericVwPresetData where TCommander : IVideowallCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[], TConnectorData, TConnectorData, TVwDest, TVwParams>
    {
        /// <summary>
        /// Typed alias over the inherited transport field, so TCP subclasses can use the concrete
        /// transport members without casting.
        /// </summary>
        protected TcpTransport _transport => doc;
    }
}
