using SolbeZo.Abstractions;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.Transports;
using Xunit.Abstractions;
using static SolbeZo.Tests.Devices.MatrixMixerJobsTests;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// A device that cannot be reached goes offline and raises FailedToConnect, in every protocol
/// family; one that comes back is used again.
/// </summary>
public class UnreachableDeviceTests(ITestOutputHelper output)
{
    public static TheoryData<string> OnePerFamily => new()
    {
        nameof(eDeviceModels.BL16X164K),
        nameof(eDeviceModels.MatrixMixerBlxHD20CEC),
        nameof(eDeviceModels.BL4X4HDBTHD22),
        nameof(eDeviceModels.HDBTHD20),
    };

    [Theory]
    [MemberData(nameof(OnePerFamily))]
    public async Task A_device_nothing_answers_for_goes_offline_and_raises_FailedToConnect(string modelName)
    {
        var model = Enum.Parse<eDeviceModels>(modelName);
        // The port of a switched-off device: nothing listens there any more.
        var standIn = StandInFor(model);
        var port = standIn.Port;
        standIn.Stop();

        await using var harness = await DeviceHarness.StartAsync(output);
        var row = await harness.StoreMatrixMixer(model, port);
        var device = await harness.BuildAsync(row);
        var failures = new List<Exception>();
        device.FailedToConnect += e => { lock (failures) failures.Add(e); };

        await device.Enable();
        await device.Poll();
        // UDP has no connection: the host's refusal of the poll shows on the next datagram.
        await Task.Delay(200);
        await device.Poll();

        Assert.True(await Eventually.True(() => failures.Count > 0), "FailedToConnect was not raised");
        Assert.False(device.Online);
        Assert.DoesNotContain(failures, e => e is TelnetLoginException);

        // The device is switched on again, on the same port: the driver reaches it.
        standIn.Start();
        using var _ = standIn;
        Assert.Equal(port, standIn.Port);
        await device.Route(eSignalType.Video, Input(device, 2), Output(device, 3));
        await device.Poll();
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(3) == 2, TimeSpan.FromSeconds(10)), "the device that came back was not routed");
        Assert.True(await Eventually.True(() => device.Online));
    }

    [Fact]
    public async Task A_telnet_login_refused_raises_a_login_failure()
    {
        using var standIn = new TelnetSwitcher(TelnetProfile.BL4X4HDBTHD22);
        await using var harness = await DeviceHarness.StartAsync(output);
        var row = await harness.StoreMatrixMixer(eDeviceModels.BL4X4HDBTHD22, standIn.Port, password: "wrong");
        var device = await harness.BuildAsync(row);
        var failures = new List<Exception>();
        device.FailedToConnect += failures.Add;

        await device.Enable();

        Assert.True(standIn.FailedLogins >= 1);
        var failure = Assert.IsType<TelnetLoginException>(failures[0]);
        Assert.Equal(ConnectionResult.Offline, failure.ConnectionResult);
        Assert.False(device.Online);
    }

    [Fact]
    public async Task A_device_that_stops_answering_goes_offline_after_missed_polls()
    {
        using var standIn = new UdpSwitcher(UdpProfile.MixProXX);
        await using var harness = await DeviceHarness.StartAsync(output);
        var row = await harness.StoreMatrixMixer(eDeviceModels.MX1616_TP, standIn.Port);
        var device = await harness.BuildAsync(row);
        var failures = new List<Exception>();
        device.FailedToConnect += e => { lock (failures) failures.Add(e); };
        await device.Enable();
        Assert.True(await Eventually.True(() => device.Online));

        // Switched off: its polls (every 5 s) go unanswered.
        standIn.Stop();
        Assert.True(await Eventually.True(() => !device.Online, TimeSpan.FromSeconds(25)), "the device stayed online");
        Assert.NotEmpty(failures);
    }
}
