/*
 * Base for matrix mixers controlled over HTTP. It builds an HttpTransport from the commander's
 * queue rate and connection limit, then passes the transport, commander and data to the generic
 * base.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using SolbeZo.Transports;
using Microsoft.Extensions.Logging;

using System.Net.Http;
using SolbeZo.Transports;

namespace SolbeZo.Devices.MatrixMixers;

abstract class GenericHttpMatrixMixer : GenericMatrixMixer<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage>
{
    HttpTransport _transport => (HttpTransport)base._transport;

    public GenericHttpMatrixMixer(IHttpServiceBuilder httpServiceBuilder, IGenericMatrixMixerCommander<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage> commander, MatrixMixer data, IConfigProvider configProvider, ILogger logger) : base(new HttpTransport(httpServiceBuilder, logger, commander.QueueRate, commander.MaxConnections), commander, data, configProvider, logger)
    {
        // Successful exchanges on the transport are wired to OnCommunicationSucceed.
        _transport.CommunicationSucceed += OnCommunicationSucceed;
    }
}
