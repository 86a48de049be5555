// Stands in for the raw-TCP line switcher BLXHD20CEC (models MatrixMixerBlxHD20CEC, MatrixMixerBlxHD20EP;
// enum candidates BL16X16HD20 / BL8X8HD20, port 8000) and, through its CEC commands, for the displays
// on its HDMI outputs (CecDisplay). Commands end in "!" and CRLF; each answer goes out in one write.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeZo.Stubs.Devices;

public sealed partial class TcpLineSwitcher : MatrixStandIn
{
    public const int DefaultPort = 8000;

    private readonly Dictionary<int, bool> displayPower = new();
    private readonly Dictionary<int, bool> sourcePower = new();
    private readonly List<NetworkStream> streams = new();
    private bool power;
    private int reboots;

    public TcpLineSwitcher(int port = 0, int inputs = 16, int outputs = 16, bool powerOn = true, IPAddress? address = null)
        : base(port, inputs, outputs, address)
    {
        power = powerOn;
        Start();
    }

    public override string Description => $"BLXHD20CEC TCP line switcher {Inputs}x{Outputs}";

    public override string Protocol => "tcp";

    /// <summary>The switcher's own power ("s power 1!" / "s power 0!").</summary>
    public bool Power
    {
        get { lock (Gate) return power; }
        set { lock (Gate) power = value; }
    }

    /// <summary>
    /// CEC power of the display on each HDMI output, for outputs whose state is known (commanded or set
    /// here). Only known ones appear in the status reply: the driver throws on a line for an output it
    /// has no display entry for.
    /// </summary>
    public IReadOnlyDictionary<int, bool> DisplayPower
    {
        get { lock (Gate) return new Dictionary<int, bool>(displayPower); }
    }

    /// <summary>CEC power sent to sources ("s cec in n on|off!").</summary>
    public IReadOnlyDictionary<int, bool> SourcePower
    {
        get { lock (Gate) return new Dictionary<int, bool>(sourcePower); }
    }

    public int Reboots
    {
        get { lock (Gate) return reboots; }
    }

    /// <summary>How long "s reboot!" takes before "Initialization Finished!" is sent.</summary>
    public TimeSpan RebootTime { get; set; } = TimeSpan.FromSeconds(1);

    public void SetDisplayPower(int output, bool on)
    {
        lock (Gate) displayPower[output] = on;
    }

    /// <summary>Sends an unsolicited line (e.g. "Initialization Finished!") to every connected client.</summary>
    public void Announce(string line) => Broadcast(line + "\r\n");

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override Task RunAsync(CancellationToken ct) => AcceptLoopAsync(ServeAsync, ct);

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        lock (Gate) streams.Add(stream);
        try
        {
            var pending = new StringBuilder();
            var buffer = new byte[4096];
            while (!ct.IsCancellationRequested)
            {
                int n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (n == 0) return;
                pending.Append(Wire.GetString(buffer, 0, n));
                var reply = new StringBuilder();
                // A read may hold several lines (the app writes one command per write, but a
                // multi-output route is several lines); a partial line waits for the rest.
                int end;
                while ((end = pending.ToString().IndexOf('\n')) >= 0)
                {
                    var line = pending.ToString(0, end).TrimEnd('\r');
                    pending.Remove(0, end + 1);
                    if (line.Trim().Length == 0) continue;
                    Record(line);
                    reply.Append(Execute(line.Trim()));
                }
                if (reply.Length > 0)
                {
                    var bytes = Wire.GetBytes(reply.ToString());
                    await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            lock (Gate) streams.Remove(stream);
        }
    }

    [GeneratedRegex(@"^r status!$")]
    private static partial Regex StatusCommand();

    [GeneratedRegex(@"^s in (\d+) av out (\d+)!$")]
    private static partial Regex RouteCommand();

    [GeneratedRegex(@"^s power ([01])!$")]
    private static partial Regex PowerCommand();

    [GeneratedRegex(@"^s cec hdmi out (\d+) (on|off)!$")]
    private static partial Regex CecOutputCommand();

    [GeneratedRegex(@"^s cec in (\d+) (on|off)!$")]
    private static partial Regex CecInputCommand();

    [GeneratedRegex(@"^s reboot!$")]
    private static partial Regex RebootCommand();

    /// <summary>Runs one command; returns its reply lines, each ending in CRLF.</summary>
    private string Execute(string line)
    {
        Match m;
        if (StatusCommand().IsMatch(line))
            return Status();

        if ((m = RouteCommand().Match(line)).Success)
        {
            int input = int.Parse(m.Groups[1].Value), output = int.Parse(m.Groups[2].Value);
            return SetRoute(input, output)
                ? $"input {input} -> output {output}\r\n"
                : "Command parameter error!\r\n";
        }

        if ((m = PowerCommand().Match(line)).Success)
        {
            bool on = m.Groups[1].Value == "1";
            Power = on;
            return on ? "Power on\r\n" : "Power off\r\n";
        }

        if ((m = CecOutputCommand().Match(line)).Success)
        {
            int output = int.Parse(m.Groups[1].Value);
            if (output < 1 || output > Outputs) return "Command parameter error!\r\n";
            bool on = m.Groups[2].Value == "on";
            lock (Gate) displayPower[output] = on;
            return $"hdmi output {output} power {(on ? "on" : "off")}\r\n";
        }

        if ((m = CecInputCommand().Match(line)).Success)
        {
            int input = int.Parse(m.Groups[1].Value);
            if (input < 1 || input > Inputs) return "Command parameter error!\r\n";
            bool on = m.Groups[2].Value == "on";
            lock (Gate) sourcePower[input] = on;
            return $"cec in {input} {(on ? "on" : "off")} sent\r\n";
        }

        if (RebootCommand().IsMatch(line))
        {
            lock (Gate) reboots++;
            var delay = RebootTime;
            // The connection stays up; the switcher announces itself when it is back.
            _ = Task.Delay(delay).ContinueWith(_ =>
            {
                if (Running) Broadcast("Initialization Finished!\r\n");
            }, TaskScheduler.Default);
            return "Reboot...\r\n";
        }

        return "Command code error!\r\n";
    }

    /// <summary>"r status!": every route, the switcher power, then the known display powers.</summary>
    private string Status()
    {
        var sb = new StringBuilder();
        foreach (var r in Routes.OrderBy(r => r.Key))
            sb.Append($"input {r.Value} -> output {r.Key}\r\n");
        sb.Append(Power ? "Power on\r\n" : "Power off\r\n");
        foreach (var d in DisplayPower.OrderBy(d => d.Key))
            sb.Append($"hdmi output {d.Key} power {(d.Value ? "on" : "off")}\r\n");
        return sb.ToString();
    }

    private void Broadcast(string text)
    {
        NetworkStream[] targets;
        lock (Gate) targets = streams.ToArray();
        var bytes = Wire.GetBytes(text);
        foreach (var s in targets)
        {
            try
            {
                s.Write(bytes);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
        }
    }
}
