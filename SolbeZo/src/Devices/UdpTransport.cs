/*
 * Sends byte-array requests to one host over a connected UDP socket and hands every received
 * datagram to the ParseResponse callback. Enable resolves the host, builds the socket and starts
 * two loops that are not awaited: Receive polls the socket, and ProcessQueue sends the head of
 * SendQueue once per queueRate milliseconds while the socket reports connected. Disable clears
 * Enabled, cancels the queue token and closes the socket, which ends both loops. The connect and
 * disconnect semaphores keep a rebuild and a teardown from running at once, and socket errors
 * raise FailedToConnect.
 */
using System.Net;
using System.Net.Sockets;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices;

internal class UdpTransport : ObservableObject, ITransport<GenericRequestContainer<byte[], byte[]>, byte[], byte[]>, IAsyncDisposable, IErrorHandler
{
    /// <summary>
    /// Replaced on each rebuild in Enable and set to null by Disable; the Receive loop ends once it
    /// is null.
    /// </summary>
    private UdpClient _socket;
    private EndPoint epFrom = new IPEndPoint(IPAddress.Any, 0);
    /// <summary>
    /// Both events are reset while a send or receive pass runs and set when it ends, so Disable can
    /// wait for the pass to finish.
    /// </summary>
    private readonly ManualResetEvent sendDone = new ManualResetEvent(false);
    private readonly ManualResetEvent receiveDone = new ManualResetEvent(false);
    private const int bufSize = 8192;
    private ushort failedCount;
    private readonly SemaphoreSlim connectSemaphore = new SemaphoreSlim(1);
    private readonly SemaphoreSlim disconnectSemaphore = new SemaphoreSlim(1);
    /// <summary>
    /// Milliseconds between queue passes, so with the default at most one request goes out every
    /// 500 ms.
    /// </summary>
    private readonly ushort queueRate;
    /// <summary>
    /// Lets only one ProcessQueue loop run; a loop started by a later rebuild waits here until the
    /// earlier one releases it.
    /// </summary>
    private SemaphoreSlim queueIsRunning = new(1, 1);
    private bool enabled;
    private bool online;
    private readonly string _hostname;
    private readonly ushort _port;

    /// <summary>
    /// Callers fill this from other threads, so they should lock on the queue as ProcessQueue does.
    /// </summary>
    public Queue<GenericRequestContainer<byte[], byte[]>> SendQueue { get; } = new();
    public ParseResponse ParseResponse { get; }
    /// <summary>
    /// A new source is made on each rebuild; its token also cancels the DNS lookup in Enable.
    /// </summary>
    private CancellationTokenSource queueCts;

    public bool Enabled 
    { 
        get => enabled; 
        set => SetProperty(ref enabled, value); 
    }
    /// <summary>
    /// Refreshed by ProcessQueue on each pass from the socket's Connected flag, not by Enable.
    /// </summary>
    public bool Online
    {
        get => online;
        set => SetProperty(ref online, value);
    }

    private readonly ILogger _logger;

    public UdpTransport(string hostname, ushort port, ParseResponse parseResponse, ILogger logger, ushort queueRate = 500)
    {
        // A null logger fails construction with an ArgumentException.
        _logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
        _hostname = hostname;
        _port = port;
        ParseResponse = parseResponse;
        this.queueRate = queueRate;
    }

    public ValueTask DisposeAsync() => new(Disable());

    public async Task Enable()
    {
        // Enabled alone is not enough: until ProcessQueue has set Online, another call rebuilds
        // the socket again.
        if (Enabled && Online) return;
        var rebuilding = false;
        try
        {
            // Only a caller that takes the free connect semaphore at once rebuilds the socket; a
            // concurrent caller just waits for it and returns without reconnecting.
            if (connectSemaphore.Wait(0))
            {
                // Waits for a running Disable to finish before the old socket is torn down.
                await disconnectSemaphore.WaitAsync();
                rebuilding = true;
                if (_socket is not null)
                {
                    _socket.Close();
                    _socket.Dispose();
                    _socket = null;
                }
                queueCts = new();
                // Uses the first address the lookup returns; a lookup that returns none throws
                // from First.
                var ep = new IPEndPoint((await Dns.GetHostAddressesAsync(_hostname, queueCts.Token)).First(),
                    _port);

                _socket = new UdpClient();
                // Connecting fixes the default remote end, so SendAsync needs no endpoint and only
                // datagrams from that host are received.
                _socket.Connect(ep);

                // Set before the loops start, because both exit as soon as they see Enabled false.
                Enabled = true;
                Receive().FireAndForgetOnNewThreadSafeAsync(this);
                ProcessQueue(queueCts.Token).FireAndForgetOnNewThreadSafeAsync(this);
            }
            else
            {
                await connectSemaphore.WaitAsync();
            }
        }
        finally
        {
            // Release only when held, so the count never rises above one; the disconnect semaphore
            // only by the caller that took it, not while Disable holds it.
            if (connectSemaphore.CurrentCount == 0) connectSemaphore.Release();
            if (rebuilding && disconnectSemaphore.CurrentCount == 0) disconnectSemaphore.Release();
        }
    }

    public async Task Disable()
    {
        // A Disable that arrives while another Disable or an Enable rebuild holds the semaphore
        // returns without disabling anything.
        if (disconnectSemaphore.CurrentCount <= 0) return;
        await disconnectSemaphore.WaitAsync();
        Enabled = false;
        try
        {
            // Waits at most 100 ms for each in-flight pass, then proceeds whether or not it
            // finished.
            sendDone.WaitOne(100);
            receiveDone.WaitOne(100);

            queueCts?.Cancel();
            _socket?.Close();
            _socket = null;
        }
        catch (SocketException)
        {
            // ignore SocketExceptions
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }
        finally
        {
            if (disconnectSemaphore.CurrentCount == 0) disconnectSemaphore.Release();
        }
    }

    public event EventHandler<Exception> FailedToConnect;

    /// <summary>
    /// Calls Enable first, so a send on a disabled transport reconnects; exceptions other than
    /// SocketException reach the caller.
    /// </summary>
    public async Task SendRequest(GenericRequestContainer<byte[], byte[]> data)
    {
        try
        {
            await Enable();
            sendDone.Reset();

            await _socket.SendAsync(data.Request, data.Request.Length);
        }
        catch (SocketException ex)
        {
            // The name did not resolve, or the host refused the datagram.
            _logger.LogDebug(ex, "Failed sending request");
            OnFailedToConnect(ex);
        }
        finally
        {
            sendDone.Set();
        }
    }

    private async Task Receive()
    {
        do
        {
            try
            {
                receiveDone.Reset();

                // Receiving only when data is waiting keeps the loop from blocking in a receive,
                // so it checks Enabled again at least every 50 ms.
                if (_socket?.Available > 0)
                {
                    var result = await _socket.ReceiveAsync();
                    ParseResponse(result.Buffer);
                }
                else
                {
                    await Task.Delay(50);
                }
            }
            catch (ObjectDisposedException)
            {
                // Goes on to the loop condition, which ends the loop once Disable has set the
                // socket to null.
                continue;
            }
            catch (SocketException ex)
            {
                // On a connected socket this is the host's refusal of an earlier datagram: nothing
                // listens on the device's port.
                _logger.LogDebug(ex.Message);
                OnFailedToConnect(ex);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
            }
            finally
            {
                receiveDone.Set();
            }

        } while (Enabled && _socket is not null);
    }

    private async Task ProcessQueue(CancellationToken token)
    {
        await queueIsRunning.WaitAsync(token);
        try
        {
            do
            {
                Online = _socket?.Client.Connected ?? false;

                // With nothing queued or the socket not connected, the pass only waits queueRate.
                if (SendQueue.Any() && Online)
                {
                    bool clearQueue = false;
                    try
                    {
                        // Peek then Dequeue in finally, so a failed request is dropped rather than
                        // retried. The queue is locked wherever it is used here, as callers may
                        // fill it from other threads.
                        GenericRequestContainer<byte[], byte[]> request;
                        lock (SendQueue) request = SendQueue.Peek();
                        await SendRequest(request);
                    }
                    catch (Exception ex)
                    {
                        failedCount++;
                        
                        _logger.LogDebug(ex.Message);
                    }
                    finally
                    {
                        lock (SendQueue)
                            if (SendQueue.Any()) SendQueue.Dequeue();

                        if(clearQueue) failedCount = 0;
                    }
                }
                // Cancellation makes this throw TaskCanceledException, handled below.
                await Task.Delay(queueRate, token);
            } while (!token.IsCancellationRequested && Enabled);
        }
        catch (TaskCanceledException)
        {
            // ignore tce's
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex.Message);
            // Other errors are logged and rethrown to whoever observes the loop's task.
            throw;
        }
        finally
        {
            // The queue is emptied only when the loop ended because the transport was disabled,
            // also when Disable's cancellation ended the delay.
            if (!Enabled)
                lock (SendQueue) SendQueue.Clear();
            if (queueIsRunning.CurrentCount == 0) queueIsRunning.Release();
        }
    }

    /// <summary>
    /// Raised synchronously on the thread of the send or receive loop that caught the error.
    /// </summary>
    protected virtual void OnFailedToConnect(Exception ex) => FailedToConnect?.Invoke(this, ex);

    public void Debug(string msg) => _logger.LogDebug(msg);

    /// <summary>
    /// Together with Debug this is the IErrorHandler side, sending both to the logger.
    /// </summary>
    public void HandleError(Exception ex) => _logger.LogError(ex, "Transport level error!");
}
