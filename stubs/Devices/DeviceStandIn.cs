// Stands in for no device by itself: the common part of every hardware stand-in (loopback-only
// binding, start/stop on a port, the log of what the app sent) and of the matrix switchers (the
// routing table destination -> source that their commands change and their polls report).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolbeZo.Stubs.Devices;

public abstract class DeviceStandIn : IDisposable
{
    protected readonly object Gate = new();
    private readonly List<string> received = new();
    private readonly List<TcpClient> clients = new();
    private CancellationTokenSource? cts;
    private Task? loop;

    protected DeviceStandIn(int port, IPAddress? address)
    {
        Address = address ?? IPAddress.Loopback;
        if (!IPAddress.IsLoopback(Address))
            throw new ArgumentException("Device stand-ins listen on loopback addresses only.", nameof(address));
        if (port < 0 || port > 65535)
            throw new ArgumentOutOfRangeException(nameof(port));
        Port = port;
    }

    /// <summary>What this stand-in answers as, for logs and the console.</summary>
    public abstract string Description { get; }

    /// <summary>"tcp" or "udp".</summary>
    public abstract string Protocol { get; }

    public IPAddress Address { get; }

    /// <summary>The bound port; a port of 0 given to the constructor is replaced by the one picked.</summary>
    public int Port { get; private set; }

    public bool Running { get; private set; }

    /// <summary>Every command or datagram the app sent, in arrival order (text, or hex for binary).</summary>
    public IReadOnlyList<string> Received
    {
        get { lock (Gate) return received.ToArray(); }
    }

    /// <summary>Raised for each entry added to <see cref="Received"/>.</summary>
    public event Action<DeviceStandIn, string>? CommandReceived;

    public void ClearReceived()
    {
        lock (Gate) received.Clear();
    }

    /// <summary>Binds again on <see cref="Port"/> after <see cref="Stop"/> (a device coming back).</summary>
    public void Start()
    {
        lock (Gate)
        {
            if (Running) return;
            Port = Bind(Port);
            Running = true;
            cts = new CancellationTokenSource();
            var token = cts.Token;
            loop = Task.Run(() => RunAsync(token));
        }
        OnStarted();
    }

    /// <summary>Closes the socket and every open connection (a device switched off).</summary>
    public void Stop()
    {
        TcpClient[] open;
        lock (Gate)
        {
            if (!Running) return;
            Running = false;
            cts!.Cancel();
            Unbind();
            open = clients.ToArray();
            clients.Clear();
        }
        foreach (var c in open) c.Dispose();
        try { loop?.Wait(2000); } catch (AggregateException) { }
        OnStopped();
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>Polls the condition until it holds or the timeout (5 s by default) passes.</summary>
    public async Task<bool> WaitUntilAsync(Func<bool> condition, TimeSpan? timeout = null)
    {
        var end = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(20).ConfigureAwait(false);
        }
        return true;
    }

    public override string ToString() => $"{Description} on {Protocol} {Address}:{Port}";

    /// <summary>Opens the socket on the given port (0 = any free one) and returns the bound port.</summary>
    protected abstract int Bind(int port);

    protected abstract void Unbind();

    protected abstract Task RunAsync(CancellationToken ct);

    protected virtual void OnStarted() { }

    protected virtual void OnStopped() { }

    protected void Record(string entry)
    {
        lock (Gate) received.Add(entry);
        CommandReceived?.Invoke(this, entry);
    }

    protected static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes);

    /// <summary>Bytes 0-255 map one to one onto chars 0-255, as the app reads them.</summary>
    protected static readonly Encoding Wire = Encoding.Latin1;

    private TcpListener? tcpListener;

    /// <summary>A TCP stand-in's Bind: listens on the port and answers the port bound.</summary>
    protected int BindTcp(int port)
    {
        tcpListener = new TcpListener(Address, port);
        tcpListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        tcpListener.Start();
        return ((IPEndPoint)tcpListener.LocalEndpoint).Port;
    }

    /// <summary>A TCP stand-in's Unbind.</summary>
    protected void UnbindTcp()
    {
        tcpListener?.Stop();
        tcpListener = null;
    }

    /// <summary>Accepts connections until stopped; each one is handled on its own task.</summary>
    protected async Task AcceptLoopAsync(Func<TcpClient, CancellationToken, Task> handle, CancellationToken ct)
    {
        var listener = tcpListener!;
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            client.NoDelay = true;
            lock (Gate) clients.Add(client);
            _ = Task.Run(async () =>
            {
                try
                {
                    await handle(client, ct).ConfigureAwait(false);
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                catch (SocketException)
                {
                }
                finally
                {
                    lock (Gate) clients.Remove(client);
                    client.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Receives datagrams until stopped; each from a loopback peer (the only ones answered) goes to
    /// handle.
    /// </summary>
    protected static async Task ReceiveLoopAsync(UdpClient socket, Func<UdpReceiveResult, Task> handle, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try
            {
                datagram = await socket.ReceiveAsync(ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                continue;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (!IPAddress.IsLoopback(datagram.RemoteEndPoint.Address)) continue;
            try
            {
                await handle(datagram).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>Drops every open connection while staying bound (a device rebooting).</summary>
    protected void DropConnections()
    {
        TcpClient[] open;
        lock (Gate)
        {
            open = clients.ToArray();
            clients.Clear();
        }
        foreach (var c in open) c.Dispose();
    }

    /// <summary>Connections open right now (TCP stand-ins).</summary>
    public int OpenConnections
    {
        get { lock (Gate) return clients.Count; }
    }
}

/// <summary>A switcher: inputs, outputs and the routing table its commands change.</summary>
public abstract class MatrixStandIn : DeviceStandIn
{
    private readonly Dictionary<int, int> routes = new();

    protected MatrixStandIn(int port, int inputs, int outputs, IPAddress? address) : base(port, address)
    {
        if (inputs < 1 || outputs < 1)
            throw new ArgumentOutOfRangeException(nameof(inputs), "A switcher needs at least one input and one output.");
        Inputs = inputs;
        Outputs = outputs;
        // A switcher out of the box passes input n to output n.
        for (int o = 1; o <= outputs; o++)
            routes[o] = (o - 1) % inputs + 1;
    }

    public int Inputs { get; }

    public int Outputs { get; }

    /// <summary>Destination (output, 1-based) -> source (input, 1-based).</summary>
    public IReadOnlyDictionary<int, int> Routes
    {
        get { lock (Gate) return new Dictionary<int, int>(routes); }
    }

    public int InputOf(int output)
    {
        lock (Gate) return routes[output];
    }

    /// <summary>Applies a route as the device would; out-of-range numbers are refused.</summary>
    public bool SetRoute(int input, int output)
    {
        if (input < 1 || input > Inputs || output < 1 || output > Outputs) return false;
        lock (Gate) routes[output] = input;
        return true;
    }
}
