// Stands in for the Telnet-prompt matrix switchers: BL4X4HDBTHD22 (4x4, port 23, login admin/admin,
// prompt "admin>", "#video_d" table) and BLMODPROHD201616 (16x16, port 23, no login, prompt
// "Matrix-16x16>", "STATUS" dump and "OUT o FR i" routes; replies end in a blank line).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeZo.Stubs.Devices;

public enum TelnetProfile
{
    BL4X4HDBTHD22,
    BLMODPROHD201616,
}

public sealed partial class TelnetSwitcher : MatrixStandIn, ITelnetDevice
{
    public const int DefaultPort = 23;

    private int failedLogins;

    /// <param name="username">BL4X4HDBTHD22 only (default admin); the prompt is the user name plus "&gt;".</param>
    /// <param name="password">BL4X4HDBTHD22 only (default admin).</param>
    public TelnetSwitcher(TelnetProfile profile = TelnetProfile.BL4X4HDBTHD22, int port = 0, int? inputs = null, int? outputs = null,
        string username = "admin", string password = "admin", IPAddress? address = null)
        : base(port, inputs ?? DefaultSize(profile), outputs ?? DefaultSize(profile), address)
    {
        Profile = profile;
        Username = username;
        Password = password;
        Start();
    }

    private static int DefaultSize(TelnetProfile profile) => profile == TelnetProfile.BL4X4HDBTHD22 ? 4 : 16;

    public TelnetProfile Profile { get; }

    public string Username { get; }

    public string Password { get; }

    public int FailedLogins
    {
        get { lock (Gate) return failedLogins; }
    }

    public override string Description => $"{Profile} Telnet switcher {Inputs}x{Outputs}";

    public override string Protocol => "tcp";

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override Task RunAsync(CancellationToken ct) =>
        AcceptLoopAsync((client, token) => new TelnetSession(this, client).RunAsync(token), ct);

    private bool IsBl4x4 => Profile == TelnetProfile.BL4X4HDBTHD22;

    string? ITelnetDevice.LoginUser => IsBl4x4 ? Username : null;

    string ITelnetDevice.LoginPassword => Password;

    // The BLMOD login waits for a ":" before it looks for the prompt, so its banner carries one.
    string ITelnetDevice.Banner => IsBl4x4
        ? "\r\nBL-4X4-HD20-A matrix\r\n"
        : $"\r\nWelcome to BL-MOD-PRO-HD20-1616. Telnet port: {Port}\r\n";

    string ITelnetDevice.Prompt(TelnetSession session) => IsBl4x4 ? session.User + ">" : "Matrix-16x16>";

    string ITelnetDevice.Trailer => IsBl4x4 ? "" : "\r\n";

    void ITelnetDevice.OnCommand(string command) => Record(command);

    void ITelnetDevice.OnLoginFailed(string user)
    {
        lock (Gate) failedLogins++;
    }

    string ITelnetDevice.Execute(TelnetSession session, string command)
    {
        var c = command.Trim();
        if (c == "exit")
        {
            session.CloseRequested = true;
            return "";
        }
        if (c.Length == 0) return "";
        return IsBl4x4 ? ExecuteBl4x4(c) : ExecuteBlMod(c);
    }

    // ---- BL4X4HDBTHD22 ----

    [GeneratedRegex(@"^#video_d out(\d+) matrix=(\d+)$")]
    private static partial Regex VideoRoute();

    private string ExecuteBl4x4(string c)
    {
        if (c == "#video_d")
        {
            var sb = new StringBuilder();
            foreach (var r in Routes.OrderBy(r => r.Key)) sb.Append(Bl4x4Line(r.Key, r.Value));
            return sb.ToString();
        }
        var m = VideoRoute().Match(c);
        if (m.Success)
        {
            // matrix= sets the Data value of the output's line: the zero-based input.
            int output = int.Parse(m.Groups[1].Value), input = int.Parse(m.Groups[2].Value) + 1;
            return SetRoute(input, output) ? Bl4x4Line(output, input) : "Error: parameter out of range\r\n";
        }
        return "Unknown command\r\n";
    }

    /// <summary>Data is the zero-based input; the driver adds 1 to it.</summary>
    private static string Bl4x4Line(int output, int input) =>
        $"<Output{output} : Video matrix> [Data={input - 1} : Input{input}]\r\n";

    // ---- BLMODPROHD201616 ----

    [GeneratedRegex(@"^OUT (\d+) FR (\d+)$")]
    private static partial Regex OutFrom();

    private string ExecuteBlMod(string c)
    {
        if (c == "STATUS") return BlModStatus();
        var m = OutFrom().Match(c);
        if (m.Success)
        {
            int output = int.Parse(m.Groups[1].Value), input = int.Parse(m.Groups[2].Value);
            return SetRoute(input, output)
                ? $"[SUCCESS] Set output {output} connect from input {input}.\r\n"
                : "[ERROR] Parameter out of range.\r\n";
        }
        return "[ERROR] Unknown command.\r\n";
    }

    /// <summary>
    /// The driver drops empty lines and reads the rows at lines 24-38 after the "STATUS" echo, so the
    /// dump has 23 header lines, then one "out\t     in" row per output.
    /// </summary>
    private string BlModStatus()
    {
        var lines = new List<string>
        {
            "==================================================",
            "        BL-MOD-PRO-HD20-1616 SYSTEM STATUS",
            "==================================================",
            "Model                 BL-MOD-PRO-HD20-1616",
            "Firmware              V1.00",
            "Power                 ON",
            $"Inputs                {Inputs}",
            $"Outputs               {Outputs}",
            $"IP address            {Address}",
            $"Telnet port           {Port}",
            "Subnet mask           255.0.0.0",
            "DHCP                  OFF",
            "Front panel lock      OFF",
            "IR control            ON",
            "RS232 baud rate       9600",
            "EDID mode             DEFAULT",
            "HDCP mode             AUTO",
            "Audio mode            EMBEDDED",
            "Scaler mode           BYPASS",
            "Buzzer                ON",
            "--------------------------------------------------",
            "ROUTING",
            "OUTPUT\t     INPUT",
        };
        foreach (var r in Routes.OrderBy(r => r.Key)) lines.Add($"{r.Key}\t     {r.Value}");
        while (lines.Count < 39) lines.Add("--");
        var sb = new StringBuilder();
        foreach (var l in lines) sb.Append(l).Append("\r\n");
        return sb.ToString();
    }
}
