// Stands in for the HTTP matrix switchers: HDBTHD20 ("GET /all_dat.get<ms>" -> "VO:o IN:i;…",
// "POST /video.set" with "#video_d outN matrix=M…"), MixHDBT8x8 / ZCSE_808 ("GET /all_dat.get<date>" ->
// "v_sw&i1&i2…", "POST /video_out_sel.set" with "v_o1=i&…") and SXMX / SXMX0404, SXMX0808
// ("GET /AutoGetAllData=<rand>" -> "0E&…" with the zero-based inputs after 6+N fields,
// "GET /@PORTo=i.<rand>"). A small HTTP/1.1 server of its own, so any port (0 too) works.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SolbeZo.Stubs.Devices;

/// <summary>
/// Serves a routing table over HTTP in one of three text formats, chosen by HttpProfile. Each
/// accepted connection gets an HttpReader that parses requests one after another. ServeAsync passes
/// each request to Record, and Handle matches the method and the decoded path against the profile's
/// poll and route-set forms. The answer goes out as one Content-Length response, and the connection
/// stays open unless the request sent "Connection: close". Polls raise a counter under Gate, which
/// PollsAnswered reads, while route changes go through SetRoute, and any unmatched request gets 404
/// with an empty body. AnswerDelay only holds back the reply after Handle has already applied the
/// change, so a route set takes effect before the client sees its answer. The HDBTHD20 set form
/// skips pairs whose input is 0, and the SXMX status reports each input one lower, so input 3 on
/// output 1 appears as 2.
/// </summary>
public enum HttpProfile
{
    HDBTHD20,
    MixHDBT8x8,
    SXMX,
}

public sealed partial class HttpSwitcher : MatrixStandIn
{
    public const int DefaultPort = 80;

    private int polls;

    /// <param name="inputs">Default 8 (SXMX: 4, as SXMX0404).</param>
    public HttpSwitcher(HttpProfile profile = HttpProfile.HDBTHD20, int port = 0, int? inputs = null, int? outputs = null, IPAddress? address = null)
        : base(port, inputs ?? DefaultSize(profile), outputs ?? DefaultSize(profile), address)
    {
        Profile = profile;
        Start();
    }

    private static int DefaultSize(HttpProfile profile) => profile == HttpProfile.SXMX ? 4 : 8;

    public HttpProfile Profile { get; }

    public int PollsAnswered
    {
        get { lock (Gate) return polls; }
    }

    /// <summary>How long each answer is held back (a slow device); the request is served at once.</summary>
    public TimeSpan AnswerDelay { get; set; }

    public override string Description => $"{Profile} HTTP switcher {Inputs}x{Outputs}";

    public override string Protocol => "tcp";

    protected override int Bind(int port) => BindTcp(port);

    protected override void Unbind() => UnbindTcp();

    protected override Task RunAsync(CancellationToken ct) => AcceptLoopAsync(ServeAsync, ct);

    private sealed record Request(string Method, string Target, Dictionary<string, string> Headers, string Body);

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        var stream = client.GetStream();
        var reader = new HttpReader(stream);
        while (!ct.IsCancellationRequested)
        {
            var request = await reader.ReadRequestAsync(ct).ConfigureAwait(false);
            if (request is null) return;
            var path = PathOf(request.Target);
            Record(request.Body.Length > 0 ? $"{request.Method} {path} {request.Body}" : $"{request.Method} {path}");

            var (status, body) = Handle(request.Method, path, request.Body);
            bool close = request.Headers.TryGetValue("connection", out var c) && c.Equals("close", StringComparison.OrdinalIgnoreCase);
            var bytes = Encoding.UTF8.GetBytes(body);
            if (AnswerDelay > TimeSpan.Zero)
                await Task.Delay(AnswerDelay, ct).ConfigureAwait(false);
            var head = $"HTTP/1.1 {status} {(status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request")}\r\n" +
                       "Content-Type: text/plain; charset=utf-8\r\n" +
                       $"Content-Length: {bytes.Length}\r\n" +
                       $"Connection: {(close ? "close" : "keep-alive")}\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(bytes).ToArray(), ct).ConfigureAwait(false);
            if (close) return;
        }
    }

    /// <summary>The decoded path of an origin-form or absolute-form target.</summary>
    private static string PathOf(string target)
    {
        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            int slash = target.IndexOf('/', "http://".Length);
            target = slash < 0 ? "/" : target[slash..];
        }
        return Uri.UnescapeDataString(target);
    }

    [GeneratedRegex(@"#video_d out(\d+) matrix=(\d+)")]
    private static partial Regex VideoSetPair();

    [GeneratedRegex(@"(?:^|&)v_o(\d+)=(\d+)")]
    private static partial Regex OutSelPair();

    [GeneratedRegex(@"^/@PORT(\d+)=(\d+)\.")]
    private static partial Regex SxmxRoute();

    private (int Status, string Body) Handle(string method, string path, string body)
    {
        switch (Profile)
        {
            case HttpProfile.HDBTHD20:
                if (method == "GET" && path.StartsWith("/all_dat.get", StringComparison.Ordinal))
                {
                    CountPoll();
                    return (200, string.Join(";", Routes.OrderBy(r => r.Key).Select(r => $"VO:{r.Key} IN:{r.Value}")));
                }
                if (method == "POST" && path == "/video.set")
                {
                    // The whole table; 0 is an output the app does not know yet.
                    foreach (Match m in VideoSetPair().Matches(body))
                    {
                        int output = int.Parse(m.Groups[1].Value), input = int.Parse(m.Groups[2].Value);
                        if (input > 0) SetRoute(input, output);
                    }
                    return (200, "OK");
                }
                break;

            case HttpProfile.MixHDBT8x8:
                if (method == "GET" && path.StartsWith("/all_dat.get", StringComparison.Ordinal))
                {
                    CountPoll();
                    return (200, "v_sw&" + string.Join("&", Routes.OrderBy(r => r.Key).Select(r => r.Value)));
                }
                if (method == "POST" && path == "/video_out_sel.set")
                {
                    foreach (Match m in OutSelPair().Matches(body))
                        SetRoute(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value));
                    return (200, "OK");
                }
                break;

            case HttpProfile.SXMX:
                if (method == "GET" && path.StartsWith("/AutoGetAllData=", StringComparison.Ordinal))
                {
                    CountPoll();
                    return (200, SxmxStatus());
                }
                if (method == "GET")
                {
                    var m = SxmxRoute().Match(path);
                    if (m.Success)
                    {
                        int output = int.Parse(m.Groups[1].Value), input = int.Parse(m.Groups[2].Value);
                        return SetRoute(input, output) ? (200, "OK") : (400, "ERR");
                    }
                }
                break;
        }
        return (404, "");
    }

    /// <summary>
    /// "0E" record: five header fields, N quoted output names, then the zero-based input of each output.
    /// </summary>
    private string SxmxStatus()
    {
        var routes = Routes;
        var fields = new List<string> { "0E", Inputs.ToString(), Outputs.ToString(), "1", "0", "0" };
        for (int o = 1; o <= Outputs; o++) fields.Add($"\"OUT{o}\"");
        for (int o = 1; o <= Outputs; o++) fields.Add((routes[o] - 1).ToString());
        return string.Join("&", fields);
    }

    private void CountPoll()
    {
        lock (Gate) polls++;
    }

    /// <summary>Reads HTTP/1.1 requests (Content-Length or chunked bodies) off one connection.</summary>
    private sealed class HttpReader(NetworkStream stream)
    {
        private readonly byte[] buffer = new byte[8192];
        private int start, end;

        private async Task<bool> FillAsync(CancellationToken ct)
        {
            if (start > 0)
            {
                Buffer.BlockCopy(buffer, start, buffer, 0, end - start);
                end -= start;
                start = 0;
            }
            if (end == buffer.Length) throw new IOException("Request head too large.");
            int n = await stream.ReadAsync(buffer.AsMemory(end), ct).ConfigureAwait(false);
            end += n;
            return n > 0;
        }

        private async Task<string?> ReadLineAsync(CancellationToken ct)
        {
            while (true)
            {
                int nl = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                if (nl >= 0)
                {
                    var line = Encoding.Latin1.GetString(buffer, start, nl - start).TrimEnd('\r');
                    start = nl + 1;
                    return line;
                }
                if (!await FillAsync(ct).ConfigureAwait(false)) return null;
            }
        }

        private async Task<byte[]> ReadBytesAsync(int count, CancellationToken ct)
        {
            var result = new byte[count];
            int got = 0;
            while (got < count)
            {
                if (start == end && !await FillAsync(ct).ConfigureAwait(false)) throw new IOException("Connection closed in a body.");
                int take = Math.Min(count - got, end - start);
                Buffer.BlockCopy(buffer, start, result, got, take);
                start += take;
                got += take;
            }
            return result;
        }

        public async Task<Request?> ReadRequestAsync(CancellationToken ct)
        {
            string? first;
            do
            {
                first = await ReadLineAsync(ct).ConfigureAwait(false);
                if (first is null) return null;
            } while (first.Length == 0);

            var parts = first.Split(' ');
            if (parts.Length < 3) return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string? line;
            while (!string.IsNullOrEmpty(line = await ReadLineAsync(ct).ConfigureAwait(false)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            if (line is null) return null;

            if (headers.TryGetValue("expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), ct).ConfigureAwait(false);

            var body = new List<byte>();
            if (headers.TryGetValue("transfer-encoding", out var te) && te.Contains("chunked", StringComparison.OrdinalIgnoreCase))
            {
                while (true)
                {
                    var size = await ReadLineAsync(ct).ConfigureAwait(false) ?? "0";
                    int n = Convert.ToInt32(size.Split(';')[0].Trim(), 16);
                    if (n == 0)
                    {
                        while (!string.IsNullOrEmpty(await ReadLineAsync(ct).ConfigureAwait(false))) { }
                        break;
                    }
                    body.AddRange(await ReadBytesAsync(n, ct).ConfigureAwait(false));
                    await ReadLineAsync(ct).ConfigureAwait(false);
                }
            }
            else if (headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out var length) && length > 0)
            {
                body.AddRange(await ReadBytesAsync(length, ct).ConfigureAwait(false));
            }
            return new Request(parts[0], parts[1], headers, Encoding.UTF8.GetString(body.ToArray()));
        }
    }
}
