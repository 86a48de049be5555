using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Text;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices.AST;

/// <summary>
/// Provides device discovery and network enumeration operations.
/// This service is primarily designed to support dynamic device registration
/// within the SolbeZo ecosystem.
/// </summary>
/// <param name="logger">
/// The logger instance used to record discovery events, warnings, and failures.
/// </param>
/// <remarks>
/// The <see cref="Discovery"/> class encapsulates user-initiated network scanning
/// and device enumeration logic, ensuring consistent and traceable behavior.
/// All discovery operations should be routed through this service to maintain
/// architectural integrity and separation of concerns.
/// </remarks>
internal class Discovery(ILogger<Discovery> logger) : IDiscoveryService
{
    readonly ILogger<Discovery> _logger = logger;
    /// <summary>
    /// Static, so every Discovery instance shares one receive socket bound to port 3334.
    /// </summary>
    static UdpClient rx;
    static IPAddress txip => IPAddress.Parse(DiscoverySettings.Group);
    static IPEndPoint txEndpoint => new IPEndPoint(txip, DiscoverySettings.SendPort);
    static IPEndPoint rxEndpoint => new IPEndPoint(IPAddress.Any, DiscoverySettings.ReceivePort);
    ManualResetEvent receiveDone = new ManualResetEvent(false);
    /// <summary>
    /// Static, so subscribers on any instance see addresses found by every instance.
    /// </summary>
    static Subject<IPAddress> ipSpotted = new();

    /// <summary>
    /// Represents an observable sequence that emits IP addresses discovered during a subscription lifecycle.
    /// </summary>
    /// <remarks>Subscribers receive notifications for each IP address found. The sequence may emit zero or more
    /// values before completing or faulting. Consumers should handle exceptions and resource cleanup according to their
    /// subscription logic. This property is suitable for scenarios such as network device discovery or real-time IP
    /// monitoring.</remarks>
    public IObservable<IPAddress> IpFound => ipSpotted;
    void ipFound(IPAddress ip)
    {
        ipSpotted.OnNext(ip);
    }
    private void InitializeRx()
    {
        // Disposing the previous socket frees port 3334 so it can be bound again. Any Receive loop
        // still running on the old socket then faults and logs an error.
        if (rx != null) rx.Dispose();
        rx = new UdpClient(rxEndpoint);
    }
    public async Task Discover(CancellationToken cancellationToken)
    {
        // The receiver must be bound before the probe is sent, or early replies are lost.
        InitializeRx();
        UdpClient tx = new();
        try
        {
            // Only a multicast group (224.0.0.0/4) can be joined; a unicast address is sent to as is.
            if (txip.GetAddressBytes()[0] >> 4 == 14)
                tx.JoinMulticastGroup(txip);
            // Sends an all-zero 8-byte probe to the multicast group on port 3333. Devices reply to
            // port 3334.
            await tx.SendAsync(new Byte[8], 8, txEndpoint).ConfigureAwait(false);
            await Receive(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // tx is disposed only after Receive returns, which is when cancellation is requested.
            tx?.Dispose();
        }
    }
    async Task Receive(CancellationToken cancellationToken)
    {
        // Lets a cancellation token end the WhenAny wait, because ReceiveAsync here takes no
        // token.
        TaskCompletionSource<UdpReceiveResult> cancelled = new();
        // The registration is disposed when this method returns, so it does not stay attached to
        // the token.
        using var registration = cancellationToken.Register(() => { cancelled.TrySetCanceled(); });
        try
        {
            receiveDone.Reset();
            do
            {
                Task<UdpReceiveResult> rxTask = rx.ReceiveAsync();
                // On cancellation the pending rxTask is abandoned rather than awaited.
                var task = await Task.WhenAny(rxTask, cancelled.Task);

                if (task.IsCanceled)
                {
                    return;
                }
                // A faulted receive throws here and ends the loop through the catch below.
                var result = task.Result;
                _logger.LogDebug("AST Discovery RX: {0}:{1} {2}", result.RemoteEndPoint.Address, result.RemoteEndPoint.Port, Encoding.ASCII.GetString(result.Buffer));
                // Only the sender address is reported. The payload is logged but not parsed. One
                // device may be reported many times.
                ipFound(result.RemoteEndPoint.Address);
            }
            while (!cancellationToken.IsCancellationRequested);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during receive");
        }
        finally
        {
            // Signals completion whether the loop ended by cancellation or by error.
            receiveDone.Set();
        }
    }
}
