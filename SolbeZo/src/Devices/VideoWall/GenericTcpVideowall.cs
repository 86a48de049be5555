/*
 * Specializes the transport-backed video wall to raw byte-array requests and replies sent over
 * TCP. The constructor builds one TcpTransport from the commander's endpoint, reply parser and
 * queue rate, and hands it to the base along with the commander and the destination table.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices.VideoWall
{
    internal abstract class GenericTcpVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset, TCommander> : GenericTransportVideowall<TData, TConnectorData, TVwDest, TVwParams, TPreset, GenericRequestContainer<byte[], byte[]>, byte[], byte[], TcpTransport, TCommander> where TData : IAlbetixDevice<eDeviceModels> where TConnectorData : IConnector where TVwDest : IVwGroup where TVwParams : IVideoWallDestinationParameters where TPreset : IGenericVwPresetData where TCommander : IVideowallCommander<GenericRequestContainer<byte[], byte[]>, byte[], byte[], TConnectorData, TConnectorData, TVwDest, TVwParams>
    {
        /// <summary>
        /// The transport reaches the commander's endpoint at its queue rate and hands replies to it.
        /// </summary>
        protected GenericTcpVideowall(TCommander commander, ICloudTable<TVwParams> destinationParameters, ILogger logger)
            : base(new TcpTransport(commander.Endpoint, commander.ParseResponse, logger, commander.QueueRate), commander, destinationParameters)
        {
        }

        /// <summary>
        /// Gives subclasses the base's transport already typed as TcpTransport, so they need no
        /// cast for TCP-only calls.
        /// </summary>
        protected TcpTransport _transport => transport;
    }
}
