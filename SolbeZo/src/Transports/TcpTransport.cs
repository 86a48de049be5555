/*
 * Keeps one TCP connection to a fixed endpoint and exchanges raw byte payloads over it. Enable
 * connects with a five-second limit, then starts two background loops on the new stream:
 * ProcessQueue writes queued payloads, and Receive polls for incoming bytes and passes each batch
 * to the ParseResponse callback given at construction. Writes and replies are not paired; replies
 * reach callers only through that callback. Connect failures raise FailedToConnect and clear
 * Online, which lets the next SendRequest reconnect. Disable clears the flags, cancels the writer,
 * waits briefly for the reader and closes the connection.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Diagnostics;

using SolbeZo.Extensions;

using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Net;
using SolbeZo.Abstractions;

namespace SolbeZo.Transports;

internal class TcpTransport : ObservableObject, ITransport<GenericRequestContainer<byte[], byte[]>, byte[], byte[]>, IAsyncDisposable, IErrorHandler
{
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    public Queue<GenericRequestContainer<byte[], byte[]>> SendQueue { get; } = [];
    #region Variables
    /// <summary>
    /// Guards the connect in Enable so that only one caller opens a connection at a time.
    /// </summary>
    private readonly SemaphoreSlim connectionSemaphore = new(1);
    private readonly IPEndPoint ipEndpoint;
    private readonly int queueRate;
    private TcpClient? _client;
    private NetworkStream? _stream;
    private ushort failedCount;
    /// <summary>
    /// Created for each connection in Enable; cancelling it ends that connection's write loop.
    /// </summary>
    private CancellationTokenSource? queueCts;

    // Use a semaphore for process queue running status
    private readonly SemaphoreSlim queueIsRunning = new SemaphoreSlim(1,1);
    /// <summary>
    /// The reader resets this on each pass and sets it when it exits; Disable waits on it before
    /// closing the stream.
    /// </summary>
    private readonly ManualResetEvent receiveDone = new ManualResetEvent(false);

    public ParseResponse ParseResponse { get; }
    private bool online;
    /// <summary>
    /// Refreshed from the socket on each writer pass and cleared on any connect failure. A false
    /// value makes the next Enable reconnect even while the transport is enabled.
    /// </summary>
    public bool Online 
    { 
        get=> online;
        set => SetProperty(ref online, value);
    }

    private bool enabled;
    public bool Enabled
    {
        get => enabled;
        set => SetProperty(ref enabled, value);
    }

    #endregion

    public TcpTransport(IPEndPoint ipEndpoint, ParseResponse parseResponse, Microsoft.Extensions.Logging.ILogger logger, int queueRate = 500) 
    {
        this.ipEndpoint = ipEndpoint ?? ThrowHelper.ThrowArgumentException<IPEndPoint>(nameof(ipEndpoint));
        this._logger = logger ?? ThrowHelper.ThrowArgumentException<Microsoft.Extensions.Logging.ILogger>(nameof(logger));

        this.queueRate = queueRate;
        this.ParseResponse = parseResponse;
    }

    public ValueTask DisposeAsync()
    {
        return new ValueTask(Disable());
    }

    public void HandleError(Exception ex)
    {
        _logger.LogError(ex, "");
    }
    public void Debug(string message)
    {
        _logger.LogDebug(message);
    }

    public async Task ProcessQueue(CancellationToken token)
    {
        await queueIsRunning.WaitAsync();
        try
        {
            do
            {
                // Writes only while the socket reports connected; otherwise requests wait in the
                // queue.
                Online = (_client?.Connected) ?? false;
                if (SendQueue.Any() && Online)
                {
                    var success = false;
                    try
                    {
                        // Dequeued before the write, so a payload whose write fails is not
                        // retried. The queue is locked wherever it is used, since callers fill it
                        // from other threads.
                        GenericRequestContainer<byte[], byte[]> req;
                        lock (SendQueue) req = SendQueue.Dequeue();
                        await _stream.WriteAsync(req.Request, 0, req.Request.Length, token);
                    }
                    catch (SocketException ex)
                    {
                        // A socket failure raises FailedToConnect, which also clears Online, so
                        // writing pauses until a reconnect.
                        failedCount++;
                        OnFailedToConnect(ex);
                    }
                    catch (IOException ex)
                    {
                        OnFailedToConnect(ex);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (Exception e)
                    {
                        failedCount++;
                        Debug(e.Message);
                    }
                    finally
                    {
                        if (success)
                        {
                            failedCount = 0;
                        }
                    }
                }

                // This delay ignores the token, so a cancelled loop finishes its current pause
                // before checking the condition.
                await Task.Delay(queueRate);
            }
            while (!token.IsCancellationRequested && Enabled);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "");
        }
        finally
        {
            // Requests still queued after a disable are dropped; while the transport is still
            // enabled they are kept for the next loop.
            if (!Enabled)
            {
                lock (SendQueue) SendQueue.Clear();
            }
            // Released unconditionally because this call always holds the slot: the wait above
            // takes no token and cannot be cancelled.
            queueIsRunning.Release();
        }
    }

    private async Task Receive()
    {
        // Each reader keeps to the stream it was started for and ends once a reconnect replaces it,
        // so two readers never share one stream.
        var stream = _stream;
        try
        {
            do
            {
                 receiveDone.Reset();
                 if(Enabled 
                    && (stream?.DataAvailable?? false) 
                 )
                 {
                    int read;
                    using (var local = new MemoryStream())
                    {
                        byte[] buffer = new byte[2048];
                        // Reads in 2048-byte chunks while bytes are buffered and joins them. For
                        // example, 5000 waiting bytes are read as 2048, 2048 and 904 and parsed as
                        // one 5000-byte reply. Bytes arriving after the buffer empties form the
                        // next reply.
                        while (stream.DataAvailable && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            local.Write(buffer, 0, read);
                        }
                        byte[] result = local.ToArray();
                        if (result.Length != 0)
                        {
                            CommunicationSucceed?.Invoke();
                            // A reply the commander cannot read is reported, and reading goes on.
                            try
                            {
                                ParseResponse(result);
                            }
                            catch (Exception e)
                            {
                                HandleError(e);
                            }
                        }
                    }
                 }

                // Polls every queueRate milliseconds, and the loop condition also ends the reader
                // when the connection drops.
                await Task.Delay(queueRate);
            } 
            while (Enabled && stream == _stream && _client?.Connected == true);
        }
        catch (ObjectDisposedException)
        {
            // A stream closed by Disable ends the reader quietly.
            return;
        }
        catch (SocketException ex)
        {
            Debug(ex.Message);
        }
        catch (Exception e)
        {
            HandleError(e);
        }
        finally
        {
            receiveDone.Set();
        }
    }

    public async Task Enable()
    {
        // Connects when the transport is disabled or when the link has been marked offline.
        if (!Enabled || !Online)
        {
            // Taken at once or not at all, so two callers cannot both start a connect.
            if (connectionSemaphore.Wait(0))
            {
                try
                {
                    // Any previous client is closed before its replacement is created.
                    if (_client != null)
                    {
                        _client.Close();
                        _client.Dispose();
                        _client = null;
                    }

                    _client = new TcpClient();
                    // Throws TcpException if no connection is made within five seconds.
                    await _client.ConnectWithTimeout(ipEndpoint.Address, ipEndpoint.Port, TimeSpan.FromSeconds(5), _logger);
                    
                    if (_client.Connected)
                    {
                        _stream = _client.GetStream();
                        // Set only once connected, so a failed connect leaves the transport
                        // disabled and the next send tries again.
                        Enabled = true;

                        // Every connect starts a new reader; a reader tied to a replaced stream
                        // stops at its loop check.
                        Receive().FireAndForgetOnNewThreadSafeAsync(this);
                        queueCts = new CancellationTokenSource();
                        ProcessQueue(queueCts.Token).FireAndForgetOnNewThreadSafeAsync(this);
                    }
                }
                catch (ObjectDisposedException ex)
                {
                    Debug(ex.Message);
                }
                catch (SocketException ex)
                {
                    Debug(ex.Message);
                    OnFailedToConnect(ex);
                }
                catch (TcpClientExtensions.TcpException ex)
                {
                    Debug(ex.Message);
                    OnFailedToConnect(ex);
                }
                finally
                {
                    if(connectionSemaphore.CurrentCount == 0)
                        connectionSemaphore.Release();                    
                }
            }
            else
            {
                // A caller that lost the race waits for the running connect to finish, then
                // releases the slot at once without connecting itself.
                await connectionSemaphore.WaitAsync();
                // release semaphore if condition is not fullfiled
                if (connectionSemaphore.CurrentCount == 0)
                    connectionSemaphore.Release();
            }
        }
    }

    public Task Disable()
    {
        // Runs on the thread pool because the wait inside blocks for up to twice queueRate.
        return Task.Run(disable);
    }

    private void disable()
    {
        // Cleared first, so the reader and the writer stop and the next Enable connects again.
        Enabled = false;
        Online = false;
        queueCts?.Cancel();
        // Gives the reader up to twice queueRate (1000 ms with the default 500) to leave before
        // its stream is closed.
        receiveDone.WaitOne(queueRate * 2);
        _stream?.Close();
        _client?.Close();
        _client?.Dispose();
        _client = null;
    }

    public async Task SendRequest(GenericRequestContainer<byte[], byte[]> request)
    {
        if (request.Request == null || request.Type == eRequestType.Unknown)
        {
            throw new ApplicationException("Empty request");
        }

        await Enable();
        lock (SendQueue)
        {
            // A RepeatCount of 3 puts the same container in the queue three times, so the payload
            // is written three times; a RepeatCount of 0 writes it once.
            if(request.RepeatCount == 0)
                SendQueue.Enqueue(request);
            else
            {
                for(int i= 0; i < request.RepeatCount; i++)
                    SendQueue.Enqueue(request);
            }
        }
    }

    public event EventHandler<Exception>? FailedToConnect;

    /// <summary>
    /// Raised whenever data arrives from the device, before it is parsed.
    /// </summary>
    public event CommunicatrionSucceed? CommunicationSucceed;

    protected virtual void OnFailedToConnect(Exception ex)
    {
        FailedToConnect?.Invoke(this, ex);
        // Online is cleared after the event is raised, so the next Enable connects again.
        Online = false;
    }
}
