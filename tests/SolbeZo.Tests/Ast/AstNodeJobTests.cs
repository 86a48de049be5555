using SolbeZo.Devices;
using SolbeZo.Devices.AST;
using SolbeZo.Devices.Displays;
using SolbeZo.Stubs.Devices;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// One node's jobs: restart, its name on screen, and the LG display on its serial port.
/// </summary>
public class AstNodeJobTests
{
    [Fact]
    public async Task Restart_reboots_the_node_and_the_poll_brings_it_back()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        var controller = rig.Controller(rx);
        await controller.Enable();

        await controller.Restart();

        // Restart takes the controller offline straight away, and only the node's poll marks it
        // online again, hence the wait of up to 12 seconds.
        Assert.Equal(1, rx.Reboots);
        Assert.False(controller.Online);
        Assert.True(await rx.WaitUntilAsync(() => controller.Online, TimeSpan.FromSeconds(12)), "the node did not come back after its reboot");
    }

    [Fact]
    public async Task Show_name_puts_the_node_name_on_its_screen_in_its_button_colour()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        var controller = rig.Controller(rx, name: "Lobby \"left\"");
        await controller.Enable();

        await controller.ShowDeviceName();

        var osd = Assert.Single(rx.OsdMessages);
        Assert.Equal("Lobby \"left\"", osd.Text);
        Assert.Equal("0xFF2080BF", osd.Color);
        Assert.Equal(15, osd.Timeout);
    }

    [Fact]
    public async Task An_LG_display_on_a_receiver_is_switched_on_and_off_over_its_serial_port()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        var controller = rig.Controller(rx);
        await controller.Enable();
        var display = new LG494KVW("d1", "g", controller.Id, controller, controller);

        Assert.True(await display.SetPower(true, CancellationToken.None));
        Assert.True(rx.DisplayPower);
        Assert.True(display.State);
        var frame = rx.SerialWrites[^1];
        Assert.Equal(("/dev/ttyS0", 9600), (frame.Device, frame.Baud));
        Assert.Equal(new byte[] { 0xD5, 0x11, 0x11, 0x10, 0x01, 0xAA }, frame.Data);
        // The same frame goes out as a shell command. stty sets the baud rate first, and each byte
        // is written as \x without a leading zero, so 0x01 appears as \x1.
        Assert.Contains(@"stty 9600 -F /dev/ttyS0;printf '\xD5\x11\x11\x10\x1\xAA' > /dev/ttyS0", rx.Received);

        Assert.False(await display.SetPower(false, CancellationToken.None));
        Assert.False(rx.DisplayPower);
        Assert.False(display.State);

        // A new source on the receiver (seen by its poll) switches a display that is off back on.
        var tx = rig.Node(AstRole.Tx);
        var encoder = rig.Controller(tx);
        await encoder.Enable();
        // The route is attempted only once the encoder's stream IP is known.
        Assert.True(await AstRig.StreamIpKnown(tx, encoder));
        Assert.True(await controller.Route(encoder));
        Assert.True(await rx.WaitUntilAsync(() => rx.DisplayPower == true && display.State, TimeSpan.FromSeconds(8)), "the display was not switched on");
    }

    [Fact]
    public async Task The_serial_pass_through_is_set_up_once_with_a_reboot()
    {
        await using var rig = await AstRig.StartAsync();
        var rx = rig.Node(AstRole.Rx);
        var controller = rig.Controller(rx);
        // A node not yet enabled takes no settings, so it is not rebooted either.
        await controller.Rs232UpdateSettings(new Rs232Settings.Dto(), CancellationToken.None);
        Assert.Equal(0, rx.Reboots);
        await controller.Enable();

        await controller.Rs232UpdateSettings(new Rs232Settings.Dto(), CancellationToken.None);

        Assert.Equal(("n", "n", "y"), (rx.SavedParameters["no_soip"], rx.SavedParameters["soip_type2"], rx.SavedParameters["soip_guest_on"]));
        Assert.Equal(1, rx.Reboots);
        // The node must be back online before the second update. With the parameters already
        // saved, that update must not reboot the node again.
        Assert.True(await rx.WaitUntilAsync(() => controller.Online, TimeSpan.FromSeconds(12)));
        await controller.Rs232UpdateSettings(new Rs232Settings.Dto(), CancellationToken.None);
        Assert.Equal(1, rx.Reboots);
    }
}
