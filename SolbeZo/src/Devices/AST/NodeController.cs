/*
 * Controls one video and audio streaming node through its Telnet shell. Enable marks the node
 * enabled, has ConnectionManager log in and read the node's role, then starts a five-second timer.
 * On each tick HandlePoll reads the role, firmware version, stream IP or routing state, and tries
 * to reconnect when the node is offline. Every command goes through the TelnetClient request
 * queue, and its result is judged by finding the echoed command and the "/ #" prompt in the reply.
 * Parameter reads and writes use "g" and "s" commands, and the videowall, link-manager, OSD and
 * RS-232 operations build on them. pollSemaphore keeps poll ticks apart from link-manager and
 * videowall sequences, and connectionManagerLock lets only one connection attempt run at a time.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using static SolbeZo.Devices.Rs232Settings;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Transports;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;

namespace SolbeZo.Devices.AST;

internal sealed partial class NodeController : ObservableObject, IRs232, IEquatable<NodeController>, IIpNodeDevice, IErrorHandler
{
    [ObservableProperty] private bool isBusy;

    private readonly ILoggerFactory _loggerFactory;

    private readonly ILogger<NodeController> _logger;

    /// <summary>
    /// Last field of the e_vw_enable commands built by SetVideowall and DisableVideoWall.
    /// </summary>
    private const int apiVersion = 2;
    /// <summary>
    /// Shell prompt text passed with each request; success checks look for it right after the
    /// echoed command, e.g. a reply starting "astparam save\r\n/ #" means the save ran without
    /// printing anything.
    /// </summary>
    private const string SOL = "/ #";
    private const string ASTPARAM = "astparam";
    private const string LMPARAM = "lmparam";
    /// <summary>
    /// Read poll delay while logging in; a login step waits up to ten of them.
    /// </summary>
    private const int LoginTimeOutMs = 500;
    /// <summary>
    /// Replaced by ConnectionManager on every connection attempt and null until the first one, so
    /// Online reads false before that.
    /// </summary>
    private TelnetClient client;
    [ObservableProperty] private string id = "";
    [ObservableProperty] private string name;
    [ObservableProperty] private string buttonColor;
    [ObservableProperty] private int number;

    /// <summary>
    /// Signal types that are polled for routing and passed by Route; they also seed RoutingState,
    /// so only these keys exist there.
    /// </summary>
    public static SolbeZo.Shared.eSignalType[] EnabledTypes = new eSignalType[]
        { eSignalType.Video, eSignalType.Audio };

    /// <summary>
    /// Counts client errors; on the eleventh the poll interval is raised to one minute and the
    /// count starts again at zero.
    /// </summary>
    private short errorCount;

    /// <summary>
    /// Serializes ConnectionManager; Enable and HandlePoll check CurrentCount and skip a connection
    /// attempt while another is running.
    /// </summary>
    private readonly SemaphoreSlim connectionManagerLock = new(1, 1);

    /// <summary>
    /// Cancelled by StopPolling, by a connection failure or by the next StartPolling; its
    /// registration tears the timer down, and HandlePoll passes its token to every request.
    /// </summary>
    private CancellationTokenSource pollCts;

    /// <summary>
    /// Counts online ticks so that every tenth one runs the videowall check; offline it is reset
    /// whenever a reconnect is tried.
    /// </summary>
    private int pollCounter = 0;
    /// <summary>
    /// Interval is 5000 ms normally, 60000 ms after repeated client errors, and back to 5000 ms
    /// after the next successful login.
    /// </summary>
    private Timer pollTimer = null;
    /// <summary>
    /// Held by one poll tick, link-manager call or videowall sequence at a time, so their Telnet
    /// exchanges do not interleave.
    /// </summary>
    private readonly SemaphoreSlim pollSemaphore = new(1, 1);
    [ObservableProperty] private bool enabled;
    [ObservableProperty] private bool isInVideoWallMode;
    /// <summary>
    /// Lets only one Enable do its work at a time; EnableIsNotRunning reads its count.
    /// </summary>
    private readonly SemaphoreSlim enableSemaphore = new(1, 1);
    [ObservableProperty] private eNodeType type;
    [ObservableProperty] private string streamIp;
    [ObservableProperty] private string videowallId = "";
    private Dictionary<eSignalType, string> routingState;
    [ObservableProperty] private eLinkManagerState linkManagerState;
    [ObservableProperty] private NodeController _currentSource;
    /// <summary>
    /// Group 1 takes the echoed command up to the first CRLF and group 2 takes the text after it up
    /// to the prompt; neither can span a newline, and GetParameter returns group 2.
    /// </summary>
    private static readonly Regex GetParamRegex = new Regex("^(.*?)\\r\\n(.*?)\\/ #", RegexOptions.Compiled);
    /// <summary>
    /// Names whose "not defined" reply is expected and not logged; matching is by substring, so
    /// "ch_select_v" is covered by "ch_select".
    /// </summary>
    private static readonly Lazy<string[]> paramsWithEmptyResponse = new(() =>
        new[] { "vw_v2_x1", "vw_v2_y1", "vw_v2_x2", "vw_v2_y2", "ch_select", "blav_Videowall_id" });

    /// <summary>
    /// -1 means unknown; HandlePoll retries the read while the value is 0 or -1.
    /// </summary>
    [ObservableProperty] private float fwVersion = -1;

    /// <summary>
    /// Matches an A followed by digits, a dot and digits; GetFwVersion drops the A and parses the
    /// rest, e.g. "A1.5" gives 1.5.
    /// </summary>
    private static Regex fwVerRegex =
        new Regex("([A])\\d+\\.\\d+", RegexOptions.Compiled);

    /// <summary>
    /// Tried in order; the second command is sent only when the first reply is non-blank but has no
    /// version match.
    /// </summary>
    private static Lazy<string[]> fwVerCommands = new Lazy<string[]>(() =>
    [
        "cat /etc/version", "cat /etc/fwVersion"
    ]);

    public bool HasOnlineProperty
    {
        get { return true; }
    }

    /// <summary>
    /// Changing this also raises MessageShow, which is computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageShow))]
    private string message = null!;

    /// <summary>
    /// The four videowall rectangle parameters; IsVideowallEnabled treats any positive value among
    /// them as videowall mode.
    /// </summary>
    private static Lazy<string[]> vwCoardinates = new(() =>
        new[] { "vw_v2_x1", "vw_v2_y1", "vw_v2_x2", "vw_v2_y2" });

    public NodeController(Node nodeData, ILoggerFactory loggerFactory) : this(nodeData.GroupId, nodeData.Id,
        nodeData.Hostname, nodeData.Port, nodeData.Username, nodeData.Password, nodeData.Name, nodeData.ButtonColor,
        nodeData.Number, nodeData.Type, loggerFactory)
    {
    }

    /// <summary>
    /// Only stores the settings; nothing connects until Enable is called.
    /// </summary>
    public NodeController(string groupId, string id, string hostname, ushort port, string username, string password, string name, string buttonColor, int number, eNodeType nodeType, ILoggerFactory loggerFactory)
    {
        Guard.IsNotNull(loggerFactory);

        _loggerFactory = loggerFactory;

        _logger = _loggerFactory.CreateLogger<NodeController>();
        
        GroupId = groupId;
        Id = id;
        Hostname = hostname;
        Port = port;
        Username = username;
        Password = password;

        Type = nodeType;

        Name = name;
        ButtonColor = buttonColor;
        Number = number;
    }

    /// <summary>
    /// Returns true when at least one of the three display fields changed; each changed field
    /// raises its own notification through its generated setter.
    /// </summary>
    public bool UpdateViewController(string name, string buttonColor, int order)
    {
        bool result = false;

        if (Name != name)
        {
            Name = name;
            result = true;
        }

        if (ButtonColor != buttonColor)
        {
            ButtonColor = buttonColor;
            result = true;
        }

        if (Number != order)
        {
            Number = order;
            result = true;
        }

        return result;
    }

    public async Task<bool> UpdateController(string hostname, ushort port, string username, string password,
        CancellationToken cts = default)
    {
        if (string.IsNullOrWhiteSpace(hostname))
            ThrowHelper.ThrowArgumentNullException(nameof(hostname));

        // A port of 0 is rejected here, and so is a blank hostname or username above.
        if (port < 1 || port > 65535)
            ThrowHelper.ThrowArgumentOutOfRangeException(nameof(port), port, "Use valid port number");

        if (string.IsNullOrWhiteSpace(username))
            ThrowHelper.ThrowArgumentNullException(nameof(username));

        // Unchanged settings on an online node skip the reconnect; any difference, or an offline
        // node, goes through Disable and then Enable.
        if (Hostname == hostname && Port == port && Username == username && Password == password && Online)
            return true;

        // The finally stores the new settings even if Disable throws; the exception then
        // propagates and Enable is never reached.
        try
        {
            await Disable();
        }
        finally
        {
            Hostname = hostname;
            Port = port;
            Username = username;
            Password = password;
        }

        await Enable(cts);
        // Reports whether the login with the new settings succeeded.
        return Online;
    }

    public string GroupId { get; private set; }

    public string Hostname { get; private set; }

    public ushort Port { get; private set; }

    public string Username { get; private set; }

    public string Password { get; private set; }

    /// <summary>
    /// Logs in with a new TelnetClient when the node is enabled but not signed in, and shuts the
    /// node down when it is signed in but disabled. In every other case it returns Online. When
    /// there is no client and the hostname is blank or the port is 0, it returns Unknown.
    /// </summary>
    private async Task<ConnectionResult> ConnectionManager(CancellationToken cts)
    {
        await connectionManagerLock.WaitAsync();
        try
        {
            // Cancelling the token passed in runs Disable; HandlePoll passes pollCts.Token, so
            // cancelling polling during a reconnect also disables the node.
            cts.Register(async () => { await Disable(); });
            if (Enabled && !Online)
            {
                if (client == null)
                {
                    if (string.IsNullOrWhiteSpace(Hostname) || Port < 1)
                        return ConnectionResult.Unknown;
                }

                try
                {
                    // The old client is closed and unhooked before it is replaced, so its Error
                    // events no longer reach this node.
                    if (client != null)
                    {
                        await client.Close(false);
                        client.Error -= Client_Error;
                        client = null;
                    }

                    client = new TelnetClient(Hostname, Port, _loggerFactory.CreateLogger<TelnetClient>());

                    client.Error += Client_Error;

                    ConnectionResult loginResult = await client.Login(Username, Password, LoginTimeOutMs, cts);
                    switch (loginResult)
                    {
                        case ConnectionResult.LoginFailed:
                            SendMessageToViewModel("Login failed");
                            break;

                        case ConnectionResult.Online:

                            // A successful login restores the five-second poll interval that
                            // Client_Error may have raised to one minute.
                            if (pollTimer != null)
                                pollTimer.Interval = 5000;

                            // The node role is read from its hostname right after login; only a
                            // receiver gets the videowall check here.
                            Type = await CheckType(cts);
                            if (Type == eNodeType.Rx)
                                await IsVideowallEnabled(cts);
                            break;
                        default:
                            break;
                    }

                    return loginResult;
                }
                catch (TaskCanceledException ex)
                {
                    _logger.LogDebug($"{ex.Message}");
                    return ConnectionResult.Canceled;
                }
                catch (TimeoutException ex)
                {
                    // Timeout and socket failures cancel polling, whose registration tears the
                    // timer down, and are reported as LoginFailed.
                    SendMessageToViewModel(ex.Message);
                    pollCts?.Cancel();
                    return ConnectionResult.LoginFailed;
                }
                catch (SocketException ex)
                {
                    SendMessageToViewModel(ex.Message);
                    pollCts?.Cancel();
                    return ConnectionResult.LoginFailed;
                }
                catch (Exception ex)
                {
                    // Any other exception counts as Canceled once cancellation was requested, and
                    // as LoginFailed otherwise.
                    if (!cts.IsCancellationRequested)
                    {
                        SendMessageToViewModel(ex.Message);
                        _logger.LogError(ex, "");
                        return ConnectionResult.LoginFailed;
                    }
                    else
                        return ConnectionResult.Canceled;
                }
            }

            if (!Enabled && Online)
            {
                await Disable();
                return ConnectionResult.Offline;
            }

            return ConnectionResult.Online;
        }
        finally
        {
            // Online is raised on every exit path, because the login state may have changed on any
            // of them.
            this.OnPropertyChanged(nameof(Online));
            connectionManagerLock.Release();
        }
    }

    private void Client_Error(Exception e)
    {
        if (e != null)
            SendMessageToViewModel(e.Message);
        
        errorCount++;

        if (errorCount > 10)
        {
            if (pollTimer != null)
                pollTimer.Interval = 60000;

            errorCount = 0;
        }
            
    }

    /// <summary>
    /// Errors reach this method through IErrorHandler; this node is the handler passed to its
    /// FireAndForgetSafeAsync calls.
    /// </summary>
    public void HandleError(Exception ex)
    {
        _logger.LogError(ex, "NodeController");
        SendMessageToViewModel(ex.Message);
    }

    /// <summary>
    /// Runs one poll tick: when online it refreshes role, firmware, stream IP or routing, plus the
    /// videowall state every tenth tick; when offline it may reconnect.
    /// </summary>
    private async Task HandlePoll()
    {
        // A tick that finds the semaphore taken by an earlier tick, a link-manager call or a
        // videowall sequence is dropped, not queued.
        if (pollSemaphore.CurrentCount > 0)
        {
            try
            {
                await pollSemaphore.WaitAsync(pollCts.Token);

                if (pollCts.IsCancellationRequested)
                    return;

                if (Online)
                {
                    pollCounter++;

                    // Role and firmware version are retried on each tick until they resolve,
                    // because either may have failed right after login.
                    if (Type == eNodeType.None)
                        Type = await CheckType(pollCts.Token);

                    if (FwVersion == 0 || FwVersion == -1)
                        FwVersion = await GetFwVersion(pollCts.Token);

                    // A transmitter refreshes the IP it streams on, and a receiver refreshes which
                    // stream each signal type is tuned to.
                    if (Type == eNodeType.Tx)
                        await GetStreamIp(pollCts.Token);

                    if (Type == eNodeType.Rx)
                        await GetRoutingState(EnabledTypes, pollCts.Token);

                    // Every tenth online tick, about every 50 s at the five-second interval,
                    // re-reads the videowall state for receivers.
                    if (pollCounter == 10)
                    {
                        pollCounter = 0;
                        if (Type == eNodeType.Rx)
                            await IsVideowallEnabled(pollCts.Token);
                    }
                }
                else
                {
                    pollCounter++;
                    // Offline, a reconnect is tried only when no connection attempt is running and
                    // the last client error is over five seconds old; with no client the timestamp
                    // falls back to MinValue, so the wait passes at once.
                    if (connectionManagerLock.CurrentCount > 0 && !pollCts.IsCancellationRequested)
                    {
                        if ((DateTime.Now - (client?.LastErrorTimestamp ?? DateTime.MinValue)).TotalSeconds > 5)
                        {
                            pollCounter = 0;
                            await ConnectionManager(pollCts.Token);
                        }
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogDebug($"{ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "HandlePoll error");
            }
            finally
            {
                if (pollSemaphore.CurrentCount == 0)
                    pollSemaphore.Release();
            }
        }
    }

    /// <summary>
    /// Replaces any running timer: cancelling the old token runs its registration, which detaches,
    /// stops and disposes the old timer before the new five-second timer starts.
    /// </summary>
    private void StartPolling()
    {
        if (pollTimer != null)
            pollCts.Cancel();

        pollCts = new CancellationTokenSource();

        pollCts.Token.Register(() =>
        {
            if (pollTimer == null)
                return;

            pollTimer.Elapsed -= PollTimer_Elapsed;
            pollTimer.Stop();
            pollTimer.Dispose();
            pollTimer = null;
        });

        pollTimer = new Timer(5000);
        pollTimer.Elapsed += PollTimer_Elapsed;
        pollTimer.Start();
    }

    /// <summary>
    /// Timer callbacks run on the thread pool; HandlePoll is not awaited, and pollSemaphore drops
    /// ticks that overlap a running one.
    /// </summary>
    private void PollTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        HandlePoll().FireAndForgetSafeAsync(this);
    }

    private void StopPolling()
    {
        pollCts?.Cancel();
    }

    private bool EnableIsNotRunning => enableSemaphore.CurrentCount > 0;

    public event PowerSequence InvokePowerSequence;

    /// <summary>
    /// Marks the node enabled, connects if needed and makes sure polling runs. A call that arrives
    /// while another Enable is running waits for it and then returns without doing anything.
    /// </summary>
    public async Task Enable(CancellationToken cts = default)
    {
        bool enableWasNotRunning = EnableIsNotRunning;

        await enableSemaphore.WaitAsync();

        try
        {
            if (enableWasNotRunning)
            {
                Enabled = true;

                // The connection attempt is skipped while another one holds the lock; polling then
                // retries later.
                if (!Online && connectionManagerLock.CurrentCount > 0)
                    await ConnectionManager(cts);

                // Polling starts even after a failed login, so HandlePoll keeps retrying; it is
                // restarted only when no live timer exists.
                if (!cts.IsCancellationRequested)
                {
                    if (pollTimer == null || pollCts.IsCancellationRequested || !pollTimer.Enabled)
                        StartPolling();
                }
            }
        }
        finally
        {
            enableSemaphore.Release();
        }
    }

    /// <summary>
    /// Clears Enabled first. Polling is stopped and the client closed only when a client exists;
    /// the client object is kept, so Online then reads its signed-in flag.
    /// </summary>
    public async Task Disable()
    {
        Enabled = false;

        if (client != null)
        {
            client.Error -= Client_Error;
            StopPolling();
            await client.Close(true);
        }

        this.OnPropertyChanged(nameof(Online));
    }

    public bool Online { get => client?.IsSignedIn ?? false; }

    /// <summary>
    /// Routes to the source's stream IP, which the source's own polling fills in while it is a
    /// transmitter.
    /// </summary>
    public Task<bool> Route(NodeController source) => this.Route(source.StreamIp, EnabledTypes);

    public string ConsoleOutput
    {
        get { return client?.ConsoleOutput.ToString() ?? ""; }
    }

    /// <summary>
    /// Created on first read with an empty string for each enabled type, so the first real value
    /// read by GetRoutingState counts as a change.
    /// </summary>
    public Dictionary<eSignalType, string> RoutingState
    {
        get
        {
            if (routingState == null)
                routingState = EnabledTypes.ToDictionary(x => x, x => string.Empty);

            return routingState;
        }
        set => SetProperty(ref routingState, value);
    }

    /// <summary>
    /// Single-letter codes used in ch_select_ parameter names and in the videostream argument; an
    /// unsupported type posts a message and yields an empty string.
    /// </summary>
    private string SignalTypeConverter(eSignalType type)
    {
        switch (type)
        {
            case eSignalType.Video:
                return "v";
            case eSignalType.Audio:
                return "a";
#pragma warning disable CS0618 // Type or member is obsolete
            case eSignalType.Control:
                return "c";
#pragma warning restore CS0618 // Type or member is obsolete
            case eSignalType.Com:
                return "u";
            case eSignalType.IR:
                return "r";
            case eSignalType.SerialControl:
                return "s";
            case eSignalType.Ps2:
                return "p";
            default:
                SendMessageToViewModel($"Signal with type {type} is not supported");
                return string.Empty;
        }
    }

    /// <summary>
    /// Sends "&lt;parent&gt; g &lt;name&gt;" and returns group 2 of the reply. It returns an empty
    /// string when the node is disabled or offline, when the request failed, or on a blank,
    /// undefined, unmatched or throwing read, so callers cannot tell a missing value from an empty
    /// one.
    /// </summary>
    public async Task<string> GetParameter(string parent, string paramName, CancellationToken cts)
    {
        try
        {
            if (!Enabled || !Online)
                return string.Empty;

            TelnetRequestContainer query = new($"{parent} g {paramName}", SOL);

            TelnetRequestContainer response = await client.Enqueue(query, cts);

            if (response.Status != requestStatus.recieved)
            {
                _logger.LogDebug("Response doesn't indicate success [{0}][{1}][{2}]", response.Status, response.Request,
                    response.Response);
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(response.Response))
                return string.Empty;

            if (response.Response.Contains("not defined"))
            {
                // Names in paramsWithEmptyResponse return quietly; any other undefined name is
                // logged before the empty result.
                if (paramsWithEmptyResponse.Value.Select(x => paramName.Contains(x)).Any(x => x))
                    return string.Empty;

                _logger.LogError($"{Hostname} parameter {paramName} is not defined");

                return string.Empty;
            }

            var match = GetParamRegex.Match(response.Response);

            if (match.Success)
                return match.Groups[2].ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }

        return string.Empty;
    }

    /// <summary>
    /// Success means the reply starts with the echoed save command followed directly by the prompt.
    /// </summary>
    public async Task<bool> SaveParameters(CancellationToken cts)
    {
        try
        {
            if (!Enabled || !Online)
                return false;

            var cmd = $"astparam save";
            TelnetRequestContainer req = new(cmd, SOL);

            req = await client.Enqueue(req, cts);

            if (string.IsNullOrWhiteSpace(req.Response))
                return false;

            return req.Response.StartsWith(cmd + "\r\n/ #");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return false;
        }
    }

    /// <summary>
    /// Writes the pairs one by one and keeps going after a failed write. The save runs only when
    /// every write succeeded, and its result counts toward the return value. An empty dictionary
    /// returns true, or the save result when save is set.
    /// </summary>
    public async Task<bool> SetParameters(IDictionary<string, string> keyValuePairs, CancellationToken cts,
        bool save = false)
    {
        try
        {
            if (!Enabled || !Online)
                return false;

            List<bool> results = new List<bool>();

            foreach (var pair in keyValuePairs)
                results.Add(await SetParameter(pair.Key, pair.Value, cts));

            if (save)
            {
                if (results.All(x => x))
                    results.Add(await SaveParameters(cts));
            }

            return results.All(x => x);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return false;
        }
    }

    public async Task<bool> SetParameter(string paramName, string value, CancellationToken cts, bool save = false)
    {
        bool result = false;
        try
        {
            if (!Enabled || !Online)
                return false;

            var cmd = $"{ASTPARAM} s {paramName} {value}";
            TelnetRequestContainer req = new(cmd, SOL);

            req = await client.Enqueue(req, cts);
            
            if (cts.IsCancellationRequested)
                return false;

            if (string.IsNullOrWhiteSpace(req.Response))
                return false;

            // With an empty value, success needs a remove line naming the parameter between the
            // echo and the prompt; otherwise the prompt must follow the echo directly.
            if (string.IsNullOrEmpty(value))
                result = req.Response.StartsWith($"{cmd}\r\nremove \"{paramName}\"\r\n/ #");
            else
                result = req.Response.StartsWith($"{cmd}\r\n/ #");

            if (result && save)
                result = await SaveParameters(cts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }

        return result;
    }

    /// <summary>
    /// Reads the node's hostname and checks it for the Tx prefix first, then for Rx; a hostname
    /// containing both counts as Tx, and one with neither as None.
    /// </summary>
    public async Task<eNodeType> CheckType(CancellationToken cts)
    {
        try
        {
            if (!Enabled || !Online)
                return eNodeType.None;

            TelnetRequestContainer query = new("hostname", SOL);

            query = await client.Enqueue(query, cts);

            if (cts.IsCancellationRequested)
                return eNodeType.None;

            if (string.IsNullOrWhiteSpace(query.Response))
                return eNodeType.None;

            if (query.Response.Contains(AstPrefix.Tx))
                return eNodeType.Tx;

            if (query.Response.Contains(AstPrefix.Rx))
                return eNodeType.Rx;

            return eNodeType.None;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return eNodeType.None;
        }
    }

    public async Task GetStreamIp(CancellationToken cts)
    {
        try
        {
            // StreamIp becomes empty whenever the read fails, because GetParameter returns an
            // empty string then.
            StreamIp = await GetParameter(LMPARAM, "MY_IP", cts);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }
    }

    public async Task GetRoutingState(IEnumerable<eSignalType> signalTypes, CancellationToken cts)
    {
        try
        {
            // "r" - ir
            // "a"- audio
            // "v"- video
            // "c"- control //obsolete
            // "u"- com
            // "s" - serial 
            // "p" - ps/2

            bool changeocured = false;

            foreach (var type in signalTypes)
            {
                var typeSymbol = SignalTypeConverter(type);

                // An unconvertible type ends the loop, so the types after it are not read on this
                // call.
                if (string.IsNullOrEmpty(typeSymbol))
                    break;

                var state = await GetParameter(ASTPARAM, $"ch_select_{typeSymbol}", cts);

                if(RoutingState[type] == state)
                    continue;

                RoutingState[type] = state;
                changeocured = true;
            }

            // However many values changed, one RoutingState notification and one
            // InvokePowerSequence call follow.
            if(changeocured)
            {
                this.OnPropertyChanged(nameof(RoutingState));

                InvokePowerSequence?.Invoke();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }
    }

    /// <summary>
    /// A blank reply returns -1 at once; a reply with no match is logged and the next command is
    /// tried; -1 is returned when none match or on an exception.
    /// </summary>
    public async Task<float> GetFwVersion(CancellationToken cts)
    {
        try
        {
            if (!Enabled || !Online)
                return -1.0f;

            foreach (var fwVerCommand in fwVerCommands.Value)
            {
                TelnetRequestContainer query = new(fwVerCommand, SOL);

                query = await client.Enqueue(query, cts);

                if (string.IsNullOrWhiteSpace(query.Response))
                    return -1.0f;

                var match = fwVerRegex.Match(query.Response);

                // Substring(1) drops the leading A; the invariant culture keeps the dot as the
                // decimal separator under any locale.
                if (match.Success)
                    return float.Parse(match.ToString().Substring(1), CultureInfo.InvariantCulture);

                _logger.LogError("Couldn't parse FW version from [{0}]", query.Response);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
        }

        return -1.0f;
    }

    /// <summary>
    /// Builds "e &lt;action&gt;" and appends the args joined by "::", e.g. videostream with an IP
    /// and "va" gives "e videostream::&lt;ip&gt;::va". It then reads lmparam STATE and parses it as
    /// the result. It returns 0 when disabled, offline, cancelled, unparsable or failing.
    /// </summary>
    public async Task<eLinkManagerState> LinkManager(eLinkManagerActions action, IEnumerable<string> args = null,
        CancellationToken cts = default(CancellationToken))
    {
        // Holds pollSemaphore for the whole exchange so a poll tick cannot slip its requests in
        // between; the wait does not observe cts.
        await pollSemaphore.WaitAsync();

        try
        {
            if (!Enabled || !Online)
                return 0;

            var command = string.Empty;

            if (args != null)
                command = $"e {Enum.GetName(typeof(eLinkManagerActions), action)}::{string.Join("::", args)}";
            else
                command = $"e {Enum.GetName(typeof(eLinkManagerActions), action)}";

            eLinkManagerState result = 0;

            if (!string.IsNullOrWhiteSpace(command))
            {
                TelnetRequestContainer query = new(command, SOL);

                // The reply to the command itself is not checked; STATE read afterwards decides
                // the result.
                await client.Enqueue(query, cts);
                var lmState = await GetParameter(LMPARAM, "STATE", cts);
                if (cts.IsCancellationRequested)
                    return 0;

                
                // A failed TryParse leaves result at 0.
                Enum.TryParse(lmState, out result);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return 0;
        }
        finally
        {
            pollSemaphore.Release();
        }
    }

    public async Task<eLinkManagerState> SetStream(IEnumerable<eSignalType> signalType, string ip, CancellationToken cts)
    {
        try
        {
            if (!Enabled || !Online)
                return 0;

            // The second argument concatenates the codes, e.g. Video and Audio give "va".
            var args = new List<string>()
                { ip, string.Join("", signalType.Select(x => SignalTypeConverter(x))) };

            var result = await LinkManager(eLinkManagerActions.videostream, args, cts);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");

            return 0;
        }
    }

    public async Task<bool> SetVideowall(NodeVideowallParameters Parameters, CancellationToken cts)
    {
        // Unlike LinkManager, this wait observes cts; a cancel seen just after the semaphore is
        // taken releases it and returns false.
        await pollSemaphore.WaitAsync(cts);

        if(cts.IsCancellationRequested)
        {
            pollSemaphore.Release();
            return false;
        }

        bool result = false;
        try
        {
            if (!Enabled || !Online)
                return false;

            if (Parameters.Type == eVideowallType.None && Parameters.PositionX == -1 | Parameters.PositionY == -1)
            {
                SendMessageToViewModel("Videowall position is null, try to assign endpoint again");

                return false;
            }

            // Offsets shift the rectangle and the result is clamped to 0..SCALE, e.g. TopLeftX 10
            // with OffsetX -20 gives -10, which becomes 0.
            var TopLeftX = Parameters.TopLeftX + Parameters.OffsetX;
            var TopLeftY = Parameters.TopLeftY + Parameters.OffsetY;
            var BottomRightX = Parameters.BottomRightX + Parameters.OffsetX;
            var BottomRightY = Parameters.BottomRightY + Parameters.OffsetY;

            if (TopLeftX < 0) TopLeftX = 0;
            if (TopLeftY < 0) TopLeftY = 0;
            if (BottomRightX > IOverIpExtenions.SCALE) BottomRightX = IOverIpExtenions.SCALE;
            if (BottomRightY > IOverIpExtenions.SCALE) BottomRightY = IOverIpExtenions.SCALE;

            var cmdEnable = $"e e_vw_enable_{TopLeftX}_{TopLeftY}_{BottomRightX}_{BottomRightY}_{apiVersion}";
            TelnetRequestContainer query = new(cmdEnable, SOL);

            TelnetRequestContainer response = await client.Enqueue(query, cts);

            // A step succeeds when the reply is the echo followed by the prompt or begins with the
            // prompt; anything else stops the sequence before rotation.
            if (cts.IsCancellationRequested || string.IsNullOrWhiteSpace(response.Response) ||
                !response.Response.StartsWith(cmdEnable + "\r\n/ #") && !response.Response.StartsWith(SOL))
                return false;

            var cmdRotate = $"e e_vw_rotate_{(int)Parameters.Rotation}";
            query = new(cmdRotate, SOL);

            response = await client.Enqueue(query, cts);

            if (cts.IsCancellationRequested || string.IsNullOrWhiteSpace(response.Response) ||
                !response.Response.StartsWith(cmdRotate + "\r\n/ #") && !response.Response.StartsWith(SOL))
                return false;

            // The rectangle and rotation are sent as commands; the wall flag and wall id are then
            // written as parameters and saved.
            var param = new Dictionary<string, string>
                { { "en_video_wall", "y" }, { "blav_Videowall_id", Parameters.VideowallId } };
            result = await SetParameters(param, cts, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return false;
        }
        finally
        {
            // The cached VideowallId and IsInVideoWallMode change only after every step and the
            // save succeeded.
            pollSemaphore.Release();
            if (result)
            {
                VideowallId = Parameters.VideowallId;
                IsInVideoWallMode = true;
            }
        }

        return result;
    }

    /// <summary>
    /// Same as the overload below, with no cancellation.
    /// </summary>
    public Task<bool> DisableVideoWall() => DisableVideoWall(default);
    /// <summary>
    /// Undoes SetVideowall in the same order: a zero rectangle, rotation 0, then clearing and
    /// saving the wall flag and id; each step must succeed before the next one runs.
    /// </summary>
    public async Task<bool> DisableVideoWall(CancellationToken cts = default)
    {
        if (!Online)
            return false;

        await pollSemaphore.WaitAsync();

        bool result = false;
        bool wallCleared = false;
        bool rotationReset = false;
        try
        {
            var cmd = $"e e_vw_enable_0_0_0_0_{apiVersion}";
            TelnetRequestContainer query = new(cmd, SOL);

            TelnetRequestContainer response = await client.Enqueue(query, cts);
            
            if (cts.IsCancellationRequested)
                return false;

            wallCleared = !cts.IsCancellationRequested && !string.IsNullOrWhiteSpace(response.Response) &&
                      (response.Response.StartsWith(cmd + "\r\n/ #") || response.Response.StartsWith(SOL));

            if (!wallCleared)
                return false;

            var cmdRotate = "e e_vw_rotate_0";
            query = new(cmdRotate, SOL);

            response = await client.Enqueue(query, cts);

            rotationReset = !cts.IsCancellationRequested && !string.IsNullOrWhiteSpace(response.Response) &&
                        (response.Response.StartsWith(cmdRotate + "\r\n/ #") || response.Response.StartsWith(SOL));

            if (!rotationReset)
                return false;

            var param = new Dictionary<string, string> { { "en_video_wall", "n" }, { "blav_Videowall_id", "" } };
            result = await SetParameters(param, cts, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "");
            return false;
        }
        finally
        {
            pollSemaphore.Release();
            if (result && wallCleared && rotationReset)
            {
                IsInVideoWallMode = false;
                VideowallId = "";
            }
        }

        return result && wallCleared && rotationReset;
    }

    /// <summary>
    /// Rejects parameters meant for another node, enables and connects, then applies the wall; a
    /// failed login is caught by SetVideowall's own Online check.
    /// </summary>
    public async Task<bool> EnableVideoWall(NodeVideowallParameters nodeParams, CancellationToken cts)
    {
        if (nodeParams is null)
            ThrowHelper.ThrowArgumentNullException(nameof(nodeParams));

        if (!Id.Equals(nodeParams.DestinationId))
            ThrowHelper.ThrowArgumentOutOfRangeException(nameof(nodeParams), nodeParams,
                "NodeId doesn't match with Controller Id");

        await Enable(cts);

        if (!Enabled)
            return false;

        return await SetVideowall(nodeParams, cts);
    }

    /// <summary>
    /// Reads the four coordinates and counts blank or non-numeric ones as 0; any positive value
    /// means videowall mode, and the stored wall id is then read and checked.
    /// </summary>
    public async Task<bool> IsVideowallEnabled(CancellationToken cts)
    {
        List<int> results = new();

        foreach (var coord in vwCoardinates.Value)
        {
            var data = await GetParameter(ASTPARAM, coord, cts);

            if (string.IsNullOrWhiteSpace(data) || !int.TryParse(data, out int result))
                results.Add(0);
            else
                results.Add(result);
        }
        
        // Negative coordinates with no positive one match neither branch and leave
        // IsInVideoWallMode as it was.
        if (results.Any(x => x > 0))
        {
            IsInVideoWallMode = true;
            var vwId = await GetParameter(ASTPARAM, "blav_Videowall_id", cts);
            VideowallId = vwId;
            if (string.IsNullOrWhiteSpace(VideowallId) || !VideoWallIsValid(Id, VideowallId))
            {
                // DisableVideoWall takes the poll semaphore itself, which the poll may hold here,
                // so it is started without awaiting and runs once the caller releases it.
                DisableVideoWall(cts).FireAndForgetSafeAsync(this);
            }
        }
        else if (results.All(x => x == 0))
            IsInVideoWallMode = false;

        return IsInVideoWallMode;
    }

    /// <summary>
    /// IsVideowallEnabled calls this with this node's Id and the wall id read from the device
    /// whenever that id is non-blank; a false result starts DisableVideoWall.
    /// </summary>
    internal Func<string, string, bool> VideoWallIsValid { get; set; }

    /// <summary>
    /// Sends reboot with the echoed command, not the prompt, as the end text and ignores the reply.
    /// It then closes the client and waits five seconds; polling reconnects once the node is back.
    /// </summary>
    public async Task Restart()
    {
        var res = await client.Enqueue(new TelnetRequestContainer("reboot", "reboot\r\n"), CancellationToken.None);

        await client.Close(false);

        await Task.Delay(TimeSpan.FromSeconds(5));
    }

    public async Task ShowOSD(string message, double R, double G, double B, double A, int timeout = 15, int size = 60,
        CancellationToken cts = default)
    {
        var R_H = (int)(R * 255);
        var G_H = (int)(G * 255);
        var B_H = (int)(B * 255);
        var A_H = (int)(A * 255);
        // Each channel from 0..1 is scaled to 0..255 and truncated, then printed as 0xAARRGGBB,
        // e.g. R=1, G=0.5, B=0, A=1 gives 0xFFFF7F00.
        var hexCode = $"0x{A_H:X2}{R_H:X2}{G_H:X2}{B_H:X2}";

        // The escaped message goes into a "::"-separated argument, and the whole argument is
        // wrapped in double quotes for the shell.
        await client.Enqueue(
            new TelnetRequestContainer(
                $"e \"e_osd_on_str::0::480::31::0::{timeout}::{EscapeForDoubleQuotes(message)}::{size}::{hexCode}\"", SOL),
            cts);
    }

    /// <summary>
    /// Escapes the characters a shell still interprets inside double quotes; backslash goes first
    /// so the backslashes added later are not doubled; null stays null.
    /// </summary>
    private static string EscapeForDoubleQuotes(string value) =>
        value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");

    /// <summary>
    /// Reads the three serial parameters. When any of them differs from the expected n, n, y
    /// values, it writes and saves all three and reboots the node once the save has succeeded.
    /// </summary>
    public async Task Rs232UpdateSettings(Dto dto, CancellationToken cts)
    {
        string no_soip = string.Empty, soip_type2 = string.Empty, soip_guest_on = string.Empty;
        try
        {
            no_soip = await GetParameter(ASTPARAM, "no_soip", cts);
            soip_type2 = await GetParameter(ASTPARAM, "soip_type2", cts);
            soip_guest_on = await GetParameter(ASTPARAM, "soip_guest_on", cts);
        }
        finally
        {
            // This check also runs when a read threw; empty values then differ from the expected
            // ones and force the write and save, and the reboot once they went through.
            if (no_soip != "n" || soip_type2 != "n" || soip_guest_on != "y")
            {
                if (await SetParameters(new Dictionary<string, string>
                {
                    { "no_soip", "n" },
                    { "soip_type2", "n" },
                    { "soip_guest_on", "y" },
                }, cts, save: true))
                    await Restart();
            }
        }
    }

    /// <summary>
    /// Sets the port to 9600 baud and writes the text with printf, so printf expands backslash
    /// escapes in it; the raw reply is returned with echo and prompt included.
    /// </summary>
    public async Task<string> Rs232Send(string command, CancellationToken cts)
    {
        const string cmdTemplate = "stty 9600 -F /dev/ttyS0;printf '{0}' > /dev/ttyS0";

        // Each single quote closes the quoted string, adds an escaped quote and reopens it ('\''),
        // so the text stays one printf argument.
        var cmd = string.Format(cmdTemplate, command?.Replace("'", "'\\''"));
        TelnetRequestContainer req = new TelnetRequestContainer(cmd, SOL);

        TelnetRequestContainer resp = await client.Enqueue(req, cts);

        var rx = resp.Response;

        _logger.LogDebug($"ast {this.Hostname}:{this.Port} rs232 Tx:'{resp.Request}' Rx:'{rx}'");

        return rx;
    }

    /// <summary>
    /// The reply text is turned back into bytes as ASCII; a null reply stays null.
    /// </summary>
    public async Task<byte[]> Rs232Send(byte[] command, CancellationToken cts)
    {
        var ret = await Rs232Send(ConvertByteArray(command), cts);
        return ret is null ? null : Encoding.ASCII.GetBytes(ret);
    }

    /// <summary>
    /// Each byte becomes \x plus its hex value without padding, e.g. 0x0D gives \xD, which printf
    /// turns back into a byte.
    /// </summary>
    private static string ConvertByteArray(byte[] array) => array.Select(x => $"\\x{x:X}").Combine();

    /// <summary>
    /// Reads the backing field, so it follows Message and is raised together with it.
    /// </summary>
    public bool MessageShow
    {
        get => !string.IsNullOrWhiteSpace(message);
    }

    internal void SendMessageToViewModel(string message)
    {
        Message = message;
    }

    /// <summary>
    /// Any other IIpNodeDevice implementation is never equal to a node.
    /// </summary>
    public bool Equals(IIpNodeDevice other)
    {
        if (other is null)
            return false;

        if (other is not NodeController otherNode)
            return false;

        return Equals(otherNode);
    }

    public override bool Equals(object? obj)
    {
        return obj is NodeController otherNode && Equals(otherNode);
    }

    /// <summary>
    /// Compares identity, connection and display fields with case-sensitive ordinal string
    /// equality; Number, Type and runtime state are ignored.
    /// </summary>
    public bool Equals(NodeController? obj)
    {
        if (obj is null)
            return false;

        if (!Id.Equals(obj.Id))
            return false;

        if (!GroupId.Equals(obj.GroupId))
            return false;

        if (!Hostname.Equals(obj.Hostname))
            return false;

        if (!Port.Equals(obj.Port))
            return false;

        if (!Username.Equals(obj.Username))
            return false;

        if (!Password.Equals(obj.Password))
            return false;

        if (!Name.Equals(obj.Name))
            return false;

        if (!ButtonColor.Equals(obj.ButtonColor))
            return false;

        return true;
    }

    /// <summary>
    /// Sums the hash codes of the fields that Equals compares, so nodes that compare equal get
    /// equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        return (Id.GetHashCode() + GroupId.GetHashCode() + Hostname.GetHashCode() + Port.GetHashCode() +
                Username.GetHashCode() + Port.GetHashCode() + Password.GetHashCode() + Name.GetHashCode() +
                ButtonColor.GetHashCode()).GetHashCode();
    }
}
