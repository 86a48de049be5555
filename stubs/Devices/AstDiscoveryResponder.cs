// Stands in for the AST nodes' answer to the app's UDP discovery (Discovery.cs): the app sends 8 zero
// bytes to the discovery group on port 3333 and listens on port 3334 of its own address, reporting the
// source address of each datagram. This responder listens on 127.0.0.1 (or joins a multicast group on
// the loopback interface only) and answers every query from a loopback sender with one datagram per
// running node, sent from the node's own loopback address. It never sends anywhere else.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SolbeZo.Stubs.Devices;

public sealed class AstDiscoveryResponder : DeviceStandIn
{
    public const int DefaultPort = 3333;
    public const int DefaultReplyPort = 3334;

    private readonly IReadOnlyList<AstNode>? nodes;
    private UdpClient? socket;
    private int queries;

    /// <param name="port">Where queries arrive (the app's send port, 3333 in the code).</param>
    /// <param name="replyPort">Where answers go on the sender's address (3334 in the code); 0 answers the
    /// query's own source port.</param>
    /// <param name="nodes">The nodes to answer for; null means every running <see cref="AstNode"/> in the process.</param>
    /// <param name="multicastGroup">Optional group to join on the loopback interface, in addition to
    /// unicast on 127.0.0.1 (the socket then binds to the group address).</param>
    public AstDiscoveryResponder(int port = DefaultPort, int replyPort = DefaultReplyPort, IEnumerable<AstNode>? nodes = null,
        IPAddress? multicastGroup = null)
        : base(port, IPAddress.Loopback)
    {
        if (multicastGroup is not null && !IsMulticast(multicastGroup))
            throw new ArgumentException("Not a multicast group.", nameof(multicastGroup));
        ReplyPort = replyPort;
        MulticastGroup = multicastGroup;
        this.nodes = nodes?.ToArray();
        Start();
    }

    public int ReplyPort { get; }

    public IPAddress? MulticastGroup { get; }

    /// <summary>Discovery queries received from loopback senders.</summary>
    public int Queries
    {
        get { lock (Gate) return queries; }
    }

    public override string Description => MulticastGroup is null
        ? $"AST discovery responder (replies to port {(ReplyPort == 0 ? "of sender" : ReplyPort)})"
        : $"AST discovery responder, group {MulticastGroup} on loopback (replies to port {(ReplyPort == 0 ? "of sender" : ReplyPort)})";

    public override string Protocol => "udp";

    private static bool IsMulticast(IPAddress a) =>
        a.AddressFamily == AddressFamily.InterNetwork && (a.GetAddressBytes()[0] & 0xF0) == 0xE0;

    protected override int Bind(int port)
    {
        if (MulticastGroup is null)
        {
            socket = new UdpClient(new IPEndPoint(Address, port));
        }
        else
        {
            // Bound to the group address, so only datagrams for the group arrive; joined on lo only.
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(new IPEndPoint(MulticastGroup, port));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastGroup, IPAddress.Loopback));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            socket = new UdpClient { Client = s };
        }
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    protected override void Unbind()
    {
        socket?.Dispose();
        socket = null;
    }

    protected override Task RunAsync(CancellationToken ct)
    {
        var s = socket!;
        return ReceiveLoopAsync(s, async query =>
        {
            var sender = query.RemoteEndPoint;
            Record(Hex(query.Buffer));
            lock (Gate) queries++;

            var target = new IPEndPoint(sender.Address, ReplyPort == 0 ? sender.Port : ReplyPort);
            foreach (var node in (nodes ?? AstNode.RunningNodes).Where(n => n.Available))
            {
                var payload = Encoding.ASCII.GetBytes(node.DiscoveryInfo);
                try
                {
                    if (MulticastGroup is null && node.Address.Equals(Address))
                    {
                        await s.SendAsync(payload, target, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        // The app reports the source address, so the answer leaves from the node's address.
                        using var from = new UdpClient(new IPEndPoint(node.Address, 0));
                        await from.SendAsync(payload, target, ct).ConfigureAwait(false);
                    }
                }
                catch (SocketException)
                {
                }
            }
        }, ct);
    }
}
