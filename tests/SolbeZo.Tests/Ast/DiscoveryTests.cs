/*
 * Runs node discovery against a loopback responder and adds what it finds to a group. Three nodes
 * are keyed by address, and the responder answers for them on a port found free just before. The
 * static discovery settings are pointed at it only while Discover runs. Every address IpFound
 * reports is counted, and discovery stops once all three are seen or after ten seconds. Each found
 * address is then added with AddNodeByIp, and the devices, sources and stored rows are checked.
 * Adding a known address again must not grow the group.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SolbeZo.Constants;
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// Discovery with its setting pointed at the loopback responder, and the found nodes added to a group.
/// </summary>
public class DiscoveryTests
{
    [Fact]
    public async Task Nodes_found_by_discovery_are_stored_and_added_to_the_group()
    {
        await using var rig = await AstRig.StartAsync();
        var found = new[]
        {
            rig.Node(AstRole.Tx, IPAddress.Parse("127.0.0.2")),
            rig.Node(AstRole.Rx, IPAddress.Parse("127.0.0.3")),
            rig.Node(AstRole.Rx, IPAddress.Parse("127.0.0.4")),
        }.ToDictionary(n => n.Address);
        int replyPort;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            replyPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        using var responder = new AstDiscoveryResponder(0, replyPort, found.Values);
        var (group, data) = await rig.GroupAsync();

        var defaults = (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort);
        // Asserting the defaults first guards the restore in finally against restoring values
        // another test left behind.
        Assert.Equal(("225.1.0.0", 3333, 3334), defaults);
        var seen = new ConcurrentDictionary<IPAddress, int>();
        // This token ends the Discover call: it is cancelled once every node is seen, or after 10
        // seconds at the latest.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort) = ("127.0.0.1", responder.Port, replyPort);
            var discovery = rig.Container.Resolve<Discovery>();
            using var _ = discovery.IpFound.Subscribe(ip =>
            {
                seen.AddOrUpdate(ip, 1, (_, n) => n + 1);
                // seen gains an address before this check, so the token is cancelled as soon as
                // the third distinct address arrives.
                if (found.Keys.All(seen.ContainsKey)) stop.Cancel();
            });
            await discovery.Discover(stop.Token);
        }
        finally
        {
            (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort) = defaults;
        }

        Assert.Equal(found.Keys.OrderBy(a => a.ToString()), seen.Keys.OrderBy(a => a.ToString()));
        // One discovery run sends exactly one probe, whatever it contains.
        Assert.Equal("0000000000000000", Assert.Single(responder.Received));

        foreach (var ip in seen.Keys)
            await group.AddNodeByIp(ip, CancellationToken.None, rig.Table<Node>(), (ushort)found[ip].Port);

        Assert.Equal(3, group.Devices.Count);
        Assert.All(group.Devices, d => Assert.True(d.Online));
        Assert.Equal(found.Keys.Select(a => a.ToString()).Order(), group.Devices.Select(d => d.Hostname).Order());
        Assert.Equal("127.0.0.2", Assert.Single(group.Sources).Hostname);
        var rows = await rig.Table<Node>().GetAllItems().ToListAsync();
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal(data.Id, r.GroupId));
        Assert.Equal(group.Devices.Select(d => d.Id).Order(), rows.Select(r => r.Id).Order());

        // A node found again is the one already in the group.
        var again = await group.AddNodeByIp(IPAddress.Parse("127.0.0.3"), CancellationToken.None, rig.Table<Node>(), (ushort)found[IPAddress.Parse("127.0.0.3")].Port);
        // AddNodeByIp returns the device already in the group for a known address, and the count
        // stays at 3.
        Assert.Contains(again, group.Devices);
        Assert.Equal(3, group.Devices.Count);
    }
}
