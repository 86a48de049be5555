using System.Reactive.Linq;
using System.Timers;

using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Extensions.Logging;

using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Transports;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Base of every matrix mixer driver, whatever its transport: the stored row, the connectors the
/// user gave it (inputs are its Sources, outputs its Destinations), the preset pairs, the enabled
/// and online state, routing feedback and connection failures.
/// </summary>
/// <remarks>
/// A device is Online from its first answer on. It goes offline, raising FailedToConnect, when its
/// transport cannot reach it, or when <see cref="FailuresBeforeOffline"/> exchanges in a row have
/// failed (see <see cref="failedCount"/>).
/// </remarks>
internal abstract class GenericMatrixMixer : ObservableObject, IConcreteMatrixMixer, IWithRoutingFeedback, IWithFailedToConnect, IErrorHandler
{
    /// <summary>
    /// Consecutive failed exchanges (polls left unanswered, failed requests) after which the device
    /// counts as offline.
    /// </summary>
    protected const int FailuresBeforeOffline = 3;

    protected readonly ILogger _logger;
    private readonly ICloudTable<Connector> connectors;
    private readonly IDisposable connectorChanges;
    private Connector[] ownConnectors = [];
    private MatrixMixer data;
    private bool enabled;
    private bool online;
    private int failures;

    /// <summary>
    /// Does not call <see cref="UpdateFromModel"/>: the driver does, once its own fields are set.
    /// </summary>
    protected GenericMatrixMixer(ILogger logger, IConfigProvider configProvider)
    {
        _logger = logger ?? ThrowHelper.ThrowArgumentNullException<ILogger>(nameof(logger));
        Guard.IsNotNull(configProvider);
        ioPairs = configProvider.MatrixMixersPresetInputOutputPairs();
        connectors = configProvider.MatrixMixerConnectors();
        // Connector edits made while the device runs show up in Sources and Destinations.
        connectorChanges = connectors.UpdatedItems().Select(c => (Connector: c, Removed: false))
            .Merge(connectors.RemovedItems().Select(c => (Connector: c, Removed: true)))
            .Subscribe(x => ConnectorChanged(x.Connector, x.Removed));
    }

    private void ConnectorChanged(Connector connector, bool removed)
    {
        var ours = !removed && connector.GroupId == Id;
        if (ours || ownConnectors.Any(c => c.Id == connector.Id))
            SetConnectors(ownConnectors.Where(c => c.Id != connector.Id).Concat(ours ? [connector] : []));
    }

    /// <summary>
    /// The input/output pairs of the stored presets, which <see cref="Route(RoutingPreset)"/> reads.
    /// </summary>
    protected ICloudTable<InputOutputPair> ioPairs { get; }

    /// <summary>
    /// Run after the transport is up and the first poll is sent (for example an init packet).
    /// </summary>
    protected Func<Task>? CustomEnableRoutine { get; set; }

    public MatrixMixer Data
    {
        get => data;
        private set => SetProperty(ref data, value);
    }

    public string Id => Data?.Id;
    public string Name => Data?.Name;
    public eDeviceModels Model => Data?.DeviceModel ?? eDeviceModels.Unknown;
    public bool Authorized => Data?.Authorized ?? false;

    public bool Enabled
    {
        get => enabled;
        protected set => SetProperty(ref enabled, value);
    }

    public bool HasOnlineProperty => true;

    public bool Online
    {
        get => online;
        protected set => SetProperty(ref online, value);
    }

    /// <summary>The inputs stored for this device.</summary>
    public IEnumerable<Connector> Sources => ownConnectors.Where(c => c.Type == eNodeType.In);

    /// <summary>The outputs stored for this device.</summary>
    public IEnumerable<Connector> Destinations => ownConnectors.Where(c => c.Type == eNodeType.Out);

    /// <summary>
    /// Failed exchanges in a row. Reaching <see cref="FailuresBeforeOffline"/> marks the device
    /// offline and raises FailedToConnect once; an answer (<see cref="OnCommunicationSucceed"/>)
    /// sets it back to 0.
    /// </summary>
    protected int failedCount
    {
        get => failures;
        set
        {
            var before = failures;
            failures = value;
            if (before < FailuresBeforeOffline && value >= FailuresBeforeOffline)
                OnFailedToConnect(new TimeoutException($"{Name} ({Data?.Hostname}:{Data?.Port}) failed {value} times in a row."));
        }
    }

    public abstract IReadOnlyDictionary<Connector, Connector> RoutingState { get; }

    public event RoutingFeedback Feedback;
    public event FailedToConnect FailedToConnect;

    public abstract Task Route(eSignalType Type, Connector In, params Connector[] Out);
    public abstract Task Route(eSignalType Type, Connector Input, Connector Output);
    public abstract Task Route(RoutingPreset Preset);
    public abstract Task Poll();
    public abstract Task Enable(CancellationToken ct = default);
    public abstract Task Disable();

    /// <summary>
    /// Takes a new stored row (a rename, new counts) and reloads this device's connectors.
    /// </summary>
    public virtual void UpdateFromModel(MatrixMixer model)
    {
        Guard.IsNotNull(model);
        Data = model;
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Model));
        OnPropertyChanged(nameof(Authorized));
        LoadConnectors(model.Id).FireAndForgetSafeAsync(this);
    }

    private async Task LoadConnectors(string id)
    {
        var loaded = await connectors.GetItems(c => c.GroupId == id).ToArrayAsync().ConfigureAwait(false);
        if (id == Id)
            SetConnectors(loaded);
    }

    private void SetConnectors(IEnumerable<Connector> items)
    {
        ownConnectors = items.ToArray();
        OnPropertyChanged(nameof(Sources));
        OnPropertyChanged(nameof(Destinations));
    }

    /// <summary>
    /// Output number → input number as connectors; a number with no stored connector (or 0, not
    /// known yet) is left out.
    /// </summary>
    protected IReadOnlyDictionary<Connector, Connector> MapRoutes(IEnumerable<KeyValuePair<int, int>> outputToInput)
    {
        var outputs = Destinations.GroupBy(c => c.Number).ToDictionary(g => g.Key, g => g.First());
        var inputs = Sources.GroupBy(c => c.Number).ToDictionary(g => g.Key, g => g.First());
        var result = new Dictionary<Connector, Connector>();
        foreach (var (output, input) in outputToInput)
        {
            if (outputs.TryGetValue(output, out var destination) && inputs.TryGetValue(input, out var source))
                result[destination] = source;
        }
        return result;
    }

    protected void OnFeedback(MatrixMixerRouteEventArgs args) => Feedback?.Invoke(args);

    /// <summary>The device answered: it is online and the failure count starts again.</summary>
    protected void OnCommunicationSucceed()
    {
        failures = 0;
        Online = true;
    }

    /// <summary>The device cannot be reached: it goes offline and FailedToConnect is raised.</summary>
    protected void OnFailedToConnect(Exception ex)
    {
        _logger.LogDebug(ex, "{Name} failed to connect", Name);
        Online = false;
        FailedToConnect?.Invoke(ex);
    }

    public void HandleError(Exception ex) => _logger.LogError(ex, "{Name} ({Model})", Name, Model);

    public virtual ValueTask DisposeAsync()
    {
        connectorChanges.Dispose();
        return ValueTask.CompletedTask;
    }
}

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
