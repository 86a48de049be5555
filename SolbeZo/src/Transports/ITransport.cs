/*
 * Transport contract for a request container T. It enables and disables the link, sends and queues
 * requests, and parses raw byte responses. It reports connection failures and is disposed
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolbeZo.Transports;

interface ITransport<T, Req, Resp> : IAsyncDisposable
    where T : GenericRequestContainer<Req, Resp>
{
    Task Enable();
    Task Disable();
    Task SendRequest(T request);
    ParseResponse ParseResponse { get; }
    event EventHandler<Exception> FailedToConnect;
    Queue<T> SendQueue { get; }
}
