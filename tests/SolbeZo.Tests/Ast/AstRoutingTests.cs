/*
 * Tests routing in a node group built by AstRig, checked on the nodes' side. Each test starts a
 * rig, makes transmitter and receiver nodes, gathers them into a group, and maps each node to its
 * controller by port. It then calls group.Route and checks what each node received and saved, and
 * which source it reports as connected. The wall test stores a Videowall row and one
 * NodeVideowallParameters row per cell before routing to it. The last test checks only the cell
 * arithmetic of UpdateValues, without a rig.
 */
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// Routing through the group: a transmitter's stream to one receiver, to several, and to a video wall
/// whose cells are receivers.
/// </summary>
public class AstRoutingTests
{
    [Fact]
    public async Task A_source_is_routed_to_one_destination_and_then_to_several()
    {
        await using var rig = await AstRig.StartAsync();
        var (camera, slides) = (rig.Node(AstRole.Tx), rig.Node(AstRole.Tx));
        var screens = new[] { rig.Node(AstRole.Rx), rig.Node(AstRole.Rx), rig.Node(AstRole.Rx) };
        var (group, _) = await rig.GroupAsync(new[] { (camera, "Camera"), (slides, "Slides") }
            .Concat(screens.Select((s, i) => (s, $"Screen {i}"))).ToArray());
        NodeController Of(AstNode n) => group.Devices.Single(d => d.Port == n.Port);
        // Routing needs each transmitter's stream address, because the command a receiver gets
        // carries camera.StreamIp, as checked below. So the reads must have succeeded before any
        // route is made.
        Assert.True(await AstRig.StreamIpKnown(camera, Of(camera)) && await AstRig.StreamIpKnown(slides, Of(slides)), "the transmitters' stream addresses were not read");

        // The group awaits the route: the node shows the stream when it returns.
        await group.Route(eSignalType.AV, Of(camera), Of(screens[0]));
        Assert.Same(camera, screens[0].ConnectedTo);
        Assert.Contains($"e videostream::{camera.StreamIp}::va", screens[0].Received);
        // The first route touches only its one destination, so the other two screens stay
        // unconnected.
        Assert.All(screens[1..], s => Assert.Null(s.ConnectedTo));

        // Routing to all three screens also moves screens[0] off the camera, so the route replaces
        // an earlier source rather than adding one.
        await group.Route(eSignalType.AV, Of(slides), screens.Select(Of).ToArray());
        Assert.All(screens, s => Assert.Same(slides, s.ConnectedTo));
        Assert.All(screens, s => Assert.Equal("s_srv_on", s.LinkState));

        // The receivers' poll reads the new source back.
        Assert.True(await slides.WaitUntilAsync(() => screens.All(s => Of(s).RoutingState[eSignalType.Video] == slides.StreamIp), TimeSpan.FromSeconds(8)));
    }

    [Fact]
    public async Task A_source_is_routed_to_a_wall_of_two_rows_by_three_columns_and_back_to_one_screen()
    {
        await using var rig = await AstRig.StartAsync();
        var camera = rig.Node(AstRole.Tx);
        var cells = Enumerable.Range(0, 6).Select(_ => rig.Node(AstRole.Rx)).ToArray();
        var (group, data) = await rig.GroupAsync(new[] { (camera, "Camera") }
            .Concat(cells.Select((c, i) => (c, $"Cell {i}"))).ToArray());
        NodeController Of(AstNode n) => group.Devices.Single(d => d.Port == n.Port);
        Assert.True(await AstRig.StreamIpKnown(camera, Of(camera)));

        // What the wall editor saves: the wall, then a parameter row per cell (column x, row y).
        var wall = await rig.Table<Videowall>().CreateItem(new Videowall
        {
            Id = Guid.NewGuid().ToString(), GroupId = data.Id, Name = "Wall", HorCount = 3, VertCount = 2,
        });
        // No UpdateModelAsync is called here, so the group picks up a new wall from its table as
        // soon as the row is created.
        Assert.Contains(wall, group.WallDeviceGroups);
        // Cell i sits at column i % 3 and row i / 3, so cells 0–2 form the top row. UpdateValues
        // fills each row's corner coordinates before the rows are stored.
        var cellParams = cells.Select((c, i) => new NodeVideowallParameters(data.Id, wall.Id, i % 3, i / 3)
        {
            Id = Guid.NewGuid().ToString(), DestinationId = Of(c).Id,
        }).UpdateValues().ToArray();
        foreach (var p in cellParams)
            await rig.Table<NodeVideowallParameters>().CreateItem(p);

        // EnabledTypes routes every signal type the controller allows, and the destination is the
        // wall rather than a node.
        await group.Route(NodeController.EnabledTypes, Of(camera), wall);

        // Corners are on a 0–10000 scale. Three columns give 10000 / 3 = 3333, with 6666 for the
        // next edge, and two rows split at 5000. Cell i therefore spans xs[x]..xs[x+1] and
        // ys[y]..ys[y+1].
        int[] xs = { 0, 3333, 6666, 10000 }, ys = { 0, 5000, 10000 };
        for (int i = 0; i < cells.Length; i++)
        {
            var (x, y) = (i % 3, i / 3);
            Assert.Equal((xs[x], ys[y], xs[x + 1], ys[y + 1]), cells[i].VideoWall);
            Assert.Equal("y", cells[i].SavedParameters["en_video_wall"]);
            Assert.Equal(wall.Id, cells[i].SavedParameters["blav_Videowall_id"]);
            Assert.Same(camera, cells[i].ConnectedTo);
            Assert.True(Of(cells[i]).IsInVideoWallMode);
        }
        // cells[4] is column 1, row 1, so its corners are (3333, 5000) to (6666, 10000), and they
        // appear in its command.
        Assert.Contains($"e e_vw_enable_3333_5000_6666_10000_2", cells[4].Received);
        // The cell's walls are listed by the wall each of its parameter rows names.
        Assert.Same(wall, (await group.GetNodeVideowalls(Of(cells[4])).SingleAsync()).Item2);

        // A plain route to one cell takes that screen out of the wall first.
        await group.Route(eSignalType.AV, Of(camera), Of(cells[0]));
        // Leaving the wall is polled, not awaited, since the Route call returns before the node
        // reports it.
        Assert.True(await cells[0].WaitUntilAsync(() => !Of(cells[0]).IsInVideoWallMode && cells[0].ConnectedTo == camera));
        Assert.Null(cells[0].VideoWall);
        Assert.Equal("n", cells[0].SavedParameters["en_video_wall"]);
        Assert.False(cells[0].SavedParameters.ContainsKey("blav_Videowall_id"));
        // Only the re-routed cell leaves the wall; the others keep their coordinates.
        Assert.NotNull(cells[1].VideoWall);
    }

    [Fact]
    public void A_wall_of_4K_screens_is_split_into_equal_cells()
    {
        // Four cells in a 2 × 2 layout, each with a 3840 × 2160 display. The cells are equal, so
        // each gets half of the 0–10000 range in both directions.
        var cells = Enumerable.Range(0, 4).Select(i => new NodeVideowallParameters("g", "w", i % 2, i / 2)
        {
            DisplayWidth = 3840, DisplayHeight = 2160,
        }).UpdateValues().ToArray();

        Assert.Equal((0, 0, 5000, 5000), (cells[0].TopLeftX, cells[0].TopLeftY, cells[0].BottomRightX, cells[0].BottomRightY));
        // cells[3] is column 1, row 1: halves give 5000 to 10000 on both axes.
        Assert.Equal((5000, 5000, 10000, 10000), (cells[3].TopLeftX, cells[3].TopLeftY, cells[3].BottomRightX, cells[3].BottomRightY));
    }
}
