using SolbeZo.Abstractions;
using Microsoft.Datasync.Client.Offline;
using System.Net;

namespace SolbeZo.Devices.VideoWall;

/// <summary>
/// Sends video wall commands to one endpoint.
/// </summary>
internal interface IVideowallCommander<T, TReq, TResp, S, D, VW, P> : ICommanderBase<T, TReq, TResp>
    where T: IRequestContainerBase<TReq, TResp>
    where S: IConnector
    where D: IConnector
    where VW: IVwGroup
    where P : IVideoWallDestinationParameters
{
    IPEndPoint Endpoint { get; }
    /// <summary>
    /// Rate at which queued requests are sent.
    /// </summary>
    int QueueRate { get; }
    /// <summary>
    /// Builds the request that routes the source to the destination.
    /// </summary>
    T Route(S source, D destination);
    /// <summary>
    /// Builds the request that routes the source to this device's place in a wall.
    /// </summary>
    T Route(IConnectorBase source, P destination);
}
