using SolbeZo.Devices.AST;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.Transports;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// NodeController against one AST node stand-in: what it reads from the node's replies, and what it does
/// when the node is away or refuses the login.
/// </summary>
public class NodeControllerTests
{
    [Fact]
    public async Task Reads_type_firmware_parameters_and_stream_address_from_the_replies()
    {
        await using var rig = await AstRig.StartAsync();
        var tx = rig.Node(AstRole.Tx);
        var rx = rig.Node(AstRole.Rx);
        rx.SetParameter("no_soip", "n");
        var ct = CancellationToken.None;

        var encoder = rig.Controller(tx);
        var decoder = rig.Controller(rx);
        await Task.WhenAll(encoder.Enable(ct), decoder.Enable(ct));

        Assert.True(encoder.Online && decoder.Online);
        Assert.Equal(eNodeType.Tx, encoder.Type);
        Assert.Equal(eNodeType.Rx, decoder.Type);
        Assert.Equal(7.5f, await decoder.GetFwVersion(ct));
        // The value sits between the echoed command and the prompt.
        Assert.Equal("n", await decoder.GetParameter("astparam", "no_soip", ct));
        // An unset parameter reads as an empty string.
        Assert.Equal("", await decoder.GetParameter("astparam", "never_set", ct));
        await encoder.GetStreamIp(ct);
        Assert.Equal(tx.StreamIp, encoder.StreamIp);
        Assert.Contains("lmparam g MY_IP", tx.Received);

        // A write is checked against the echo and the prompt; an empty value removes the parameter.
        Assert.True(await decoder.SetParameter("osd_name", "Lobby", ct, save: true));
        Assert.Equal("Lobby", rx.SavedParameters["osd_name"]);
        // Writing an empty value removes the parameter; the write still reports success.
        Assert.True(await decoder.SetParameter("osd_name", "", ct));
        Assert.False(rx.Parameters.ContainsKey("osd_name"));
    }

    [Fact]
    public async Task A_node_that_is_not_an_ast_node_or_has_unreadable_firmware_gets_no_type_or_version()
    {
        await using var rig = await AstRig.StartAsync();
        // The rig does not own this node, so it is disposed here.
        var other = new AstNode(AstRole.Rx, hostname: "switch-42") { FirmwareVersion = "v2" };
        using var _ = other;
        var controller = rig.Controller(other);

        // The login succeeds, but the hostname is not an AST node's and "v2" does not parse as a
        // version.
        await controller.Enable();

        Assert.True(controller.Online);
        Assert.Equal(eNodeType.None, controller.Type);
        // An unreadable firmware version reads as -1.
        Assert.Equal(-1f, await controller.GetFwVersion(CancellationToken.None));
    }

    [Fact]
    public async Task An_unreachable_node_stays_offline_answers_nothing_and_reconnects_when_it_comes_back()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        // Stopped before the controller is made, so the first login fails.
        rx.Stop();
        var controller = rig.Controller(rx);

        await controller.Enable();

        // The controller stays enabled while offline, which is what lets the poll retry the login.
        Assert.True(controller.Enabled);
        Assert.False(controller.Online);
        Assert.False(string.IsNullOrEmpty(controller.Message));
        // While offline, reads return an empty string, writes return false, and SetStream returns
        // the default value.
        Assert.Equal("", await controller.GetParameter("astparam", "ch_select_v", CancellationToken.None));
        Assert.False(await controller.SetParameter("ch_select_v", "x", CancellationToken.None));
        Assert.Equal(default, await controller.SetStream(NodeController.EnabledTypes, "127.0.0.9", CancellationToken.None));

        // The poll retries the login once the node answers again.
        rx.Start();
        // The reconnect happens on the poll's schedule, so this waits up to 15 seconds.
        Assert.True(await rx.WaitUntilAsync(() => controller.Online && controller.Type == eNodeType.Rx, TimeSpan.FromSeconds(15)), "the node did not come back online");
    }

    [Fact]
    public async Task A_wall_without_an_id_found_when_the_poll_logs_in_again_is_switched_off()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        // The wall's corners are set with no wall id beside them.
        foreach (var (corner, value) in new[] { ("vw_v2_x1", "0"), ("vw_v2_y1", "0"), ("vw_v2_x2", "5000"), ("vw_v2_y2", "5000") })
            rx.SetParameter(corner, value);
        rx.Stop();
        var controller = rig.Controller(rx);
        await controller.Enable();
        Assert.False(controller.Online);

        // The poll's login finds the wall, which has no id, and takes the node out of it.
        rx.Start();
        // The wall is switched off only after a poll login, so this waits up to 30 seconds.
        Assert.True(await rx.WaitUntilAsync(() => rx.VideoWall is null && controller.Online && !controller.IsInVideoWallMode, TimeSpan.FromSeconds(30)), "the wall was not switched off");
    }

    [Fact]
    public async Task A_node_without_an_address_is_not_dialled()
    {
        await using var rig = await AstRig.StartAsync();
        // An empty hostname with port 0 is never dialled and leaves no error message.
        var controller = new NodeController("g", "n1", "", 0, "root", "", "node", "#FF2080BF", 0, eNodeType.None, rig.Logs);

        await controller.Enable();

        Assert.False(controller.Online);
        Assert.True(string.IsNullOrEmpty(controller.Message));
        // Disabling a controller that never connected completes.
        await controller.Disable();
    }

    [Fact]
    public async Task A_refused_login_leaves_the_node_offline_until_the_right_password_is_given()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx, password: "secret");
        var controller = rig.Controller(rx, password: "wrong");

        await controller.Enable();

        Assert.False(controller.Online);
        Assert.True(rx.FailedLogins > 0);
        Assert.False(string.IsNullOrEmpty(controller.Message));
        // After a refused login, no further commands such as hostname are sent.
        Assert.DoesNotContain("hostname", rx.Received);

        // Giving the right password logs in again and reads the node type.
        Assert.True(await controller.UpdateController(rx.Address.ToString(), (ushort)rx.Port, "root", "secret"));
        Assert.Equal(eNodeType.Rx, controller.Type);
    }
}
