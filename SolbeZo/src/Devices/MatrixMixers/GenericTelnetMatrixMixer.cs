using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Transports;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Base for switchers driven over a Telnet prompt: a TelnetClient logs in with the stored user name
/// and password, then each request is written as one line and its reply read up to the request's
/// ReadUntil, one request at a time, and handed to the commander.
/// </summary>
/// <remarks>
/// Telnet requests are structs, not GenericRequestContainer records, so this base sits on the
/// non-generic GenericMatrixMixer and does the queueing and polling that GenericMatrixMixer&lt;T&gt;
/// leaves to its transports.
/// </remarks>
internal abstract class GenericTelnetMatrixMixer : GenericMatrixMixer
{
    /// <summary>
    /// The read-poll delay of each login step; TelnetClient polls up to ten times.
    /// </summary>
    private const int LoginTimeOutMs = 300;

    private readonly SemaphoreSlim connectLock = new(1, 1);
    private CancellationTokenSource lifetime = new();
    private TelnetClient? client;
    private System.Timers.Timer? pollTimer;
    private bool signedIn;
    private int polling;

    protected IGenericMatrixMixerCommander<TelnetRequestContainer, string, string> _commander { get; }

    /// <summary>What the device ends a reply with; the commander's requests read until it.</summary>
    protected abstract string EOL { get; }

    /// <summary>The device's prompt, which ends the login.</summary>
    protected abstract string SOL { get; }

    /// <summary>What ends each login step ("login:", "Password:").</summary>
    protected abstract string LoginDelimiter { get; }

    protected GenericTelnetMatrixMixer(IGenericMatrixMixerCommander<TelnetRequestContainer, string, string> commander,
        MatrixMixer data, IConfigProvider configProvider, ILogger logger) : base(logger, configProvider)
    {
        _commander = commander ?? ThrowHelper.ThrowArgumentNullException<IGenericMatrixMixerCommander<TelnetRequestContainer, string, string>>(nameof(commander));
        _commander.Feedback += (s, a) => OnFeedback(a);
        _commander.SendRequestFromCommander += request => SendRequest(request).FireAndForgetSafeAsync(this);
        UpdateFromModel(data);
    }

    public override IReadOnlyDictionary<Connector, Connector> RoutingState => MapRoutes(_commander.RoutingState);

    /// <summary>
    /// Logs in, polls at once, then polls at the commander's rate. A device that cannot be reached
    /// stays enabled: each poll tick tries to log in again.
    /// </summary>
    public override async Task Enable(CancellationToken ct = default)
    {
        if (Enabled) return;
        Enabled = true;
        ct.Register(() => Disable().FireAndForgetSafeAsync(this));

        if (_commander.PollAvailiable)
        {
            pollTimer = new System.Timers.Timer(_commander.PollRate);
            pollTimer.Elapsed += (s, e) => PollOnTimer().FireAndForgetSafeAsync(this);
            pollTimer.Enabled = true;
        }

        if (await Connect().ConfigureAwait(false))
        {
            if (_commander.PollAvailiable)
                await SendRequest(_commander.Poll()).ConfigureAwait(false);
            if (CustomEnableRoutine != null)
                CustomEnableRoutine.Invoke().FireAndForgetSafeAsync(this);
        }
    }

    public override async Task Disable()
    {
        if (!Enabled) return;
        Enabled = false;
        if (pollTimer is not null)
        {
            pollTimer.Enabled = false;
            pollTimer.Dispose();
            pollTimer = null;
        }
        var ended = lifetime;
        lifetime = new CancellationTokenSource();
        ended.Cancel();
        await connectLock.WaitAsync().ConfigureAwait(false);
        try
        {
            signedIn = false;
            if (client is not null)
                await client.Close(true).ConfigureAwait(false);
        }
        finally
        {
            connectLock.Release();
        }
    }

    /// <summary>
    /// Polling first enables the mixer, so a poll on a disabled mixer switches it on.
    /// </summary>
    public override async Task Poll()
    {
        if (!_commander.PollAvailiable) return;
        await Enable().ConfigureAwait(false);
        await SendRequest(_commander.Poll()).ConfigureAwait(false);
    }

    public override async Task Route(eSignalType Type, Connector In, params Connector[] Out)
    {
        Guard.IsNotEmpty(Out);
        foreach (var request in _commander.RouteRequests(In.Number, Out.Select(x => x.Number).ToArray(), Type))
            await SendRequest(request).ConfigureAwait(false);
    }

    public override Task Route(eSignalType Type, Connector Input, Connector Output) =>
        SendRequest(_commander.Route(Input.Number, Output.Number, Type));

    public override async Task Route(RoutingPreset Preset)
    {
        await foreach (var request in _commander.PresetRequests(Preset, ioPairs, eSignalType.Audio_and_Video).ConfigureAwait(false))
            await SendRequest(request).ConfigureAwait(false);
    }

    /// <summary>
    /// One tick at a time: a tick that finds the previous one still running does nothing.
    /// </summary>
    private async Task PollOnTimer()
    {
        if (Interlocked.Exchange(ref polling, 1) == 1) return;
        try
        {
            if (signedIn && client?.IsConnected == true)
                await SendRequest(_commander.Poll()).ConfigureAwait(false);
            else
                await Connect().ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref polling, 0);
        }
    }

    /// <summary>
    /// Logs in unless signed in already. A login that ends anywhere but at the prompt takes the
    /// device offline: a TelnetLoginException when the device answered but the login did not reach
    /// the prompt (a wrong user name or password), else the connection's own error.
    /// </summary>
    private async Task<bool> Connect()
    {
        var token = lifetime.Token;
        await connectLock.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (signedIn && client?.IsConnected == true) return true;
            var data = Data;
            client ??= new TelnetClient(data.Hostname, data.Port, _logger, LoginDelimiter, SOL);
            Exception? error = null;
            TransportExceptionHandler onError = ex => error = ex;
            client.Error += onError;
            ConnectionResult result;
            try
            {
                result = await client.Login(data.Username, data.Password, LoginTimeOutMs, token).ConfigureAwait(false);
            }
            finally
            {
                client.Error -= onError;
            }
            if (token.IsCancellationRequested) return false;
            signedIn = result == ConnectionResult.Online;
            if (signedIn)
            {
                OnCommunicationSucceed();
                return true;
            }
            OnFailedToConnect(error is null or TimeoutException
                ? new TelnetLoginException($"{data.Name}: the login to {data.Hostname}:{data.Port} did not reach the prompt ({result}).", result)
                : error);
            await client.Close(false).ConfigureAwait(false);
            return false;
        }
        finally
        {
            connectLock.Release();
        }
    }

    /// <summary>
    /// Sends one request (logging in first when needed) and hands its reply to the commander. A
    /// request that gets no reply counts as a failed exchange; a dropped connection takes the device
    /// offline until the next login.
    /// </summary>
    protected async Task SendRequest(TelnetRequestContainer request)
    {
        if (!(signedIn && client?.IsConnected == true) && !await Connect().ConfigureAwait(false))
            return;
        var life = lifetime;
        var reply = await client!.Enqueue(request, life.Token).ConfigureAwait(false);
        if (reply.Status == requestStatus.recieved)
        {
            OnCommunicationSucceed();
            try
            {
                _commander.ParseResponse(reply.Response);
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            return;
        }
        // Disabled while it waited: nothing failed.
        if (life.IsCancellationRequested) return;
        if (!client.IsConnected)
        {
            signedIn = false;
            OnFailedToConnect(new IOException($"{Name}: the connection to {Data.Hostname}:{Data.Port} was lost."));
        }
        else
        {
            failedCount++;
        }
    }

    public override async ValueTask DisposeAsync()
    {
        await Disable().ConfigureAwait(false);
        await base.DisposeAsync().ConfigureAwait(false);
    }
}
