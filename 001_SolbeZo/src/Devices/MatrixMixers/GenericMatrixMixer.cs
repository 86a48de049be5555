using System.Timers;

using CommunityToolkit.Diagnostics;

using SolbeZo.Data;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Transports;

using Microsoft.Extensions.Logging;

namespace SolbeZo.Devices.MatrixMixers;

internal abstract class GenericMatrixMixer<T, TReq, TResp> : GenericMatrixMixer where T : GenericRequestContainer<TReq, TResp>
{
    protected IGenericMatrixMixerCommander<T,TReq,TResp> _commander { get; }
    protected ITransport<T,TReq,TResp> _transport { get; }
    System.Timers.Timer? pollTimer;
    CancellationTokenSource? cts;
    protected GenericMatrixMixer(ITransport<T,TReq,TResp> transport,
        IGenericMatrixMixerCommander<T,TReq,TResp> commander, SolbeZo.Data.MatrixMixer data,
        IConfigProvider configProvider, ILogger logger) : base(logger, configProvider)
    {
        _transport = transport;
        _commander = commander;

        _commander.Feedback += (s, a) =>
        {
            // if there is a write queued, drop the fnbk from the switcher because it will switch back to previous state
            if (_commander.SkipFeedbackIfRouteIsInQueue && _transport.SendQueue.Any(x => x.Type == eRequestType.Output_write))
                return; // just drop this.

            OnFeedback(a); //otherwise process it.
        };

        _commander.SendRequestFromCommander += (T a) =>
        {
            _transport.SendRequest(a).FireAndForgetSafeAsync(this);
        };

        // A transport that cannot reach the device takes the device offline.
        _transport.FailedToConnect += (s, e) => OnFailedToConnect(e);

        UpdateFromModel(data);
    }
    
    /// <summary>
    /// Out must hold at least one connector. A commander that accepts an output array sends one
    /// request for all outputs; otherwise one request per output is sent and awaited in turn, so
    /// outputs switch in list order.
    /// </summary>
    public async override Task Route(eSignalType Type, Connector In, params Connector[] Out)
    {
        Guard.IsNotEmpty(Out);
        foreach (var route in _commander.RouteRequests(In.Number, Out.Select(x => x.Number).ToArray(), Type))
            await _transport.SendRequest(route);
    }

    /// <summary>
    /// Picks the richest routing form the commander supports: the whole preset as one dictionary
    /// request, then array requests, then one request per route. Every path routes audio and video
    /// together.
    /// </summary>
    public override async Task Route(RoutingPreset Preset)
    {
        await foreach (var route in _commander.PresetRequests(Preset, ioPairs, eSignalType.Audio_and_Video))
            await _transport.SendRequest(route);
    }
    

    public override Task Route(eSignalType Type, Connector Input, Connector Output)
    {
        var route = _commander.Route(Input.Number, Output.Number, Type);
        return _transport.SendRequest(route);

    }

    /// <summary>
    /// Skips the poll while one is already queued, so a slow device cannot make the timer pile up
    /// polls in the send queue.
    /// </summary>
    void addPollToQueue()
    {

        // only queue a poll if we are NOT polling.
        if (_transport.SendQueue.All(x => x.Type != eRequestType.Poll))
        {
            _transport.SendRequest(_commander.Poll()).FireAndForgetSafeAsync(this);
        }
    }

    /// <summary>
    /// Polling first enables the mixer, so a poll on a disabled mixer switches it on.
    /// </summary>
    public async override Task Poll() {

        if (_commander.PollAvailiable)
        {
            await Enable();
            addPollToQueue();
        }

        // do not wait for the queue to process.  this would cause the StateReportTimer to increment infinately
        // and block for infinity, which would cause a poll on the splus side to
        // be immediatelyish if the device reports more than the minimumView

    }

    /// <summary>
    /// A second call returns at once because Enabled is already set. Cancelling ct later runs
    /// Disable without being awaited.
    /// </summary>
    public async override Task Enable(CancellationToken ct = new())
    {
        if (Enabled) return;

        Enabled = true;
        //reg the CT to fire the disable sequence.
        ct.Register(() => Disable().FireAndForgetSafeAsync(this));

       
        cts = new();

        //enable the transport.
        await _transport.Enable();


        // enable polling, has to be after we enable the transport and must be before we enable transport queue processing
        if (_commander.PollAvailiable)
        {
            // The timer is created only after the transport is enabled, so its first tick cannot
            // queue a poll on a transport that is off.
            pollTimer = new();
            pollTimer.Elapsed += (source, e) =>
            {
                // Each tick counts as a failed exchange until the device answers (which sets the
                // count back to 0), so a device that stops answering goes offline after a few
                // ticks.
                failedCount++;
                addPollToQueue();
            };
            pollTimer.Interval = _commander.PollRate;
            pollTimer.Enabled = true;
        }

        // run a poll now
        if (_commander.PollAvailiable)
            _transport.SendRequest(_commander.Poll()).FireAndForgetSafeAsync(this);

        if(CustomEnableRoutine != null)
            CustomEnableRoutine.Invoke().FireAndForgetSafeAsync(this);

    }

    /// <summary>
    /// Clearing the queue after the transport is disabled drops any writes that never went out.
    /// Those writes would otherwise keep feedback suppressed.
    /// </summary>
    public async override Task Disable()
    {
        if (!Enabled) return;

        Enabled = false;

        // cts is created in Enable, and Enabled being true means Enable has run.
        cts!.Cancel();

        //disable transport
        await _transport.Disable();


        //stop polling
        if (_commander.PollAvailiable && pollTimer is not null)
        {
            pollTimer.Enabled = false;
            pollTimer.Dispose();
        }

        // clear trasnport queue
        lock (_transport.SendQueue) _transport.SendQueue.Clear();

    }


    /// <summary>
    /// reads the commander RoutingState, translates the presentation values to the core values for consumption by the matrix mixer object
    /// </summary>
    public override IReadOnlyDictionary<Connector, Connector> RoutingState => MapRoutes(_commander.RoutingState);

    /// <summary>
    /// Disable runs before the commander and transport are disposed, so the poll timer cannot queue
    /// requests on a disposed transport.
    /// </summary>
    public async override ValueTask DisposeAsync()
    {
        await Disable();
        (_commander as IDisposable)?.Dispose();
        (_transport as IDisposable)?.Dispose();

        await base.DisposeAsync();
    }
}
