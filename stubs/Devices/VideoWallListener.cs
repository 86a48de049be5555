// Stands in for one device of a video-wall cascade (BL4X4VW224K, BL9X9VW334K; 192.168.1.168:5000 in
// the enum). The code holds no command set for these devices: its commander
// (SolbeZo/src/Devices/VideoWall/CascadeCommander.cs) writes one plain text line per request, its
// kind and values, and this reads those lines, keeps what they set and answers "poll" with the lines
// of its state.
using System.Net;

namespace SolbeZo.Stubs.Devices;

public sealed class VideoWallListener : DeviceStandIn
{
    public const int DefaultPort = 5000;

    private readonly Dictionary<int, int> routes = new();
    private readonly Dictionary<int, string> mirrors = new();
    private readonly Dictionary<int, string> rotations = new();
    private bool sync;
    private int place;
    private (int X, int Y) edge;

    public VideoWallListener(int port = 0, int outputs = 4, IPAddress? address = null) : base(port, address)
    {
        for (int o = 1; o <= outputs; o++)
        {
            mirrors[o] = "Normal";
            rotations[o] = "Off";
        }
        Start();
    }

    public override string Description => "video-wall cascade device (text lines)";

    public override string Protocol => "tcp";

    /// <summary>Output number to input number, for the outputs routed so far.</summary>
    public IReadOnlyDictionary<int, int> Routes
    {
        get { lock (Gate) return new Dictionary<int, int>(routes); }
    }

    public bool Sync
    {
        get { lock (Gate) return sync; }
    }

    /// <summary>The device's place in a wall (an eVwMode value), 0 when it is in none.</summary>
    public int Place
    {
        get { lock (Gate) return place; }
    }

    public (int X, int Y) Edge
    {
        get { lock (Gate) return edge; }
    }

    public IReadOnlyDictionary<int, string> Mirrors
    {
        get { lock (Gate) return new Dictionary<int, string>(mirrors); }
    }

    public IReadOnlyDictionary<int, string> Rotations
    {
        get { lock (Gate) return new Dictionary<int, string>(rotations); }
    }

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override Task RunAsync(CancellationToken ct) => AcceptLoopAsync(async (client, token) =>
    {
        using var reader = new StreamReader(client.GetStream(), Wire);
        var stream = client.GetStream();
        while (await reader.ReadLineAsync(token).ConfigureAwait(false) is { } line)
        {
            if (line.Length == 0) continue;
            Record(line);
            if (Apply(line) is { } answer)
                await stream.WriteAsync(Wire.GetBytes(answer), token).ConfigureAwait(false);
        }
    }, ct);

    /// <summary>Keeps what the line sets; the answer to a poll, else null.</summary>
    private string? Apply(string line)
    {
        var words = line.Split(' ');
        var v = words.Skip(1).Select(w => w.Split('=')).Where(w => w.Length == 2).ToDictionary(w => w[0], w => w[1]);
        int Int(string key) => int.Parse(v[key]);
        lock (Gate)
        {
            switch (words[0])
            {
                case "route":
                    routes[Int("output")] = Int("input");
                    break;
                case "splice":
                    place = Int("place");
                    foreach (var output in mirrors.Keys)
                        routes[output] = Int("input");
                    break;
                case "mode":
                    place = Int("place");
                    break;
                case "sync":
                    sync = v["state"] == "on";
                    break;
                case "edge":
                    edge = (Int("x"), Int("y"));
                    break;
                case "mirror":
                    mirrors[Int("output")] = v["mode"];
                    break;
                case "rotation":
                    rotations[Int("output")] = v["state"];
                    break;
                case "poll":
                    return string.Concat(
                        routes.Select(r => $"route input={r.Value} output={r.Key}\n")
                        .Append($"sync state={(sync ? "on" : "off")}\n")
                        .Append($"mode place={place}\n")
                        .Append($"edge x={edge.X} y={edge.Y}\n")
                        .Concat(mirrors.Select(m => $"mirror output={m.Key} mode={m.Value}\n"))
                        .Concat(rotations.Select(r => $"rotation output={r.Key} state={r.Value}\n")));
            }
        }
        return null;
    }
}
