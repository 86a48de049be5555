// Stands in for a rack of SolbeZo hardware on this machine: starts one stand-in of each protocol family
// on loopback (ports from the arguments, else the ports the code names), prints what listens where,
// and runs until Ctrl+C, SIGTERM or the end of standard input.
using System.Runtime.InteropServices;

namespace SolbeZo.Stubs.Devices;

internal static class Program
{
    private const string Usage =
        """
        usage: SolbeZo.Stubs.Devices [key=value ...] [--no-stdin] [--quiet]
          udp=5000      udp-profile=BL16X164K|MixProXX|PROMIXV2
          tcp=8000      (BLXHD20CEC line switcher with CEC)
          telnet=23     telnet-profile=BL4X4HDBTHD22|BLMODPROHD201616
          http=80       http-profile=HDBTHD20|MixHDBT8x8|SXMX
          ast-tx=24     ast-rx=2424   (AST nodes; ast-rx-address=127.0.0.2 lets the Rx use port 24 too)
          discovery=3333  discovery-reply=3334  (0 = reply to the query's source port)
          videowall=5000  videowall-2=5001  (TCP; the two devices of a video-wall cascade)
        A port of 0 picks a free one; key=off leaves that stand-in out.
        --no-stdin: do not stop when standard input ends. --quiet: do not print received commands.
        """;

    private static int Main(string[] args)
    {
        if (args.Any(a => a is "-h" or "--help"))
        {
            Console.WriteLine(Usage);
            return 0;
        }

        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["udp"] = "5000", ["udp-profile"] = nameof(UdpProfile.BL16X164K),
            ["tcp"] = TcpLineSwitcher.DefaultPort.ToString(),
            ["telnet"] = TelnetSwitcher.DefaultPort.ToString(), ["telnet-profile"] = nameof(TelnetProfile.BL4X4HDBTHD22),
            ["http"] = HttpSwitcher.DefaultPort.ToString(), ["http-profile"] = nameof(HttpProfile.HDBTHD20),
            ["ast-tx"] = AstNode.DefaultPort.ToString(), ["ast-rx"] = "2424",
            ["ast-tx-address"] = "127.0.0.1", ["ast-rx-address"] = "127.0.0.1",
            ["discovery"] = AstDiscoveryResponder.DefaultPort.ToString(),
            ["discovery-reply"] = AstDiscoveryResponder.DefaultReplyPort.ToString(),
            ["videowall"] = VideoWallListener.DefaultPort.ToString(),
            ["videowall-2"] = (VideoWallListener.DefaultPort + 1).ToString(),
        };
        bool watchStdin = true, quiet = false;
        foreach (var arg in args)
        {
            if (arg == "--no-stdin") { watchStdin = false; continue; }
            if (arg == "--quiet") { quiet = true; continue; }
            int eq = arg.IndexOf('=');
            if (eq <= 0 || !options.ContainsKey(arg[..eq]))
            {
                Console.Error.WriteLine($"unknown argument '{arg}'");
                Console.Error.WriteLine(Usage);
                return 2;
            }
            options[arg[..eq]] = arg[(eq + 1)..];
        }

        var started = new List<DeviceStandIn>();
        void Add(string key, Func<int, DeviceStandIn> create)
        {
            var value = options[key];
            if (value.Equals("off", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var device = create(int.Parse(value));
                if (!quiet) device.CommandReceived += (d, entry) => Console.WriteLine($"[{d.Description} :{d.Port}] {entry}");
                started.Add(device);
                Console.WriteLine($"listening: {device}");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{key}={value} not started: {e.Message}");
            }
        }

        Add("udp", p => new UdpSwitcher(Enum.Parse<UdpProfile>(options["udp-profile"], true), p));
        Add("tcp", p => new TcpLineSwitcher(p));
        Add("telnet", p => new TelnetSwitcher(Enum.Parse<TelnetProfile>(options["telnet-profile"], true), p));
        Add("http", p => new HttpSwitcher(Enum.Parse<HttpProfile>(options["http-profile"], true), p));
        Add("ast-tx", p => new AstNode(AstRole.Tx, p, address: System.Net.IPAddress.Parse(options["ast-tx-address"])));
        Add("ast-rx", p => new AstNode(AstRole.Rx, p, address: System.Net.IPAddress.Parse(options["ast-rx-address"])));
        Add("discovery", p => new AstDiscoveryResponder(p, int.Parse(options["discovery-reply"])));
        Add("videowall", p => new VideoWallListener(p));
        Add("videowall-2", p => new VideoWallListener(p));

        if (started.Count == 0) return 1;

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
        {
            c.Cancel = true;
            stop.TrySetResult();
        });
        if (watchStdin)
        {
            var stdin = new Thread(() =>
            {
                try
                {
                    while (Console.In.ReadLine() is not null) { }
                }
                catch (IOException)
                {
                }
                stop.TrySetResult();
            }) { IsBackground = true };
            stdin.Start();
        }

        Console.WriteLine("running; Ctrl+C" + (watchStdin ? " or end of input" : "") + " stops");
        stop.Task.Wait();
        foreach (var d in started) d.Dispose();
        Console.WriteLine("stopped");
        return 0;
    }
}
