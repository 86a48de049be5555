using SolbeZo.Abstractions;
using SolbeZo.Devices.Displays;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using Xunit.Abstractions;
using static SolbeZo.Tests.Devices.MatrixMixerJobsTests;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// The raw-TCP switcher with CEC (BLXHD20CEC): the displays on its outputs, reboot and standby.
/// </summary>
public class CecSwitcherTests(ITestOutputHelper output)
{
    private static async Task<(DeviceHarness, TcpLineSwitcher, IConcreteMatrixMixer)> StartAsync(ITestOutputHelper output)
    {
        var standIn = new TcpLineSwitcher();
        var harness = await DeviceHarness.StartAsync(output);
        var row = await harness.StoreMatrixMixer(eDeviceModels.MatrixMixerBlxHD20CEC, standIn.Port);
        var device = await harness.BuildAsync(row);
        await device.Enable();
        Assert.True(await Eventually.True(() => device.Online));
        // One display status per output, read from the stored connectors.
        Assert.True(await Eventually.True(() => ((IWithCec)device).DisplayPowerState.Count == row.OutputCount));
        return (harness, standIn, device);
    }

    [Fact]
    public async Task A_CEC_display_on_an_output_turns_on_and_off()
    {
        var (harness, standIn, device) = await StartAsync(output);
        using var _ = standIn;
        await using var __ = harness;
        var output3 = Output(device, 3);
        var display = new CecDisplay(Guid.NewGuid().ToString(), device.Id, output3.Id, (IWithCec)device);
        Assert.Equal(eDisplayModel.CEC, display.Model);
        Assert.False(display.State);

        Assert.True(await display.SetPower(true, default));
        Assert.True(await standIn.WaitUntilAsync(() => standIn.DisplayPower.GetValueOrDefault(3)), "the display was not turned on");
        Assert.Contains("s cec hdmi out 3 on!", standIn.Received);
        Assert.True(display.State);

        // Asked again for "on", it stays on: the command carries the state asked for.
        await display.SetPower(true, default);
        Assert.True(await Eventually.True(() => standIn.Received.Count(r => r == "s cec hdmi out 3 on!") == 2));
        Assert.True(standIn.DisplayPower[3]);

        Assert.False(await display.SetPower(false, default));
        Assert.True(await standIn.WaitUntilAsync(() => !standIn.DisplayPower[3]), "the display was not turned off");
        // The switcher's answers come in order: the last one reports it off.
        Assert.True(await Eventually.True(() => !display.State));

        // A display switched at the device itself shows in the next poll.
        standIn.SetDisplayPower(3, true);
        await device.Poll();
        Assert.True(await Eventually.True(() => display.State));
    }

    [Fact]
    public async Task The_switcher_reboots_and_polls_again_once_it_is_back()
    {
        var (harness, standIn, device) = await StartAsync(output);
        using var _ = standIn;
        await using var __ = harness;
        standIn.RebootTime = TimeSpan.FromMilliseconds(200);
        standIn.ClearReceived();

        await ((IWithReboot)device).Reboot();
        Assert.True(await standIn.WaitUntilAsync(() => standIn.Reboots == 1));
        // "Initialization Finished!" makes the driver read the state again.
        Assert.True(await standIn.WaitUntilAsync(() => standIn.Received.SkipWhile(r => r != "s reboot!").Contains("r status!")),
            string.Join(" | ", standIn.Received));
    }

    [Fact]
    public async Task Standby_switches_the_power_off_and_on_and_a_route_wakes_it()
    {
        var (harness, standIn, device) = await StartAsync(output);
        using var _ = standIn;
        await using var __ = harness;
        var standby = (IWithStandby)device;
        Assert.True(await Eventually.True(() => standby.State), "the polled power state is on");

        await standby.Standby(false);
        Assert.True(await standIn.WaitUntilAsync(() => !standIn.Power));
        Assert.True(await Eventually.True(() => !standby.State));

        await standby.ToggleStandby();
        Assert.True(await standIn.WaitUntilAsync(() => standIn.Power));
        Assert.True(await Eventually.True(() => standby.State));

        // A route while it is off powers it on first.
        await standby.Standby(false);
        Assert.True(await standIn.WaitUntilAsync(() => !standIn.Power));
        standIn.ClearReceived();
        await device.Route(eSignalType.Video, Input(device, 5), Output(device, 6));
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(6) == 5));
        Assert.Equal(["s power 1!", "s in 5 av out 6!"], standIn.Received.Take(2));
        Assert.True(standIn.Power);
    }

    [Fact]
    public async Task A_line_the_driver_cannot_read_does_not_stop_the_connection()
    {
        var (harness, standIn, device) = await StartAsync(output);
        using var _ = standIn;
        await using var __ = harness;

        // No display status exists for an output 99, so the driver fails on this line.
        standIn.Announce("hdmi output 99 power on");
        await Task.Delay(1200);

        await device.Route(eSignalType.Video, Input(device, 7), Output(device, 8));
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(8) == 7));
        Assert.True(await Eventually.True(() => StateOf(device)[8] == 7), "the reply to the route was not read");
    }
}
