// Stands in for the Telnet side of the prompt devices (the BL4X4HDBTHD22 / BLMODPROHD201616 switchers
// and the AST nodes) as the app's TelnetClient talks to it: optional "login:" / "Password:" steps, then
// each CRLF-terminated request answered in one write as echo, output and prompt. Telnet option
// negotiation from the peer is skipped, ETX (Ctrl-C) re-prints the prompt, "exit" closes.
using System.Net.Sockets;
using System.Text;

namespace SolbeZo.Stubs.Devices;

/// <summary>What a prompt device supplies to a Telnet session.</summary>
internal interface ITelnetDevice
{
    /// <summary>Null: no login, the banner is followed by the prompt.</summary>
    string? LoginUser { get; }

    /// <summary>Empty: the shell follows the user name with no password step.</summary>
    string LoginPassword { get; }

    string Banner { get; }

    string Prompt(TelnetSession session);

    /// <summary>Written after the last output line and before the prompt.</summary>
    string Trailer { get; }

    /// <summary>Runs one command line; returns its output (lines end in CRLF unless the device prints none).</summary>
    string Execute(TelnetSession session, string command);

    void OnCommand(string command);

    void OnLoginFailed(string user);
}

internal sealed class TelnetSession
{
    private const byte Iac = 255, Sb = 250, Se = 240, Will = 251, Dont = 254, Etx = 0x03;
    private static readonly Encoding Wire = Encoding.Latin1;

    private readonly ITelnetDevice device;
    private readonly NetworkStream stream;
    private readonly StringBuilder line = new();
    private Phase phase;
    private int iacState;

    private enum Phase { User, Password, Shell }

    public TelnetSession(ITelnetDevice device, TcpClient client)
    {
        this.device = device;
        stream = client.GetStream();
    }

    public string User { get; private set; } = "";

    /// <summary>Set by a command ("exit", "reboot") to close the connection after its reply.</summary>
    public bool CloseRequested { get; set; }

    public async Task RunAsync(CancellationToken ct)
    {
        if (device.LoginUser is null)
        {
            phase = Phase.Shell;
            await WriteAsync(device.Banner + device.Prompt(this), ct).ConfigureAwait(false);
        }
        else
        {
            phase = Phase.User;
            await WriteAsync(device.Banner + "login: ", ct).ConfigureAwait(false);
        }

        var buffer = new byte[4096];
        while (!ct.IsCancellationRequested && !CloseRequested)
        {
            int n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (n == 0) return;
            for (int i = 0; i < n && !CloseRequested; i++)
            {
                byte b = buffer[i];
                if (!Data(b)) continue;
                if (b == Etx)
                {
                    line.Clear();
                    await WriteAsync("^C\r\n" + (phase == Phase.Shell ? device.Prompt(this) : "login: "), ct).ConfigureAwait(false);
                    continue;
                }
                if (b == 0) continue;
                if (b == '\n' && line.Length > 0 && line[^1] == '\r')
                {
                    var request = line.ToString(0, line.Length - 1);
                    line.Clear();
                    await HandleAsync(request, ct).ConfigureAwait(false);
                    continue;
                }
                line.Append((char)b);
            }
        }
        if (CloseRequested)
        {
            // Lets the last reply reach the peer before the socket goes.
            await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Strips Telnet commands; true when the byte is data.</summary>
    private bool Data(byte b)
    {
        switch (iacState)
        {
            case 0:
                if (b != Iac) return true;
                iacState = 1;
                return false;
            case 1:
                iacState = b switch
                {
                    Iac => 0,
                    Sb => 3,
                    >= Will and <= Dont => 2,
                    _ => 0,
                };
                if (b == Iac) line.Append((char)Iac);
                return false;
            case 2:
                iacState = 0;
                return false;
            case 3:
                if (b == Iac) iacState = 4;
                return false;
            default:
                iacState = b == Se ? 0 : 3;
                return false;
        }
    }

    private async Task HandleAsync(string request, CancellationToken ct)
    {
        switch (phase)
        {
            case Phase.User:
                User = request.Trim();
                device.OnCommand("login " + User);
                if (device.LoginPassword.Length == 0)
                {
                    if (User == device.LoginUser)
                    {
                        phase = Phase.Shell;
                        await WriteAsync(request + "\r\n" + device.Prompt(this), ct).ConfigureAwait(false);
                    }
                    else
                    {
                        device.OnLoginFailed(User);
                        await WriteAsync(request + "\r\nLogin incorrect\r\nlogin: ", ct).ConfigureAwait(false);
                    }
                    return;
                }
                phase = Phase.Password;
                await WriteAsync(request + "\r\nPassword: ", ct).ConfigureAwait(false);
                return;

            case Phase.Password:
                if (User == device.LoginUser && request == device.LoginPassword)
                {
                    phase = Phase.Shell;
                    await WriteAsync("\r\n" + device.Prompt(this), ct).ConfigureAwait(false);
                }
                else
                {
                    phase = Phase.User;
                    device.OnLoginFailed(User);
                    await WriteAsync("\r\nLogin incorrect\r\nlogin: ", ct).ConfigureAwait(false);
                }
                return;

            default:
                // Several commands joined with "\n" arrive as one request and get one reply:
                // each echoed and followed by its output, then the prompt.
                var reply = new StringBuilder();
                foreach (var raw in request.Split('\n'))
                {
                    var command = raw.TrimEnd('\r');
                    device.OnCommand(command);
                    reply.Append(command).Append("\r\n");
                    reply.Append(device.Execute(this, command));
                    if (CloseRequested) break;
                }
                if (!CloseRequested)
                    reply.Append(device.Trailer).Append(device.Prompt(this));
                await WriteAsync(reply.ToString(), ct).ConfigureAwait(false);
                return;
        }
    }

    private Task WriteAsync(string text, CancellationToken ct) =>
        stream.WriteAsync(Wire.GetBytes(text), ct).AsTask();
}
