/*
 * Runs each matrix driver named in Drivers from end to end. StandInFor builds a MatrixStandIn
 * sized from the model's DeviceTypeAttribute. DeviceHarness stores a MatrixMixer row that points
 * at its port and builds the driver from that row. The theory then enables, polls, routes and
 * recalls a preset. After each step it waits on the MatrixStandIn's own table, then calls
 * AssertPolledStateMatches, which polls the driver and compares its RoutingState, reduced by
 * StateOf to output and input numbers, with the MatrixStandIn's Routes. The Fact checks that a
 * route the SXMX0404 never applies ends after a fixed number of requests.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using Xunit.Abstractions;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// Every matrix driver, built by the repository from a stored MatrixMixer row and run against the
/// stand-in of its hardware: it comes online, reads the routing table, routes one source to one
/// destination and one source to several, and recalls a stored preset; after each change the
/// device's own polled state shows it.
/// </summary>
public class MatrixMixerJobsTests(ITestOutputHelper output)
{
    /// <summary>
    /// Names are passed as strings and parsed back with Enum.Parse in the theory. Every name here
    /// also needs an arm in StandInFor, or its case throws before anything is built.
    /// </summary>
    public static TheoryData<string> Drivers => new()
    {
        // UDP binary
        nameof(eDeviceModels.BL16X164K),
        nameof(eDeviceModels.MX1616_TP),
        nameof(eDeviceModels.PROMIXV2studio),
        // raw TCP lines
        nameof(eDeviceModels.MatrixMixerBlxHD20CEC),
        // Telnet
        nameof(eDeviceModels.BL4X4HDBTHD22),
        nameof(eDeviceModels.BLMODPROHD201616),
        // HTTP
        nameof(eDeviceModels.HDBTHD20),
        nameof(eDeviceModels.ZCSE_808),
        nameof(eDeviceModels.SXMX0404),
    };

    /// <summary>The stand-in of a model's hardware, sized as the model.</summary>
    internal static MatrixStandIn StandInFor(eDeviceModels model)
    {
        // The input and output counts come from the model's DeviceTypeAttribute, so the
        // MatrixStandIn's table has the size the driver lists. The ! only silences the compiler: a
        // model without the attribute throws a NullReferenceException when size is read below.
        var size = model.GetAttributeOfType<DeviceTypeAttribute>()!;
        // Several models share one class and differ only by profile; for example, the three UDP
        // models each pick their own UdpProfile. Any model not listed throws
        // ArgumentOutOfRangeException.
        return model switch
        {
            eDeviceModels.BL16X164K => new UdpSwitcher(UdpProfile.BL16X164K, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.MX1616_TP => new UdpSwitcher(UdpProfile.MixProXX, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.PROMIXV2studio => new UdpSwitcher(UdpProfile.PROMIXV2, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.MatrixMixerBlxHD20CEC => new TcpLineSwitcher(inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.BL4X4HDBTHD22 => new TelnetSwitcher(TelnetProfile.BL4X4HDBTHD22, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.BLMODPROHD201616 => new TelnetSwitcher(TelnetProfile.BLMODPROHD201616, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.HDBTHD20 => new HttpSwitcher(HttpProfile.HDBTHD20, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.ZCSE_808 => new HttpSwitcher(HttpProfile.MixHDBT8x8, inputs: size.InputCount, outputs: size.OutputCount),
            eDeviceModels.SXMX0404 => new HttpSwitcher(HttpProfile.SXMX, inputs: size.InputCount, outputs: size.OutputCount),
            _ => throw new ArgumentOutOfRangeException(nameof(model)),
        };
    }

    [Theory]
    [MemberData(nameof(Drivers))]
    public async Task A_driver_from_a_stored_row_routes_and_recalls_presets_on_its_hardware(string modelName)
    {
        var model = Enum.Parse<eDeviceModels>(modelName);
        using var standIn = StandInFor(model);
        // Using declarations are disposed in reverse order, so the harness and its driver are
        // disposed before the MatrixStandIn stops answering.
        await using var harness = await DeviceHarness.StartAsync(output);
        var row = await harness.StoreMatrixMixer(model, standIn.Port);
        var device = await harness.BuildAsync(row);
        var failures = new List<Exception>();
        // Failures are collected rather than asserted at once, so a connection failure raised at
        // any point in the run makes the final Assert.Empty fail.
        device.FailedToConnect += failures.Add;

        // Connect and see it online, with the table the device reports.
        await device.Enable();
        // Poll is awaited before the wait on Online. Eventually.True re-checks the flag and
        // returns false if it never holds, and the assertion turns that into the message.
        await device.Poll();
        Assert.True(await Eventually.True(() => device.Online), "the device did not come online");
        await AssertPolledStateMatches(device, standIn);
        // Only the BL16X164K profile counts its init exchange. Exactly one init and one
        // acknowledgement must have been seen, so a second init sent by a later poll fails this
        // check.
        if (standIn is UdpSwitcher { Profile: UdpProfile.BL16X164K } bl16)
            Assert.True(await bl16.WaitUntilAsync(() => bl16.InitsReceived == 1 && bl16.AcksReceived == 1), "the init was not sent and acknowledged");

        // One source to one destination.
        await device.Route(eSignalType.Video, Input(device, 2), Output(device, 3));
        // The hardware side is checked first. AssertPolledStateMatches then re-polls, so the
        // driver's own RoutingState must agree, and the next line reads output 3 from that state
        // directly.
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(3) == 2), "output 3 was not switched to input 2");
        await AssertPolledStateMatches(device, standIn);
        Assert.Equal(2, StateOf(device)[3]);

        // One source to several destinations.
        await device.Route(eSignalType.Video, Input(device, 3), Output(device, 1), Output(device, 4));
        // One Route call with two destinations must set both output 1 and output 4 to input 3 on
        // the hardware.
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(1) == 3 && standIn.InputOf(4) == 3), "outputs 1 and 4 were not switched to input 3");
        await AssertPolledStateMatches(device, standIn);

        // A stored preset.
        var preset = await harness.StorePreset(row, (4, 1), (1, 2));
        // The pairs stored with the preset are (input, output). Here (4, 1) and (1, 2) mean output
        // 1 must take input 4 and output 2 input 1, which the wait and both Asserts on StateOf
        // check.
        await device.Route(preset);
        Assert.True(await standIn.WaitUntilAsync(() => standIn.InputOf(1) == 4 && standIn.InputOf(2) == 1), "the preset was not applied");
        await AssertPolledStateMatches(device, standIn);
        Assert.Equal(4, StateOf(device)[1]);
        Assert.Equal(1, StateOf(device)[2]);

        // Online is read once more, without Eventually, so the driver must still be online after
        // every route and the preset.
        Assert.True(device.Online);
        Assert.Empty(failures);
    }

    /// <summary>
    /// The 4x4 SXMX0404 has no input 9. The route task must finish on its own within 30 seconds,
    /// which Task.WhenAny proves by returning the route and not the delay.
    /// </summary>
    [Fact]
    public async Task A_route_the_switcher_refuses_is_given_up_after_ten_tries()
    {
        using var standIn = StandInFor(eDeviceModels.SXMX0404);
        await using var harness = await DeviceHarness.StartAsync(output);
        var device = await harness.BuildAsync(await harness.StoreMatrixMixer(eDeviceModels.SXMX0404, standIn.Port));

        // The 4x4 switcher has no input 9: it answers each try, and never switches.
        var noSuchInput = new Connector { Id = "in9", GroupId = device.Id, Type = eNodeType.In, Number = 9 };
        // The route is started but not awaited, so a hang shows up as the delay winning the race
        // instead of blocking the test.
        var route = device.Route(eSignalType.Video, noSuchInput, Output(device, 1));
        Assert.Same(route, await Task.WhenAny(route, Task.Delay(TimeSpan.FromSeconds(30))));
        // Each try is one request starting with GET /@PORT1=9. Exactly ten of them mean ten tries
        // and no more.
        Assert.Equal(10, standIn.Received.Count(r => r.StartsWith("GET /@PORT1=9.")));
        // Output 1 still reads input 1, so none of the tries changed it.
        Assert.Equal(1, standIn.InputOf(1));
    }

    /// <summary>Polls, then waits until the device's routing state is the hardware's whole table.</summary>
    internal static async Task AssertPolledStateMatches(IConcreteMatrixMixer device, MatrixStandIn standIn)
    {
        // The comparison that follows is retried by Eventually.True rather than checked once, so a
        // reply handled after Poll returns still counts.
        await device.Poll();
        // Both sides are sorted by output number, so SequenceEqual compares whole tables
        // regardless of dictionary order. A missing, extra or different output on either side
        // fails the match.
        var expected = standIn.Routes.OrderBy(r => r.Key).ToArray();
        var matched = await Eventually.True(() => StateOf(device).OrderBy(r => r.Key).SequenceEqual(expected));
        Assert.True(matched, $"device state {Show(StateOf(device))} is not the hardware's {Show(standIn.Routes)}");
    }

    /// <summary>
    /// Reduces RoutingState to output number → input number. For example, output connector 3
    /// holding input connector 2 becomes [3] = 2. Two connectors with the same number would make
    /// ToDictionary throw.
    /// </summary>
    internal static Dictionary<int, int> StateOf(IConcreteMatrixMixer device) =>
        device.RoutingState.ToDictionary(r => r.Key.Number, r => r.Value.Number);

    /// <summary>
    /// Single throws if the driver lists no source, or more than one, with that number; Output
    /// behaves the same for destinations.
    /// </summary>
    internal static Connector Input(IConcreteMatrixMixer device, int number) => device.Sources.Single(c => c.Number == number);

    internal static Connector Output(IConcreteMatrixMixer device, int number) => device.Destinations.Single(c => c.Number == number);

    /// <summary>
    /// Formats a table as output&lt;input pairs in output order, for the failure message. For
    /// example, {3: 2, 1: 1} becomes "1&lt;1 3&lt;2".
    /// </summary>
    private static string Show(IReadOnlyDictionary<int, int> routes) =>
        string.Join(" ", routes.OrderBy(r => r.Key).Select(r => $"{r.Key}<{r.Value}"));
}
