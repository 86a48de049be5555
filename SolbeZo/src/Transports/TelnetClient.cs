/*
 * Runs a Telnet session over a TcpClient: Open connects, Login walks the user-name and password
 * prompts, and Enqueue sends commands one at a time and waits for each reply. Enqueue puts a
 * request on sendQueue and, if no other caller is draining it, runs ProcessQueue. ProcessQueue
 * writes each command, reads until its end marker and files the result in the response dictionary
 * under its Sequence, where each caller polls for its own entry. Reads poll the socket, answer
 * Telnet option negotiation in ParseTelnet and stop at a marker or after ten delays. Open creates
 * the socket and the CancellationTokenSource that Write, Read and the queue check, so it must run
 * before them; Close cancels that source and drops the socket.
 */
using SolbeZo.Abstractions;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Transports
{


    internal class TelnetClient
    {
        /// <summary>
        /// Raised synchronously for timeout, socket and TcpException failures in Login, and for
        /// read timeouts and IO errors in ProcessQueue.
        /// </summary>
        public event TransportExceptionHandler Error;
        /// <summary>
        /// Read makes at most this many poll-and-delay rounds, so one read waits up to 10 ×
        /// TimeOutMs: 2 s at the default 200 ms, 5 s at the login default.
        /// </summary>
        const short repeatCount = 10;
        /// <summary>
        /// When set, every buffer Read collects, matched or not, is appended to ConsoleOutput.
        /// </summary>
        public bool ConsoleEnabled { get; set; } = false;
        public StringBuilder ConsoleOutput { get; private set; } = new StringBuilder();
        public bool IsConnected
        {
            get
            {
                try
                {
                    // A client disposed by Open or Close between the null check and this read
                    // throws ObjectDisposedException, which is reported as not connected.
                    return tcpSocket?.Connected ?? false;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Set by Login once the command prompt is seen, cleared by Close.
        /// </summary>
        public bool IsSignedIn { get; private set; }
        /// <summary>
        /// Local time of the latest failed Login; DateTime.MinValue until one happens.
        /// </summary>
        public DateTime LastErrorTimestamp { get; private set; } = DateTime.MinValue;
        private string Hostname { get; set; }
        private int Port { get; set; }
        /// <summary>
        /// Held by ProcessQueue while it drains; Enqueue reads its count to decide whether it must
        /// start draining itself.
        /// </summary>
        private SemaphoreSlim queueIsRunning = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes Read so two callers never consume the same incoming bytes.
        /// </summary>
        private SemaphoreSlim readSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Serializes writes so the bytes of two commands do not interleave on the stream.
        /// </summary>
        private SemaphoreSlim sendSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Held by Open and Close so connecting and tearing down never overlap.
        /// </summary>
        private SemaphoreSlim socketStartStopLock = new SemaphoreSlim(1, 1);
        private TcpClient tcpSocket;
        /// <summary>
        /// Replaced on each Open and cancelled by Close; once cancelled, Write does nothing, Read
        /// returns empty text and the queue stops.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Delay between socket polls in Read and between checks in Enqueue's wait loop; Login
        /// raises it for its steps.
        /// </summary>
        private int TimeOutMs;
        private ConcurrentQueue<TelnetRequestContainer> sendQueue;
        /// <summary>
        /// Filled by ProcessQueue under each request's Sequence and emptied by the Enqueue call
        /// waiting for that key.
        /// </summary>
        private ConcurrentDictionary<string, TelnetRequestContainer> response;
        private readonly string _byeSequence;
        private readonly string _startOfLine;
        private readonly string _loginStepDelimeter;
        /// <summary>
        /// Prompt first, then delimiter; a read stopping at either lets Login work whether or not
        /// the server asks for credentials.
        /// </summary>
        private readonly string[] _loginStepDelimeterExtended;

        // IAC - interpret as command:
        const byte IAC = 255;
        const byte DONT = 254;
        const byte DO = 253;
        const byte WONT = 252;
        const byte WILL = 251;
        // Telnet options:
        const byte SUPPRESS_GO_AHEAD = 3;
        readonly private Microsoft.Extensions.Logging.ILogger _logger;
        /// <summary>
        /// Only logger is checked, and null throws ArgumentException. By default a login prompt
        /// ends in the Colon delimiter, the shell prompt is "/ #", "exit" ends the session and each
        /// read poll waits 200 ms.
        /// </summary>
        public TelnetClient(string Hostname,
                            int Port,
                            Microsoft.Extensions.Logging.ILogger logger,
                            string loginStepDelimeter = TelnetControlCharacters.Colon,
                            string startOfLine = "/ #",
                            string byeSequence = "exit",
                            int readTimeout = 200
            )
        {
            if (logger == null)
                ThrowHelper.ThrowArgumentException(nameof(logger));
            _logger = logger;
            this.Hostname = Hostname;
            this.Port = Port;
            sendQueue = new ConcurrentQueue<TelnetRequestContainer>();
            response = new ConcurrentDictionary<string, TelnetRequestContainer>();
            _byeSequence = byeSequence;
            _startOfLine = startOfLine;
            _loginStepDelimeter = loginStepDelimeter;
            _loginStepDelimeterExtended = new[] { _startOfLine, _loginStepDelimeter };
            TimeOutMs = readTimeout;
        }

        /// <summary>
        /// The read-poll delay the login steps use when the caller names none: 500 ms, so each
        /// step may take up to 5 seconds.
        /// </summary>
        public const int DefaultLoginTimeOutMs = 500;

        public Task<ConnectionResult> Login(string Username, string Password, CancellationToken cts = default) =>
            Login(Username, Password, DefaultLoginTimeOutMs, cts);

        /// <summary>
        /// Returns Online once the command prompt is seen, Success when the credential steps ran
        /// but no final prompt ended the reply, Canceled on cancellation, Offline on connect,
        /// socket and read-timeout failures, and Unknown when the first reply ends in neither
        /// marker or an unexpected error is logged.
        /// </summary>
        public async Task<ConnectionResult> Login(string Username, string Password, int LoginTimeOutMs, CancellationToken cancelFromSource)
        {
            // Saved so the finally block gives the caller's poll delay back.
            var OldTimeOutMs = TimeOutMs;
            try
            {
                // A live session is ended with the bye sequence first, so a repeated Login starts
                // over on a new socket.
                if (IsConnected && wasOpened)
                    await Close(true);
                // A cancel before sign-in closes the socket without the bye sequence; that cancels
                // cts, so the pending Read returns empty text and Login reports Canceled.
                cancelFromSource.Register(async () =>
                {
                    if (IsSignedIn || !wasOpened)
                        return;
                    await Close(false);
                });
                await Open(Hostname, Port);
                // A cancel that arrived during the connect is reported as Offline, not Canceled.
                if (!IsConnected || cancelFromSource.IsCancellationRequested)
                {
                    await Close(false);
                    return ConnectionResult.Offline;
                }
                // Login prompts can be slow, so the per-poll delay is raised for the login steps
                // and restored on every way out, a cancellation or an exception too.
                TimeOutMs = LoginTimeOutMs;
                // The first reply ends at the user-name prompt, or at the command prompt when the
                // server asks for no login.
                var line = await Read(_loginStepDelimeterExtended);
                if (cancelFromSource.IsCancellationRequested)
                    return ConnectionResult.Canceled;
                // Trailing spaces are trimmed first, so a reply ending in the delimiter plus a
                // space still counts as the user-name prompt.
                if (line.TrimEnd().EndsWith(_loginStepDelimeter))
                {
                    await this.WriteLine(Username);
                    line = await Read(_loginStepDelimeterExtended);
                    if (line.TrimEnd().EndsWith(_loginStepDelimeter) && !cancelFromSource.IsCancellationRequested)
                    {
                        await this.WriteLine(Password);
                        // Only the command prompt ends the password step: a reply without it makes
                        // Read time out, and Login returns Offline through the TimeoutException
                        // handler.
                        line = await Read(_startOfLine);
                        if (line.TrimEnd().EndsWith(_startOfLine) && !cancelFromSource.IsCancellationRequested)
                            IsSignedIn = true;
                    }
                    else if (line.TrimEnd().EndsWith(_startOfLine) && !cancelFromSource.IsCancellationRequested)
                        IsSignedIn = true;
                    TimeOutMs = OldTimeOutMs;
                    return IsSignedIn ? ConnectionResult.Online : ConnectionResult.Success;
                }
                if (line.TrimEnd().EndsWith(_startOfLine))
                {
                    IsSignedIn = true;
                    TimeOutMs = OldTimeOutMs;
                    return ConnectionResult.Online;
                }
                TimeOutMs = OldTimeOutMs;
                // Reached when the first reply holds a marker but ends in neither, or is empty
                // because the socket dropped.
                return ConnectionResult.Unknown;
            }
            catch (TaskCanceledException)
            {
                setErrorTimeStamp();
                return ConnectionResult.Canceled;
            }
            catch (TimeoutException tex)
            {
                setErrorTimeStamp();
                Error?.Invoke(tex);
                return ConnectionResult.Offline;
            }
            catch (SocketException sockex)
            {
                setErrorTimeStamp();
                Error?.Invoke(sockex);
                return ConnectionResult.Offline;
            }
            catch (TcpClientExtensions.TcpException tcpex)
            {
                setErrorTimeStamp();
                Error?.Invoke(tcpex);
                return ConnectionResult.Offline;
            }
            catch (AggregateException aggregateEx)
            {
                // A connect can surface its socket error wrapped in an AggregateException; only
                // that case counts as Offline.
                if (aggregateEx.InnerException is SocketException sockex2)
                {
                    setErrorTimeStamp();
                    Error?.Invoke(sockex2);
                    return ConnectionResult.Offline;
                }
                setErrorTimeStamp();
                _logger.LogError(aggregateEx, "");
                return ConnectionResult.Unknown;
            }
            catch (Exception ex)
            {
                setErrorTimeStamp();
                _logger.LogError(ex, "");
                return ConnectionResult.Unknown;
            }
            finally
            {
                TimeOutMs = OldTimeOutMs;
            }
        }

        

        private void setErrorTimeStamp()
        {
            LastErrorTimestamp = DateTime.Now;
        }
        /// <summary>
        /// cts comes from Open, so this must not run before Open. A failing socket closes the
        /// session without the bye sequence; a shut-down or disposed socket returns quietly, other
        /// IO errors rethrow as IOException("Socket error"), and cancellation is swallowed.
        /// </summary>
        internal async Task Write(byte[] cmd)
        {
            if (cts.IsCancellationRequested)
                return;
            await sendSemaphore.WaitAsync();
            try
            {
                await tcpSocket.GetStream().WriteAsync(cmd, 0, cmd.Length, cts.Token);
            }
            catch (IOException ex) // Socket issues
            {
                if (wasOpened)
                    await Close(false);
                if (ex.Message.Contains("The socket has been shut down"))
                    return;
                throw new IOException("Socket error", ex);
            }
            catch (ObjectDisposedException) // Socket is no longer available
            {
                if (wasOpened)
                    await Close(false);
                return;
            }
            catch (TaskCanceledException)
            {
                return;
            }
            finally
            {
                sendSemaphore.Release();
            }
        }
        Task<string> Read(string readUntil) => Read(new[] { readUntil });
        /// <summary>
        /// Rounds of ParseTelnet then a TimeOutMs delay repeat until the text holds any marker, the
        /// socket drops, cts is cancelled or ten rounds pass. The whole collected text is returned,
        /// not just up to the marker. Example at 200 ms: a prompt arriving 700 ms in is picked up
        /// by the fifth round's parse at 800 ms and returned after that round's delay, about 1 s
        /// in.
        /// </summary>
        private async Task<string> Read(string[] readUntil)
        {
            await readSemaphore.WaitAsync();
            try
            {
                // Not connected or already cancelled gives empty text, not a timeout.
                if (!IsConnected || cts.IsCancellationRequested)
                    return string.Empty;
                var repeat = 0;
                var sb = new StringBuilder();
                string buf = string.Empty;
                do
                {
                    ParseTelnet(sb);
                    // Cancelling cts during this delay throws TaskCanceledException, which the
                    // catch below turns into empty text.
                    await Task.Delay(TimeOutMs, cts.Token); //some kind of delay is required.
                    repeat++;
                    buf = sb.ToString();
                } while (!cts.IsCancellationRequested
                        && IsConnected
                        && repeat < repeatCount // we can adjust this as we get better results
                        && !readUntil.Any(x => buf.Contains(x)));
                if (ConsoleEnabled)
                    ConsoleOutput.Append(buf);
                // A read that ended because the socket dropped, with no marker seen, is reported
                // as a TimeoutException too.
                if (readUntil.Any(x => buf.Contains(x)))
                {
                    return buf;
                }
                else
                    throw new TimeoutException($"No response were received, buffer was [[{buf}]] reading till:[[{string.Join(",",readUntil)}]] repeat: [[{repeat}]]");
            }
            catch (TaskCanceledException)
            {
                return string.Empty;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Other failures, such as stream errors in ParseTelnet, are wrapped in a plain
                // Exception, which Login maps to Unknown.
                throw new Exception("Read failed", ex);
            }
            finally
            {
                readSemaphore.Release();
            }
        }


        /// <summary>
        /// True from a successful Open until Close clears it; Close, Write and the Login cancel
        /// callback check it so a session is torn down once.
        /// </summary>
        private bool wasOpened = false;

        /// <summary>
        /// Any old socket is disposed and a new socket and cts are made under socketStartStopLock.
        /// The connect has a 5-second limit, and wasOpened is set only after it returns, so a
        /// failed connect leaves it false and the exception reaches the caller.
        /// </summary>
        public async Task Open(string hostname, int port)
        {
            await socketStartStopLock.WaitAsync();
            try
            {
                if (tcpSocket != null)
                {
                    tcpSocket.Close();
                    tcpSocket.Dispose();
                    tcpSocket = null;
                }
                tcpSocket = new TcpClient();
                cts = new CancellationTokenSource();
                await tcpSocket.ConnectWithTimeout(hostname, port, TimeSpan.FromSeconds(5), cts.Token, _logger);
                wasOpened = true;
            }
            finally
            {
                socketStartStopLock.Release();
            }
        }

        /// <summary>
        /// A second call finds wasOpened false and only logs. Errors inside are logged and not
        /// rethrown.
        /// </summary>
        public async Task Close(bool sendExit)
        {
            await socketStartStopLock.WaitAsync();
            try
            {
                if (wasOpened)
                {
                    // Cleared first, so a bye write that fails does not call Close again and wait
                    // on the lock held here.
                    wasOpened = false;
                    if (IsConnected && sendExit)
                    {
                        // The bye sequence is written while the lock is held and the socket is
                        // still alive, then it is given time to go out. A peer that has gone fails
                        // the write, and the session is closed all the same.
                        try
                        {
                            await this.WriteLine(_byeSequence);
                            await Task.Delay(100);
                        }
                        catch (IOException)
                        {
                        }
                    }
                    // Cancelling first ends pending reads, the queue loop and Enqueue waits, and
                    // the pause gives them time to notice before the socket is disposed.
                    cts?.Cancel();
                    await Task.Delay(100);
                    tcpSocket?.Close();
                    tcpSocket?.Dispose();
                    IsSignedIn = false;
                    tcpSocket = null;
                }
                _logger.LogDebug($"TelnetClient {Hostname}:{Port} was closed!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
            }
            finally
            {
                socketStartStopLock.Release();
            }
        }
        /// <summary>
        /// Drains only bytes already buffered, so it never blocks. Text bytes become chars one byte
        /// at a time, so only single-byte text comes through intact. Telnet negotiation and ENQ are
        /// answered on the same stream.
        /// </summary>
        private void ParseTelnet(StringBuilder sb)
        {
            while (tcpSocket?.Available > 0 && cts?.IsCancellationRequested == false)
            {
                var stream = tcpSocket.GetStream();

                int b = stream.ReadByte();
                switch (b)
                {
                    // -1 means end of stream; the loop goes on only while Available reports bytes.
                    case -1:
                        continue;
                    case 0x01: //SOH character (block mode)
                        sb.Append("\n \n");
                        continue;
                    case 0x02: //STX Character(block mode)
                        sb.Append("\t");
                        continue;
                    case 0x03: //ETX Character(block mode)
                        sb.Append("^C");
                        continue;
                    case 0x04: //EOT Character(block mode)
                        sb.Append("^D");
                        continue;
                    case 0x05: //ENQ Character(block mode)
                        // ENQ is answered at once with ACK and is not added to the text.
                        stream.WriteByte(0x06);
                        continue;
                    case 0x06: //ACK Character(block mode)
                        continue;
                    case 0x07://BEL
                        sb.Append("🔔");
                        continue;
                    case 0x08: //BS
                        continue;
                    // Cases ending in break reach the append below and keep the byte as a char;
                    // cases ending in continue drop or replace it.
                    case 0x09: //HT
                    case 0x0A://LF
                        break;
                    case 0x0B://VT
                    case 0x0C://FF
                        sb.Append(Environment.NewLine);
                        continue;
                    case 0x0D://CR
                    case 0x0E://SO
                    case 0x0F://SI
                    case 0x10://DLE
                    case 0x11://DC1
                    case 0x12://DC2
                    case 0x13://DC3
                    case 0x14://DC4
                        break;
                    case 0x15://NAK
                        sb.Append("NAK: Retransmit last message.");
                        _logger.LogDebug("ERROR NAK: Retransmit last message.");
                        continue;
                    case 0x1F://US
                        sb.Append(",");
                        continue;
                    default:
                        // IAC starts a command: the next byte is the verb and, for WILL, WONT, DO
                        // and DONT (251 to 254), a third byte names the option.
                        if (b == IAC)
                        {
                            int comm = stream.ReadByte();
                            if (comm == -1)
                                continue;
                            // Verbs outside WILL..DONT carry no option byte, so nothing more is
                            // read for them.
                            if ((comm < WILL) || (comm > DONT))
                            {
                                if (comm == IAC)
                                    sb.Append(comm);
                                continue;
                            }
                            int opt = stream.ReadByte();
                            if (opt == -1)
                                continue;
                            // Suppress-go-ahead is accepted (DO gets WILL, anything else gets DO)
                            // and every other option is refused (DO gets WONT, anything else gets
                            // DONT). Example: IAC DO 3 from the server gets IAC WILL 3 back, and
                            // IAC WILL 3 gets IAC DO 3.
                            stream.WriteByte(IAC);
                            if(opt == SUPPRESS_GO_AHEAD)
                                stream.WriteByte((comm == DO) ? WILL : DO);
                            else
                                stream.WriteByte((comm == DO) ? WONT : DONT);
                            stream.WriteByte((byte)opt);
                            continue;
                        }
                        break;
                }
                sb.Append((char)b);
            }
        }

        /// <summary>
        /// Drains sendQueue under queueIsRunning, so one command's reply is read before the next
        /// command is written. Each result goes into response under its Sequence for the waiting
        /// Enqueue call. Stops when the queue is empty, the socket drops or cts is cancelled.
        /// </summary>
        private async Task ProcessQueue()
        {
            await queueIsRunning.WaitAsync();
            try
            {
                while (!cts.IsCancellationRequested && IsConnected && sendQueue.Count > 0)
                {
                    if (sendQueue.TryDequeue(out var request))
                    {
                        try
                        {
                            await this.WriteLine(request.Request);
                            // ReadUntil is a single marker, so a command's reply must contain it
                            // within ten polls or the request times out.
                            var res = await Read(request.ReadUntil);
                            request.Response = res;
                            request.Status = requestStatus.recieved;
                            response.TryAdd(request.Sequence, request);
                        }
                        catch (TaskCanceledException tEx)
                        {
                            _logger.LogDebug(tEx.Message);
                            request.Status = requestStatus.canceled;
                            response.TryAdd(request.Sequence, request);
                        }
                        catch (TimeoutException tex)
                        {
                            _logger.LogDebug(tex.Message);
                            Error?.Invoke(tex);
                            request.Status = requestStatus.timeout;
                            response.TryAdd(request.Sequence, request);
                            if (IsConnected)
                            {
                                // The 0x03 byte and a read up to the prompt bring the shell back
                                // to a known state, so the next reply is not mixed with late
                                // output. If that read times out too, the exception ends this run
                                // and the outer catch logs it, leaving later requests queued.
                                await this.SendEscape();
                                await Read(_startOfLine);
                            }
                        }
                        catch (IOException ioex)
                        {
                            // An IO failure files no reply, so the waiting Enqueue ends only on
                            // disconnect, cancellation or its one-minute limit.
                            Error?.Invoke(ioex);
                        }
                    }
                    // After Close cancels, the requests left are dropped; their callers see the
                    // cancelled cts and get canceled status.
                    if (cts.IsCancellationRequested)
                        sendQueue.Clear();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
            }
            finally
            {
                queueIsRunning.Release();
            }

        }


        /// <summary>
        /// Returns the reply copy with status recieved, or the request marked canceled, timeout or
        /// failed. The caller that finds the queue idle drains it inline, sending requests others
        /// add meanwhile, before it waits. Each caller then polls response every TimeOutMs until
        /// its entry appears, the socket drops, or the client, caller or one-minute token fires.
        /// </summary>
        public async Task<TelnetRequestContainer> Enqueue(TelnetRequestContainer request, CancellationToken sendCts = default)
        {
            TelnetRequestContainer? resp = null;
            request.Status = requestStatus.inQueue;
            sendQueue.Enqueue(request);// add our current command request
            if (queueIsRunning.CurrentCount > 0) // only proccess queue if it's not already doing so.
                await ProcessQueue().ConfigureAwait(false);
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, sendCts, timeoutCts.Token);
            do
            {
                // Replies are matched by Sequence; an entry is taken out once found, so answered
                // requests do not pile up over a long session.
                if (response.TryRemove(request.Sequence, out var reply))
                    resp = reply;
                else
                {
                    try
                    {
                        await Task.Delay(TimeOutMs, linkedCts.Token);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            } while (IsConnected && !resp.HasValue && !linkedCts.IsCancellationRequested);
            if (resp?.Sequence?.Equals(request.Sequence) == false)
                throw new InvalidOperationException("Response has wrong Id response " + resp.Value.Sequence + " request " + request.Sequence);
            // A reply found just as a token fires is not returned; the status chosen below is used
            // instead.
            if (resp.HasValue && !linkedCts.IsCancellationRequested)
                return resp.Value;
            if (cts.IsCancellationRequested || sendCts.IsCancellationRequested)
            {
                request.Status = requestStatus.canceled;
                return request;
            }
            // Only the one-minute limit gives timeout; a wait ended by a dropped socket gives
            // failed.
            if (timeoutCts.IsCancellationRequested)
                request.Status = requestStatus.timeout;
            else
                request.Status = requestStatus.failed;
            return request;
        }

    }
}
