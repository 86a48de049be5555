/*
 * Sends HTTP requests one at a time from a shared queue. SendRequest validates a request, calls
 * Enable and enqueues it. A single background loop in ProcessQueue takes the head, sends it with
 * retries, hands the reply to that request's own parse callback and then removes it. Enable builds
 * a fresh HttpClient and starts the loop with a new cancellation source, while Disable cancels
 * that loop, disposes the client and empties the queue. A one-slot semaphore keeps at most one
 * loop inside ProcessQueue, so a loop started after a restart waits until the cancelled one has
 * left.
 */
using System.Collections.Concurrent;

using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Services;

using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using System.Net;

namespace SolbeZo.Transports;

internal class HttpTransport: ObservableObject, ITransport<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>, HttpRequestMessage, HttpResponseMessage>, IAsyncDisposable, IErrorHandler
{
    private readonly IHttpServiceBuilder httpServiceBuilder;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Built anew by each Enable that finds the transport disabled, and disposed by Disable;
    /// ProcessQueue reads it for every send.
    /// </summary>
    private HttpClient _client;

    /// <summary>
    /// Filled by SendRequest and drained by ProcessQueue; Queue&lt;T&gt; is not thread-safe, so
    /// every access locks on the queue itself.
    /// </summary>
    public Queue<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>> SendQueue { get; } = 
        new Queue<GenericRequestContainer<HttpRequestMessage, HttpResponseMessage>>();

    /// <summary>
    /// Cancels the current loop. Enable replaces it with a fresh source whenever it starts a new
    /// loop, because a cancelled source cannot be reset.
    /// </summary>
    private CancellationTokenSource queueCts = new CancellationTokenSource();
    /// <summary>
    /// Holds a single slot that a running ProcessQueue keeps for its whole life, so a CurrentCount
    /// of 0 means a loop is still inside.
    /// </summary>
    private readonly SemaphoreSlim queueIsRunning = new SemaphoreSlim(1,1);
    /// <summary>
    /// Pause in milliseconds after every pass of the loop, whether or not a request was sent; with
    /// the default 500, an idle queue is checked twice a second.
    /// </summary>
    private readonly ushort queueRate;
    private readonly ushort maxConnections;
    /// <summary>
    /// Counts consecutive failed tries and is reset to zero once a request succeeds.
    /// </summary>
    private ushort failedCount;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="httpServiceBuilder">Builder of the HTTP client</param>
    /// <param name="logger">Logger</param>
    /// <param name="queueRate">Delay between queue passes in milliseconds</param>
    /// <param name="maxConnections">How many connections are allowed</param>
    public HttpTransport(IHttpServiceBuilder httpServiceBuilder, Microsoft.Extensions.Logging.ILogger logger, ushort queueRate = 500,  ushort maxConnections = 1)
    {
        this.httpServiceBuilder = httpServiceBuilder ?? ThrowHelper.ThrowArgumentException<IHttpServiceBuilder>(nameof(httpServiceBuilder));
        this._logger = logger ?? ThrowHelper.ThrowArgumentException<Microsoft.Extensions.Logging.ILogger>(nameof(logger));
        
        this.queueRate = queueRate;
        this.maxConnections = maxConnections;
    }

    public ValueTask DisposeAsync()
    {
        // Disposal does the same as Disable: the loop is cancelled, the client disposed and the
        // queue emptied.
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

    private bool enabled;
    public bool Enabled
    {
        get => enabled;
        // SetProperty raises PropertyChanged only when the value changes. ProcessQueue checks this
        // flag after every pass, so clearing it ends the loop on its next turn.
        set => SetProperty(ref enabled, value);
    }
    public event CommunicatrionSucceed? CommunicationSucceed;

    /// <summary>
    /// Replies are handled per request through ParseResponseAction, so no shared parser is offered
    /// here.
    /// </summary>
    public ParseResponse ParseResponse => throw new NotSupportedException();

    public async Task ProcessQueue(CancellationToken token)
    {
        // Waits, honouring the token, until any earlier loop has released the slot. If cancelled
        // while waiting, the exception is thrown before the try block, so this call releases
        // nothing.
        await queueIsRunning.WaitAsync(token);
        try
        {
            bool cancelFrominside= false;
            do
            {
                if(SendQueue.Any())
                {
                    var tries = 0;
                    bool success = false;
                    // Peek rather than Dequeue keeps the request at the head while it is retried.
                    // The queue is locked wherever it is used, since callers fill it from other
                    // threads.
                    GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> req;
                    lock (SendQueue) req = SendQueue.Peek();
                    // With RepeatCount 3 and two failed sends, the third try succeeds and the loop
                    // stops at tries 3. A RepeatCount of 0 or 1 still makes one try, because the
                    // condition is checked after the body.
                    do
                    {

                        try
                        {
                            HttpResponseMessage result =
                                await _client.SendAsync((tries == 0)? req.Request: await req.Request.CloneAsync(), HttpCompletionOption.ResponseContentRead, token);
                            
                            // A non-success status throws HttpRequestException, which the handler
                            // below counts as a failed try, so the request is retried.
                            result.EnsureSuccessStatusCode();
                            CommunicationSucceed?.Invoke();

                            if (req.ParseResponseAction is not null)
                            {
                                // The callback decides success; returning false retries the
                                // request as if the send had failed.
                                success= await req.ParseResponseAction(result, req).ConfigureAwait(false);
                            }
                            else
                            {
                                success = true;
                            }
                        }
                        catch (TaskCanceledException) when (token.IsCancellationRequested)
                        {
                            // Cancellation ends the outer loop once the retries finish.
                            cancelFrominside = true;
                        }
                        catch (TaskCanceledException ex)
                        {
                            // The HttpClient timed out: the device did not answer in time.
                            failedCount++;
                            _logger.LogDebug(ex.Message);
                            OnFailedToConnect(ex);
                        }
                        catch (HttpRequestException ex)
                        {
                            failedCount++;
                            _logger.LogDebug(ex.Message);
                            // No connection could be made: nothing answers at the address.
                            if (ex.HttpRequestError is HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError)
                                OnFailedToConnect(ex);
                        }
                        catch (WebException ex)
                        {
                            failedCount++;
                            _logger.LogDebug(ex.Message);
                        }
                        catch (Exception e)
                        {
                            failedCount++;
                            // Other exception types are sorted by their message text. Those naming
                            // a refused or missing connection are treated as connect failures and
                            // logged at debug level, and all others are logged as errors.
                            if(e.Message.Contains("Failed to connect to") || e.Message.Contains("Socket closed") || e.Message.Contains("No route") || e.Message.Contains("ECONNREFUSED"))
                            {
                                _logger.LogDebug(e.Message);
                                OnFailedToConnect(e);
                            }
                            else
                            {
                                _logger.LogError(e, "");
                            }
                            
                        } 
                        finally
                        {
                            // Counted in finally so that every outcome, cancellation included,
                            // uses up one try.
                            tries++;
                        }

                    } while (tries < req.RepeatCount && !success);

                    // Disable may have cleared the queue during the send, and a request sent after a
                    // new Enable may be at the head, so only this request is removed.
                    lock (SendQueue)
                    {
                        if(SendQueue.Any() && ReferenceEquals(SendQueue.Peek(), req))
                            SendQueue.Dequeue();
                    }

                    if(success)
                    {
                        failedCount = 0;
                    }

                }                

                // The delay honours the token, so cancellation during it throws
                // TaskCanceledException, which is caught below without logging.
                await Task.Delay(queueRate, token);
            } while (!token.IsCancellationRequested  && Enabled && !cancelFrominside);

        }
        catch(TaskCanceledException)
        {
        }
        catch (Exception e)
        {
            HandleError(e);
        }
        finally
        {
            // Released only while held, since a semaphore with a maximum of one throws when
            // released past it.
            if(queueIsRunning.CurrentCount == 0)
                queueIsRunning.Release();
        }
    }

    public Task Enable()
    { 
        // Only the change from disabled to enabled builds a client and may start a loop; calls
        // made while already enabled return at once.
        if (!Enabled)
        {
            Enabled = true;
            _client = httpServiceBuilder.Build(maxConnections, 
                                                new LoggingHandler(_logger)
                                                );

            // Start a loop unless one runs that Disable did not cancel. A cancelled loop may still
            // be inside a send or delay and would exit without sending, so the new loop waits in
            // ProcessQueue until it has gone.
            if(queueIsRunning.CurrentCount >0 || queueCts.IsCancellationRequested)
            {
                queueCts = new CancellationTokenSource();
                // The loop is not awaited but runs in the background, and this object is passed as
                // its IErrorHandler.
                ProcessQueue(queueCts.Token).FireAndForgetSafeAsync(this);
            }
        }
        return Task.CompletedTask;
    }

    public Task Disable()
    {
        // Clearing Enabled fails the loop condition, and the cancel interrupts any send or delay
        // already in progress.
        Enabled = false;
        queueCts?.Cancel();
        _client?.Dispose();
        // Pending requests are dropped unsent.
        lock (SendQueue) SendQueue.Clear();

        return Task.CompletedTask;
    }

    public async Task SendRequest(GenericRequestContainer<HttpRequestMessage, HttpResponseMessage> request)
    {
        // A missing message or an Unknown request type is rejected before anything is queued.
        if(request.Request == null || request.Type == eRequestType.Unknown)
        {
            ThrowHelper.ThrowArgumentNullException("Empty request");
        }

        // Enable returns at once when already enabled, so later sends only enqueue; the running
        // loop picks the request up on its next pass.
        await Enable();

        lock (SendQueue) SendQueue.Enqueue(request);
    }

    public event EventHandler<Exception>? FailedToConnect;

    /// <summary>
    /// Called from the loop's thread, not the thread of whoever queued the request.
    /// </summary>
    protected virtual void OnFailedToConnect(Exception ex)
    {
        FailedToConnect?.Invoke(this, ex);
    }
}
