// Stands in for the UDP binary matrix switchers driven through UdpTransport:
// BL16X164K (models BL16X164K, BL16X16116GHan; "23 40 ... 21 24 25" frames plus ASCII "in*out%" routes),
// MixProXX (MX1616_TP, MX1010_TP, MX106_TP; "EB 90" frames) and PROMIXV2 (PROMIXV2studio, PROMIXV2; "55 55" frames).
// Replies leave from the port the app sent to, as its connected UdpClient requires.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeZo.Stubs.Devices;

public enum UdpProfile
{
    BL16X164K,
    MixProXX,
    PROMIXV2,
}

public sealed partial class UdpSwitcher : MatrixStandIn
{
    private UdpClient? socket;

    /// <param name="inputs">Default 16 (PROMIXV2: 18). MixProXX decodes outputs with this count, so it must equal the record's InputCount.</param>
    /// <param name="sceneOffset">MixProXX only: where the routing block starts in the 0x27 body, 25 (MX106_TP: 79).</param>
    public UdpSwitcher(UdpProfile profile = UdpProfile.BL16X164K, int port = 0, int? inputs = null, int? outputs = null,
        int sceneOffset = 25, IPAddress? address = null)
        : base(port, inputs ?? DefaultSize(profile), outputs ?? DefaultSize(profile), address)
    {
        Profile = profile;
        SceneOffset = sceneOffset;
        if (profile == UdpProfile.MixProXX && sceneOffset + Outputs + 1 > 255)
            throw new ArgumentOutOfRangeException(nameof(sceneOffset), "The scene body must fit its one-byte length.");
        Start();
    }

    private static int DefaultSize(UdpProfile profile) => profile == UdpProfile.PROMIXV2 ? 18 : 16;

    public UdpProfile Profile { get; }

    public int SceneOffset { get; }

    /// <summary>BL16X164K: init packets (main 0x23) received.</summary>
    public int InitsReceived { get; private set; }

    /// <summary>BL16X164K: the app's "00 00 58" acks to the init reply.</summary>
    public int AcksReceived { get; private set; }

    /// <summary>Polls answered with a routing table.</summary>
    public int PollsAnswered { get; private set; }

    public override string Description => $"{Profile} UDP switcher {Inputs}x{Outputs}";

    public override string Protocol => "udp";

    protected override int Bind(int port)
    {
        socket = new UdpClient(new IPEndPoint(Address, port));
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
        return ReceiveLoopAsync(s, async datagram =>
        {
            byte[]? reply = Profile switch
            {
                UdpProfile.BL16X164K => HandleBl16(datagram.Buffer),
                UdpProfile.MixProXX => HandleMixPro(datagram.Buffer),
                _ => HandlePromixV2(datagram.Buffer),
            };
            if (reply is not null)
                await s.SendAsync(reply, datagram.RemoteEndPoint, ct).ConfigureAwait(false);
        }, ct);
    }

    // ---- BL16X164K: 23 40 | type | addr | main | sub | seq | len | data | sum | 21 24 25 ----

    [GeneratedRegex(@"^(?:\d+\*\d+%)+$")]
    private static partial Regex Bl16RouteString();

    [GeneratedRegex(@"(\d+)\*(\d+)%")]
    private static partial Regex Bl16RoutePair();

    private byte[]? HandleBl16(byte[] rx)
    {
        if (rx.Length == 3 && rx[0] == 0x00 && rx[1] == 0x00 && rx[2] == 0x58)
        {
            Record(Hex(rx));
            lock (Gate) AcksReceived++;
            return null;
        }

        var text = Encoding.ASCII.GetString(rx);
        if (Bl16RouteString().IsMatch(text))
        {
            // The whole table is sent as "in*out%" pairs; an input of 0 means the app does not know it.
            Record(text);
            foreach (Match m in Bl16RoutePair().Matches(text))
            {
                int input = int.Parse(m.Groups[1].Value);
                int output = int.Parse(m.Groups[2].Value);
                if (input > 0) SetRoute(input, output);
            }
            // Routing changes are reported with main command 0x11, parsed like a poll reply.
            return Bl16Frame(0x11, 0x02, 0x00, Bl16Table());
        }

        Record(Hex(rx));
        if (rx.Length < 12 || rx[0] != 0x23 || rx[1] != 0x40 || rx.Length != rx[7] + 12
            || rx[9 + rx[7]] != 0x21 || rx[10 + rx[7]] != 0x24 || rx[11 + rx[7]] != 0x25)
            return null;

        byte main = rx[4], sub = rx[5], seq = rx[6];
        switch (main)
        {
            case 0x23:
                lock (Gate) InitsReceived++;
                // The app answers a main 0x23 reply with its ack.
                return Bl16Frame(0x23, sub, seq, new byte[] { 0x00 });
            case 0x0D:
                lock (Gate) PollsAnswered++;
                return Bl16Frame(0x0D, sub, seq, Bl16Table());
            default:
                return null;
        }
    }

    /// <summary>One byte per output: the zero-based input.</summary>
    private byte[] Bl16Table()
    {
        var routes = Routes;
        var table = new byte[Outputs];
        for (int o = 1; o <= Outputs; o++) table[o - 1] = (byte)(routes[o] - 1);
        return table;
    }

    private static byte[] Bl16Frame(byte main, byte sub, byte seq, byte[] data)
    {
        var frame = new List<byte> { 0x23, 0x40, 0xFF, 0xFF, main, sub, seq, (byte)data.Length };
        frame.AddRange(data);
        byte sum = 0;
        foreach (var b in frame) sum += b;
        frame.Add(sum);
        frame.AddRange(new byte[] { 0x21, 0x24, 0x25 });
        return frame.ToArray();
    }

    // ---- MixProXX: EB 90 | len LE(2) | seq LE(2) | cmd | bodyLen | body | 00 00 ----

    private byte[]? HandleMixPro(byte[] rx)
    {
        Record(Hex(rx));
        if (rx.Length < 10 || rx[0] != 0xEB || rx[1] != 0x90 || rx.Length < 10 + rx[7]) return null;
        byte cmd = rx[6];
        var body = rx.AsSpan(8, rx[7]).ToArray();
        var seq = rx.AsSpan(4, 2).ToArray();
        switch (cmd)
        {
            case 0x07:
            {
                // Scene response: output i is body[offset + i], the zero-based input, as routes send it.
                lock (Gate) PollsAnswered++;
                var routes = Routes;
                var scene = new byte[SceneOffset + Outputs + 1];
                for (int o = 1; o <= Outputs; o++) scene[SceneOffset + o] = (byte)(routes[o] - 1);
                return MixProFrame(seq, 0x27, scene);
            }
            case 0x0B:
            case 0x0C:
            {
                // [input-1, InputCount-1+output, ...]: outputs are numbered after the inputs.
                if (body.Length < 2) return null;
                int input = body[0] + 1;
                foreach (var b in body.Skip(1))
                    SetRoute(input, b - (Inputs - 1));
                return MixProFrame(seq, cmd, body);
            }
            default:
                return null;
        }
    }

    private static byte[] MixProFrame(byte[] seq, byte cmd, byte[] body)
    {
        var frame = new List<byte> { 0xEB, 0x90 };
        frame.AddRange(BitConverter.GetBytes((short)(10 + body.Length)));
        frame.AddRange(seq);
        frame.Add(cmd);
        frame.Add((byte)body.Length);
        frame.AddRange(body);
        frame.AddRange(new byte[] { 0x00, 0x00 });
        return frame.ToArray();
    }

    // ---- PROMIXV2: 55 55 | len BE(2) | seq BE(2) | method | cmd(2) | bodyLen BE(2) | body | 00 ----

    private byte[]? HandlePromixV2(byte[] rx)
    {
        Record(Hex(rx));
        if (rx.Length < 12 || rx[0] != 0x55 || rx[1] != 0x55) return null;
        int bodyLength = (rx[9] << 8) | rx[10];
        if (rx.Length < 12 + bodyLength) return null;
        byte method = rx[6];
        var seq = rx.AsSpan(4, 2).ToArray();
        var cmd = rx.AsSpan(7, 2).ToArray();
        var body = rx.AsSpan(11, bodyLength).ToArray();

        if (method == 0x01 && cmd[0] == 0x01 && cmd[1] == 0x03)
        {
            // The driver reads a poll body of InputCount bytes as RoutingState[body[i]] = i + 1:
            // byte i names an output fed by input i + 1 (0 when it feeds none).
            lock (Gate) PollsAnswered++;
            var routes = Routes;
            var table = new byte[Inputs];
            for (int i = 1; i <= Inputs; i++)
                table[i - 1] = (byte)routes.Where(r => r.Value == i).Select(r => r.Key).DefaultIfEmpty(0).Min();
            return PromixFrame(seq, 0x11, cmd, table);
        }
        if (method == 0x02 && cmd[0] == 0x01 && cmd[1] == 0x04 && body.Length >= 2)
        {
            // [input, outputs...], answered with the same shape.
            foreach (var output in body.Skip(1)) SetRoute(body[0], output);
            return PromixFrame(seq, 0x12, cmd, body);
        }
        if (method == 0x01 && cmd[0] == 0x00 && cmd[1] == 0x0C)
            return PromixFrame(seq, 0x11, cmd, Array.Empty<byte>());
        return null;
    }

    private static byte[] PromixFrame(byte[] seq, byte method, byte[] cmd, byte[] body)
    {
        int length = 12 + body.Length;
        var frame = new List<byte> { 0x55, 0x55, (byte)(length >> 8), (byte)length };
        frame.AddRange(seq);
        frame.Add(method);
        frame.AddRange(cmd);
        frame.Add((byte)(body.Length >> 8));
        frame.Add((byte)body.Length);
        frame.AddRange(body);
        frame.Add(0x00);
        return frame.ToArray();
    }
}
