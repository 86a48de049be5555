using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Transports;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Base for switchers driven over one TCP connection to the stored address and port: the commander
/// builds the byte requests, the transport writes them one per queue tick and hands whatever it
/// reads to the commander.
/// </summary>
internal abstract class GenericTcpMatrixMixer : GenericMatrixMixer<GenericRequestContainer<byte[], byte[]>, byte[], byte[]>
{
    protected GenericTcpCommander _commander => (GenericTcpCommander)base._commander;

    /// <summary>
    /// The transport writes at the commander's queue rate; any data read from the device counts as
    /// an answer.
    /// </summary>
    protected GenericTcpMatrixMixer(GenericTcpCommander commander, MatrixMixer data, IConfigProvider configProvider, ILogger logger)
        : base(new TcpTransport(Endpoint(data), commander.ParseResponse, logger, commander.QueueRate), commander, data, configProvider, logger)
    {
        ((TcpTransport)_transport).CommunicationSucceed += OnCommunicationSucceed;
    }

    /// <summary>
    /// The transport takes an address, so a host name is looked up here, once. A host that cannot
    /// be resolved gets an address no connection reaches, so the device goes offline as an
    /// unreachable one does.
    /// </summary>
    private static IPEndPoint Endpoint(MatrixMixer data)
    {
        if (!IPAddress.TryParse(data.Hostname, out var address))
        {
            try
            {
                address = string.IsNullOrWhiteSpace(data.Hostname)
                    ? IPAddress.None
                    : Dns.GetHostAddresses(data.Hostname).FirstOrDefault() ?? IPAddress.None;
            }
            catch (SocketException)
            {
                address = IPAddress.None;
            }
        }
        return new IPEndPoint(address, data.Port);
    }
}
