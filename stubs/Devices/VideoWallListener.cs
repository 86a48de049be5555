// Stands in for a video-wall cascade's control port (BL4X4VW224K, BL9X9VW334K; 192.168.1.168:5000 in
// the enum). The code has no cascade commander, so no wire format exists: this accepts the TCP
// connection TcpTransport opens, records whatever bytes arrive, and answers nothing.
using System.Net;
using System.Net.Sockets;

namespace SolbeZo.Stubs.Devices;

public sealed class VideoWallListener : DeviceStandIn
{
    public const int DefaultPort = 5000;

    private int connections;

    public VideoWallListener(int port = 0, IPAddress? address = null) : base(port, address)
    {
        Start();
    }

    /// <summary>Connections accepted since start.</summary>
    public int ConnectionsAccepted
    {
        get { lock (Gate) return connections; }
    }

    public override string Description => "video-wall cascade port (accepts, records, never answers)";

    public override string Protocol => "tcp";

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override Task RunAsync(CancellationToken ct) => AcceptLoopAsync(async (client, token) =>
    {
        lock (Gate) connections++;
        var stream = client.GetStream();
        var buffer = new byte[4096];
        int n;
        while ((n = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            Record(Hex(buffer.AsSpan(0, n)));
    }, ct);
}
