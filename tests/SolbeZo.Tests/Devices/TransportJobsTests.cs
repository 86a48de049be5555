using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.Tests.Ast;
using Xunit.Abstractions;
using static SolbeZo.Tests.Devices.MatrixMixerJobsTests;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// The jobs as they run over each transport (HTTP, Telnet) when the connection is restarted or the
/// device's Telnet side differs from the usual login.
/// </summary>
public class TransportJobsTests(ITestOutputHelper output)
{
    [Fact]
    public async Task An_http_switcher_disabled_and_enabled_while_a_request_is_on_its_way_still_routes()
    {
        using var standIn = new HttpSwitcher(HttpProfile.HDBTHD20) { AnswerDelay = TimeSpan.FromSeconds(1) };
        await using var harness = await DeviceHarness.StartAsync(output);
        var device = await harness.BuildAsync(await harness.StoreMatrixMixer(eDeviceModels.HDBTHD20, standIn.Port));

        // The app sleeps and resumes while the first poll waits for its answer.
        await device.Enable();
        Assert.True(await standIn.WaitUntilAsync(() => standIn.Received.Any(r => r.StartsWith("GET /all_dat.get"))), "the poll was not sent");
        await device.Disable();
        await device.Enable();
        standIn.AnswerDelay = TimeSpan.Zero;

        await device.Route(eSignalType.Video, Input(device, 2), Output(device, 3));
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(3) == 2, TimeSpan.FromSeconds(10)), "the route after the restart was not sent");
    }

    [Fact]
    public async Task A_telnet_switcher_that_was_switched_off_is_disabled_without_hanging()
    {
        using var standIn = new TelnetSwitcher(TelnetProfile.BL4X4HDBTHD22);
        await using var harness = await DeviceHarness.StartAsync(output);
        var device = await harness.BuildAsync(await harness.StoreMatrixMixer(eDeviceModels.BL4X4HDBTHD22, standIn.Port));
        await device.Enable();
        Assert.True(await Eventually.True(() => device.Online), "the device did not come online");

        // Switched off: a poll still goes out on the dropped connection, then the app sleeps and
        // the goodbye it writes fails.
        standIn.Stop();
        var poll = device.Poll();
        var disable = device.Disable();
        Assert.Same(disable, await Task.WhenAny(disable, Task.Delay(TimeSpan.FromSeconds(10))));
        await poll;
    }

    [Fact]
    public async Task A_telnet_node_that_shows_its_prompt_without_a_login_comes_online()
    {
        await using var rig = await AstRig.StartAsync();
        // No user name is asked for: the banner is followed by the "/ # " prompt at once.
        using var node = new AstNode(AstRole.Rx, username: null!);
        var controller = rig.Controller(node);

        await controller.Enable();

        Assert.True(controller.Online, "the node did not come online");
        Assert.Equal(eNodeType.Rx, controller.Type);
    }
}
