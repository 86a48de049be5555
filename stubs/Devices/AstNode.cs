// Stands in for one AST IP-KVM node (encoder "ast3-gateway…" = Tx, decoder "ast3-client…" = Rx) as
// NodeController drives it over Telnet: login root with no password, the "/ # " prompt, hostname,
// firmware files, astparam g/s/save, lmparam g MY_IP/STATE, "e" / ast_send_event events (videostream
// routing, e_stop_link, e_reconnect, e_vw_enable/e_vw_rotate video wall, e_osd_on_str OSD), reboot,
// and the RS-232 pass-through "stty …;printf '\x..' > /dev/ttyS0", which also stands in for the LG
// 49KVW display's power (frame D5 11 11 10 01|00 AA) on an Rx.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeZo.Stubs.Devices;

public enum AstRole
{
    Tx,
    Rx,
}

public sealed record OsdMessage(string Text, int Timeout, int Size, string Color);

public sealed record SerialWrite(string Device, int Baud, byte[] Data);

public sealed partial class AstNode : DeviceStandIn, ITelnetDevice
{
    public const int DefaultPort = 24;

    private static readonly List<AstNode> running = new();

    private readonly string? hostname;
    private readonly string? streamIp;
    private readonly Dictionary<string, string> parameters = new();
    private readonly Dictionary<string, string> saved = new();
    private readonly Dictionary<string, int> baud = new();
    private readonly List<string> events = new();
    private readonly List<OsdMessage> osd = new();
    private readonly List<SerialWrite> serial = new();
    private bool linkStopped;
    private bool? displayPower;
    private int reboots;
    private int failedLogins;
    private DateTime rebootingUntil;

    /// <param name="hostname">Default "ast3-gateway" / "ast3-client" plus the port in hex.</param>
    /// <param name="streamIp">What "lmparam g MY_IP" answers, the id routes name a Tx by. Default: the
    /// bind address when it is not 127.0.0.1, else 127.0.x.y built from the port (unique per node).</param>
    /// <param name="address">Any loopback address (127.x.y.z); nodes on distinct addresses can share a port
    /// and are told apart by discovery's source address.</param>
    public AstNode(AstRole role, int port = 0, string? hostname = null, string? streamIp = null, IPAddress? address = null,
        string username = "root", string password = "")
        : base(port, address)
    {
        Role = role;
        this.hostname = hostname;
        this.streamIp = streamIp;
        Username = username;
        Password = password;
        Start();
    }

    /// <summary>Nodes started in this process and not stopped (what discovery answers for).</summary>
    public static IReadOnlyList<AstNode> RunningNodes
    {
        get { lock (running) return running.ToArray(); }
    }

    public AstRole Role { get; }

    public string Username { get; }

    public string Password { get; }

    public string Hostname => hostname ?? $"ast3-{(Role == AstRole.Tx ? "gateway" : "client")}{Port:X6}";

    public string StreamIp => streamIp
        ?? (Address.Equals(IPAddress.Loopback) ? $"127.0.{(Port >> 8) & 255}.{Port & 255}" : Address.ToString());

    /// <summary>Contents of /etc/version and /etc/fwVersion; the app reads "A&lt;major&gt;.&lt;minor&gt;".</summary>
    public string FirmwareVersion { get; set; } = "A7.5.2";

    /// <summary>The link-manager state text for a working link ("lmparam g STATE").</summary>
    public string ConnectedState { get; set; } = "s_srv_on";

    /// <summary>How long a reboot keeps the node unreachable.</summary>
    public TimeSpan RebootTime { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Running and not in the middle of a reboot.</summary>
    public bool Available => Running && DateTime.UtcNow >= RebootingUntil;

    private DateTime RebootingUntil
    {
        get { lock (Gate) return rebootingUntil; }
    }

    public override string Description => $"AST {(Role == AstRole.Tx ? "Tx" : "Rx")} node {Hostname} (MY_IP {StreamIp})";

    public override string Protocol => "tcp";

    /// <summary>Current astparam values (what "astparam g" reads).</summary>
    public IReadOnlyDictionary<string, string> Parameters
    {
        get { lock (Gate) return new Dictionary<string, string>(parameters); }
    }

    /// <summary>Values kept by "astparam save"; a reboot goes back to these.</summary>
    public IReadOnlyDictionary<string, string> SavedParameters
    {
        get { lock (Gate) return new Dictionary<string, string>(saved); }
    }

    /// <summary>Presets a parameter as if set and (by default) saved on the node.</summary>
    public void SetParameter(string name, string value, bool save = true)
    {
        lock (Gate)
        {
            parameters[name] = value;
            if (save) saved[name] = value;
        }
    }

    /// <summary>Rx: the stream IP of the Tx it is set to show (ch_select_v), or null.</summary>
    public string? Source
    {
        get { lock (Gate) return parameters.GetValueOrDefault("ch_select_v"); }
    }

    /// <summary>Rx: the running Tx node whose stream it shows, when the link is up.</summary>
    public AstNode? ConnectedTo
    {
        get
        {
            if (Role != AstRole.Rx || LinkStopped) return null;
            var ip = Source;
            if (string.IsNullOrEmpty(ip)) return null;
            return RunningNodes.FirstOrDefault(n => n.Role == AstRole.Tx && n.Available && n.StreamIp == ip);
        }
    }

    private bool LinkStopped
    {
        get { lock (Gate) return linkStopped; }
    }

    /// <summary>"lmparam g STATE": the connected state, "s_search" while the Tx is missing, "s_idle" with no source.</summary>
    public string LinkState
    {
        get
        {
            if (Role == AstRole.Tx) return ConnectedState;
            if (LinkStopped || string.IsNullOrEmpty(Source)) return "s_idle";
            return ConnectedTo is null ? "s_search" : ConnectedState;
        }
    }

    /// <summary>Video wall corners (vw_v2_x1, y1, x2, y2) as set by e_vw_enable, or null when off.</summary>
    public (int X1, int Y1, int X2, int Y2)? VideoWall
    {
        get
        {
            lock (Gate)
            {
                if (!parameters.TryGetValue("vw_v2_x1", out var x1)) return null;
                return (int.Parse(x1), int.Parse(parameters["vw_v2_y1"]), int.Parse(parameters["vw_v2_x2"]), int.Parse(parameters["vw_v2_y2"]));
            }
        }
    }

    public int VideoWallRotation
    {
        get { lock (Gate) return int.Parse(parameters.GetValueOrDefault("vw_rotate", "0")); }
    }

    /// <summary>Every event sent with "e …" or "ast_send_event …", as sent.</summary>
    public IReadOnlyList<string> Events
    {
        get { lock (Gate) return events.ToArray(); }
    }

    public IReadOnlyList<OsdMessage> OsdMessages
    {
        get { lock (Gate) return osd.ToArray(); }
    }

    /// <summary>Bytes written to a serial port through printf (the RS-232 pass-through).</summary>
    public IReadOnlyList<SerialWrite> SerialWrites
    {
        get { lock (Gate) return serial.ToArray(); }
    }

    /// <summary>The LG 49KVW display on this node's RS-232 port: last power frame received, null before any.</summary>
    public bool? DisplayPower
    {
        get { lock (Gate) return displayPower; }
    }

    public int Reboots
    {
        get { lock (Gate) return reboots; }
    }

    public int FailedLogins
    {
        get { lock (Gate) return failedLogins; }
    }

    /// <summary>A line describing the node, sent as its discovery reply.</summary>
    public string DiscoveryInfo => $"{Hostname} {StreamIp} {Address}:{Port} {(Role == AstRole.Tx ? "TX" : "RX")}";

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override void OnStarted()
    {
        lock (running) running.Add(this);
    }

    protected override void OnStopped()
    {
        lock (running) running.Remove(this);
    }

    protected override Task RunAsync(CancellationToken ct) => AcceptLoopAsync((client, token) =>
    {
        // While rebooting nothing answers.
        if (DateTime.UtcNow < RebootingUntil) return Task.CompletedTask;
        return new TelnetSession(this, client).RunAsync(token);
    }, ct);

    string? ITelnetDevice.LoginUser => Username;

    string ITelnetDevice.LoginPassword => Password;

    string ITelnetDevice.Banner => "\r\n";

    string ITelnetDevice.Prompt(TelnetSession session) => "/ # ";

    string ITelnetDevice.Trailer => "";

    void ITelnetDevice.OnCommand(string command) => Record(command);

    void ITelnetDevice.OnLoginFailed(string user)
    {
        lock (Gate) failedLogins++;
    }

    [GeneratedRegex(@"^astparam s (\S+)(?: (.*))?$")]
    private static partial Regex AstparamSet();

    string ITelnetDevice.Execute(TelnetSession session, string command)
    {
        var c = command.Trim();
        if (c.Length == 0) return "";
        var words = c.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (words[0])
        {
            case "exit":
                session.CloseRequested = true;
                return "";
            case "hostname":
                return Hostname + "\r\n";
            case "cat":
                return words.Length > 1 && words[1] is "/etc/version" or "/etc/fwVersion"
                    ? FirmwareVersion + "\r\n"
                    : $"cat: can't open '{(words.Length > 1 ? words[1] : "")}': No such file or directory\r\n";
            case "reboot":
                Reboot(session);
                return "The system is going down NOW!\r\n";
            case "astparam":
                return Astparam(command.TrimStart(), words);
            case "lmparam":
                if (words.Length == 3 && words[1] == "g")
                {
                    if (words[2] == "MY_IP") return StreamIp;
                    if (words[2] == "STATE") return LinkState;
                }
                return words.Length == 3 ? $"\"{words[2]}\" not defined\r\n" : "Usage: lmparam g NAME\r\n";
            case "e":
                Event(c.Substring(1).Trim());
                return "";
            case "ast_send_event":
            {
                // "ast_send_event -1 e_xxx": the first argument is the target.
                var rest = c["ast_send_event".Length..].TrimStart();
                int space = rest.IndexOf(' ');
                if (space > 0) Event(rest[(space + 1)..].Trim());
                return "";
            }
        }

        if (c.Contains("/dev/tty"))
        {
            Serial(c);
            return "";
        }
        return $"-sh: {words[0]}: not found\r\n";
    }

    private string Astparam(string command, string[] words)
    {
        if (words.Length == 2 && words[1] == "save")
        {
            lock (Gate)
            {
                saved.Clear();
                foreach (var p in parameters) saved[p.Key] = p.Value;
            }
            return "";
        }
        if (words.Length == 3 && words[1] == "g")
        {
            lock (Gate)
            {
                // The value sits right before the prompt, with no line break.
                return parameters.TryGetValue(words[2], out var value) ? value : $"\"{words[2]}\" not defined\r\n";
            }
        }
        var m = AstparamSet().Match(command);
        if (m.Success)
        {
            var name = m.Groups[1].Value;
            var value = m.Groups[2].Value;
            lock (Gate)
            {
                if (value.Length == 0)
                {
                    parameters.Remove(name);
                    return $"remove \"{name}\"\r\n";
                }
                parameters[name] = value;
                return "";
            }
        }
        return "Usage: astparam g NAME | astparam s NAME [VALUE] | astparam save\r\n";
    }

    [GeneratedRegex(@"^e_vw_enable_(-?\d+)_(-?\d+)_(-?\d+)_(-?\d+)(?:_\d+)?$")]
    private static partial Regex VideoWallEnable();

    [GeneratedRegex(@"^e_vw_rotate_(\d+)$")]
    private static partial Regex VideoWallRotate();

    private void Event(string ev)
    {
        // OSD text comes double-quoted with \\ \" \$ \` escapes.
        if (ev.Length >= 2 && ev[0] == '"' && ev[^1] == '"')
            ev = Regex.Replace(ev[1..^1], @"\\([\\""$`])", "$1");
        lock (Gate) events.Add(ev);

        if (ev.StartsWith("videostream::", StringComparison.Ordinal))
        {
            // videostream::{tx stream ip}::{channel letters, e.g. va}
            var parts = ev.Split("::");
            if (Role != AstRole.Rx || parts.Length < 3) return;
            lock (Gate)
            {
                foreach (var letter in parts[2])
                {
                    parameters[$"ch_select_{letter}"] = parts[1];
                    saved[$"ch_select_{letter}"] = parts[1];
                }
                linkStopped = false;
            }
            return;
        }
        if (ev == "e_stop_link")
        {
            lock (Gate) linkStopped = true;
            return;
        }
        if (ev == "e_reconnect")
        {
            lock (Gate) linkStopped = false;
            return;
        }
        var m = VideoWallEnable().Match(ev);
        if (m.Success)
        {
            var corners = new[] { "vw_v2_x1", "vw_v2_y1", "vw_v2_x2", "vw_v2_y2" };
            var values = Enumerable.Range(1, 4).Select(i => m.Groups[i].Value).ToArray();
            lock (Gate)
            {
                bool off = values.All(v => int.Parse(v, CultureInfo.InvariantCulture) == 0);
                for (int i = 0; i < 4; i++)
                {
                    if (off) parameters.Remove(corners[i]);
                    else parameters[corners[i]] = values[i];
                }
            }
            return;
        }
        if ((m = VideoWallRotate().Match(ev)).Success)
        {
            lock (Gate) parameters["vw_rotate"] = m.Groups[1].Value;
            return;
        }
        if (ev.StartsWith("e_osd_on_str::", StringComparison.Ordinal))
        {
            // e_osd_on_str::0::480::31::0::{timeout}::{text}::{size}::{0xAARRGGBB}
            var parts = ev.Split("::");
            if (parts.Length < 9) return;
            var text = string.Join("::", parts[6..^2]);
            int.TryParse(parts[5], out var timeout);
            int.TryParse(parts[^2], out var size);
            lock (Gate) osd.Add(new OsdMessage(text, timeout, size, parts[^1]));
        }
    }

    [GeneratedRegex(@"stty (\d+) -F (/dev/\S+?)(?:;|\s|$)")]
    private static partial Regex Stty();

    [GeneratedRegex(@"printf '((?:[^']|'\\'')*)'\s*>\s*(/dev/\S+)")]
    private static partial Regex PrintfToTty();

    private void Serial(string command)
    {
        foreach (Match m in Stty().Matches(command))
            lock (Gate) baud[m.Groups[2].Value] = int.Parse(m.Groups[1].Value);

        foreach (Match m in PrintfToTty().Matches(command))
        {
            var device = m.Groups[2].Value;
            var data = PrintfBytes(m.Groups[1].Value.Replace("'\\''", "'"));
            lock (Gate)
            {
                serial.Add(new SerialWrite(device, baud.GetValueOrDefault(device, 115200), data));
                // LG 49KVW: D5 addr1 addr2 10 01|00 AA sets the display's power.
                if (data.Length == 6 && data[0] == 0xD5 && data[3] == 0x10 && data[5] == 0xAA)
                    displayPower = data[4] != 0;
            }
        }
    }

    /// <summary>Decodes a printf format the way the shell's printf writes it (escapes, no arguments).</summary>
    private static byte[] PrintfBytes(string format)
    {
        var bytes = new List<byte>();
        for (int i = 0; i < format.Length; i++)
        {
            char ch = format[i];
            if (ch == '%' && i + 1 < format.Length && format[i + 1] == '%')
            {
                bytes.Add((byte)'%');
                i++;
                continue;
            }
            if (ch != '\\' || i + 1 >= format.Length)
            {
                bytes.Add((byte)ch);
                continue;
            }
            char next = format[++i];
            switch (next)
            {
                case 'x':
                {
                    int start = i + 1, len = 0;
                    while (len < 2 && start + len < format.Length && Uri.IsHexDigit(format[start + len])) len++;
                    if (len == 0)
                    {
                        bytes.Add((byte)'\\');
                        bytes.Add((byte)'x');
                        break;
                    }
                    bytes.Add(byte.Parse(format.AsSpan(start, len), NumberStyles.HexNumber));
                    i += len;
                    break;
                }
                case >= '0' and <= '7':
                {
                    int start = i, len = 0;
                    while (len < 3 && start + len < format.Length && format[start + len] is >= '0' and <= '7') len++;
                    bytes.Add((byte)Convert.ToInt32(format.Substring(start, len), 8));
                    i += len - 1;
                    break;
                }
                case 'n': bytes.Add(0x0A); break;
                case 'r': bytes.Add(0x0D); break;
                case 't': bytes.Add(0x09); break;
                case 'a': bytes.Add(0x07); break;
                case 'b': bytes.Add(0x08); break;
                case 'f': bytes.Add(0x0C); break;
                case 'v': bytes.Add(0x0B); break;
                case '\\': bytes.Add((byte)'\\'); break;
                default:
                    bytes.Add((byte)'\\');
                    bytes.Add((byte)next);
                    break;
            }
        }
        return bytes.ToArray();
    }

    private void Reboot(TelnetSession session)
    {
        session.CloseRequested = true;
        lock (Gate)
        {
            reboots++;
            rebootingUntil = DateTime.UtcNow + RebootTime;
            // Unsaved astparam values are lost; the link comes back on the saved source.
            parameters.Clear();
            foreach (var p in saved) parameters[p.Key] = p.Value;
            linkStopped = false;
        }
        _ = Task.Delay(200).ContinueWith(_ => DropConnections(), TaskScheduler.Default);
    }
}
