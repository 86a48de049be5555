/*
 * Tests the group's node list and its calls that reach every node, against nodes built by AstRig.
 * The first test changes Node rows in the table and calls UpdateModelAsync after each change. The
 * list must follow: a new row connects a new controller, an edit keeps the same controller, and a
 * deleted row logs its node out. Other tests cancel an add while it connects, restart and name
 * every node, check the defaults of a new node, and find the group and display types through their
 * model attributes.
 */
using SolbeZo.Data.AST;
using SolbeZo.Abstractions;
using SolbeZo.Devices.AST;
using SolbeZo.Devices.Displays;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// The group's node list follows its stored rows; restart and show-name reach every node.
/// </summary>
public class GroupOfNodesTests
{
    [Fact]
    public async Task Nodes_are_added_edited_and_removed_as_their_rows_are()
    {
        await using var rig = await AstRig.StartAsync();
        var tx = rig.Node(AstRole.Tx);
        var rx = rig.Node(AstRole.Rx);
        var (group, data) = await rig.GroupAsync((tx, "Camera"), (rx, "Lobby"));
        var encoder = Assert.Single(group.Sources);
        var decoder = Assert.Single(group.Destinations);
        Assert.Equal(("Camera", "Lobby"), (encoder.Name, decoder.Name));
        Assert.True(group.Online);
        var rows = rig.Table<Node>();

        // Add: a new row becomes a new, connected node.
        var added = rig.Node(AstRole.Rx);
        var addedRow = await rows.CreateItem(AstRig.Row(data.Id, added, "Stage"));
        // The group reads its rows again only when UpdateModelAsync is called; creating the row
        // alone adds no device.
        await group.UpdateModelAsync(data);
        var stage = group.Devices.Single(d => d.Id == addedRow.Id);
        Assert.True(stage.Online);
        Assert.Equal(2, group.Destinations.Count());

        // Edit: name and order change on the same controller, which stays connected.
        addedRow.Name = "Stage left";
        addedRow.Number = 5;
        await rows.UpdateItem(addedRow);
        await group.UpdateModelAsync(data);
        Assert.Same(stage, group.Devices.Single(d => d.Id == addedRow.Id));
        Assert.Equal(("Stage left", 5), (stage.Name, stage.Number));
        // A single login shows that renaming and renumbering did not reconnect the controller.
        Assert.Single(added.Received, c => c == "login root");

        // Edit: a new address moves the controller to the other node; the row follows.
        var moved = rig.Node(AstRole.Rx);
        Assert.True(await stage.UpdateController(moved.Address.ToString(), (ushort)moved.Port, "root", ""));
        // After moving, the controller drops its connection to the first node, which is waited for
        // here.
        Assert.True(await added.WaitUntilAsync(() => added.OpenConnections == 0));
        addedRow.Port = (ushort)moved.Port;
        await rows.UpdateItem(addedRow);
        await group.UpdateModelAsync(data);
        Assert.Same(stage, group.Devices.Single(d => d.Id == addedRow.Id));
        // Moving changed a controller's address rather than adding one, so the group still has
        // three devices.
        Assert.Equal(3, group.Devices.Count);

        // Remove: the row goes, the node is logged out and leaves the group.
        await rows.DeleteItem(addedRow);
        await group.UpdateModelAsync(data);
        Assert.DoesNotContain(stage, group.Devices);
        Assert.False(stage.Enabled || stage.Online);
        Assert.Contains("exit", moved.Received);
        Assert.Equal(2, group.Devices.Count);
    }

    [Fact]
    public async Task A_node_added_by_address_with_a_call_cancelled_while_it_connects_leaves_the_group()
    {
        await using var rig = await AstRig.StartAsync();
        var (group, _) = await rig.GroupAsync();
        var rx = rig.Node(AstRole.Rx);
        using var stop = new CancellationTokenSource();
        // Cancels the token as soon as the device enters the list, so the cancel lands while the
        // node is still connecting.
        group.Devices.CollectionChanged += (_, e) => { if (e.NewItems is not null) stop.Cancel(); };

        // A cancelled add returns null, removes the device it had added and closes its connection.
        Assert.Null(await group.AddNodeByIp(rx.Address, stop.Token, rig.Table<Node>(), (ushort)rx.Port));

        Assert.Empty(group.Devices);
        Assert.True(await rx.WaitUntilAsync(() => rx.OpenConnections == 0), "the node was left connected");
    }

    [Fact]
    public async Task Restart_all_reboots_every_node_and_they_come_back()
    {
        await using var rig = await AstRig.StartAsync();
        var nodes = new[] { rig.Node(AstRole.Tx), rig.Node(AstRole.Rx), rig.Node(AstRole.Rx) };
        var (group, _) = await rig.GroupAsync(nodes.Select((n, i) => (n, $"Node {i}")).ToArray());

        await Task.WhenAll(group.Devices.Select(d => d.Restart()));

        Assert.All(nodes, n => Assert.Equal(1, n.Reboots));
        // Rebooted nodes go offline and reconnect by themselves, so this waits up to 12 seconds.
        Assert.True(await nodes[0].WaitUntilAsync(() => group.Devices.All(d => d.Online), TimeSpan.FromSeconds(12)), "not every node came back");
    }

    [Fact]
    public async Task Show_all_names_puts_each_node_name_on_its_own_screen()
    {
        await using var rig = await AstRig.StartAsync();
        var tx = rig.Node(AstRole.Tx);
        var rx = rig.Node(AstRole.Rx);
        var (group, _) = await rig.GroupAsync((tx, "Camera"), (rx, "Lobby"));

        await Task.WhenAll(group.Devices.Select(d => d.ShowDeviceName()));

        Assert.Equal("Camera", Assert.Single(tx.OsdMessages).Text);
        Assert.Equal("Lobby", Assert.Single(rx.OsdMessages).Text);
    }

    [Fact]
    public async Task A_new_node_starts_from_the_group_model_defaults()
    {
        await using var rig = await AstRig.StartAsync();
        var (group, data) = await rig.GroupAsync();

        // GetNewNode adds the blank node to Devices straight away, as the last assert shows.
        var node = group.GetNewNode();

        Assert.Equal(eDeviceModels.AST, group.Model);
        Assert.Equal(("", (ushort)24, "root", ""), (node.Hostname, node.Port, node.Username, node.Password));
        Assert.Equal((data.Id, 0), (node.GroupId, node.Number));
        Assert.Same(node, Assert.Single(group.Devices));
    }

    [Fact]
    public void A_stored_group_is_driven_by_GroupOfNodes_and_its_LG_displays_by_LG494KVW()
    {
        var app = typeof(GroupOfNodes).Assembly;
        // A fresh Group's DeviceModel is the model whose attributes select the group and display
        // types below.
        var model = new Group().DeviceModel;

        Assert.Equal(typeof(GroupOfNodes), SupportedAttributeExtensions.FindType<SupportedDeviceAttribute, eDeviceModels>(app, model));
        Assert.Contains(typeof(GroupOfNodes), SupportedAttributeExtensions.FindTypes<IGroupOfNodes, SupportedDeviceAttribute, eDeviceModels>(app));
        // LG494KVW is the only display model this group model supports.
        Assert.Equal(new[] { eDisplayModel.LG494KVW }, model.SupportedDisplays());
        Assert.Equal(typeof(LG494KVW), SupportedAttributeExtensions.FindType<SupportedDisplaysAttribute, eDisplayModel>(app, eDisplayModel.LG494KVW));
    }
}
