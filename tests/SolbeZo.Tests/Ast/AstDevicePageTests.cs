using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.AST;
using SolbeZo.ViewModel.AST.Settings;
using SolbeZo.ViewModel.AST.Settings.Manage;
using SolbeZo.ViewModel.VideoWall;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// An AST group from the start: its routing page and State tab, its video wall and its nodes'
/// settings, against the node stand-ins.
/// </summary>
public class AstDevicePageTests
{
    [Fact]
    public async Task A_route_to_an_unreachable_receiver_is_not_shown_as_done_and_each_receiver_has_one_source()
    {
        using var camera = new AstNode(AstRole.Tx);
        using var slides = new AstNode(AstRole.Tx);
        using var screen = new AstNode(AstRole.Rx);
        await using var run = await AppRun.StartAsync(true);
        var device = await DevicePage(run, await Listed(run, (camera, "Camera"), (slides, "Slides"), (screen, "Screen")));
        ISource Source(string name) => device.Sources.Value.Single(s => s.Name == name);
        var dest = device.Destinations.Value.OfType<AstDest>().Single();

        await OnUi(() => dest.RouteCommand.ExecuteAsync(Source("Camera")));
        Assert.True(await screen.WaitUntilAsync(() => screen.ConnectedTo == camera));
        // The receiver's poll reads its source back; the State tab lists the receiver under it.
        await AppRun.Until(() => Source("Camera").CurrentDestinations.Contains(dest));

        // Routed again by selecting source and destination, it is listed under its new source alone.
        await OnUi(async () =>
        {
            await device.SelectSourceCommand.ExecuteAsync(Source("Slides"));
            await device.SelectDestinationCommand.ExecuteAsync(dest);
            await device.ApplyRoutingCommand.ExecuteAsync(null);
        });
        Assert.Same(slides, screen.ConnectedTo);
        Assert.False(dest.Selected);
        await AppRun.Until(() => Source("Slides").CurrentDestinations.Contains(dest));
        Assert.Empty(Source("Camera").CurrentDestinations);

        // Selected, then unreachable: the receiver refuses the route from Apply and from its row,
        // keeps its source and the row says so.
        await OnUi(async () =>
        {
            await device.SelectSourceCommand.ExecuteAsync(Source("Camera"));
            await device.SelectDestinationCommand.ExecuteAsync(dest);
        });
        screen.Stop();
        await OnUi(() => device.ApplyRoutingCommand.ExecuteAsync(null));
        Assert.Equal("Sorry, something went wrong: Screen did not take the route", dest.Message);
        await OnUi(() => dest.RouteCommand.ExecuteAsync(Source("Camera")));
        Assert.Same(Source("Slides"), dest.CurrentSource);
    }

    [Fact]
    public async Task A_two_by_two_wall_built_in_the_settings_shows_its_source_on_the_routing_page()
    {
        using var camera = new AstNode(AstRole.Tx);
        var cells = Enumerable.Range(0, 4).Select(_ => new AstNode(AstRole.Rx)).ToArray();
        try
        {
            await using var run = await AppRun.StartAsync(true);
            var device = await DevicePage(run, await Listed(run, new[] { (camera, "Camera") }.Concat(cells.Select((c, i) => (c, $"Cell {i}"))).ToArray()));

            var (walls, editor) = await BuildWall(run, device);
            var stored = Assert.Single(await run.Resolve<ICloudTable<Videowall>>().GetAllItems().ToListAsync());
            Assert.Equal(("Wall", 2, 2, device.Id), (stored.Name, stored.HorCount, stored.VertCount, stored.GroupId));
            Assert.Equal(4, await run.Resolve<ICloudTable<NodeVideowallParameters>>().GetItems(p => p.VideowallId == stored.Id).CountAsync());
            // Opened again from the walls page, the editor is titled for editing the wall.
            await AppRun.Until(() => walls.Videowalls.Count == 1);
            await OnUi(() => walls.EditVideowallCommand.ExecuteAsync(walls.Videowalls.Single()));
            await run.UntilPage("AstVideowallNodeSettings");
            var edit = (AstEditVideowallPopupViewModel)run.CurrentPage.BindingContext;
            Assert.Equal("Edit Wall videowall", edit.WindowTitle);
            await OnUi(() => edit.CancelCommand.ExecuteAsync(null));
            await run.UntilPage("AstVideowallSettings");

            // Back to the routing page, where the wall is listed with the receivers.
            await OnUi(() => walls.VideowallSettingsNextCommand.ExecuteAsync(null));
            await run.UntilPage("Device");
            var wall = device.Destinations.Value.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>().Single();
            var source = device.Sources.Value.Single();
            await OnUi(() => wall.RouteCommand.ExecuteAsync(source));

            int[] at = { 0, 5000, 10000 };
            for (int i = 0; i < 4; i++)
            {
                var (x, y) = (i % 2, i / 2);
                var shift = i == 3 ? 10 : 0;
                Assert.Equal((at[x] + shift, at[y], Math.Min(at[x + 1] + shift, 10000), at[y + 1]), cells[i].VideoWall);
                Assert.Same(camera, cells[i].ConnectedTo);
            }
            Assert.Equal(new[] { 0, 0, 0, 3 }, cells.Select(c => c.VideoWallRotation));
            // The receivers' poll reads the source back: the wall shows it, the State tab lists the
            // wall alone under it, and the closed editor no longer follows the receivers.
            await AppRun.Until(() => wall.CurrentSourceName == "Camera");
            Assert.Same(wall, Assert.Single(source.CurrentDestinations));
            Assert.Null(editor.CurrentSource);
        }
        finally
        {
            foreach (var c in cells) c.Dispose();
        }
    }

    [Fact]
    public async Task Going_back_to_the_list_keeps_the_receivers_and_the_walls_sources_on_the_page_and_the_presets_page()
    {
        using var camera = new AstNode(AstRole.Tx);
        using var screen = new AstNode(AstRole.Rx);
        var cells = Enumerable.Range(0, 4).Select(_ => new AstNode(AstRole.Rx)).ToArray();
        try
        {
            await using var run = await AppRun.StartAsync(true);
            var device = await DevicePage(run, await Listed(run, new[] { (camera, "Camera"), (screen, "Screen") }.Concat(cells.Select((c, i) => (c, $"Cell {i}"))).ToArray()));
            await BuildWall(run, device);
            await run.GoBack();
            await run.UntilPage("DeviceSettings");
            await run.GoBack();
            await run.UntilPage("Device");
            IDestination Shown(string name) => device.Destinations.Value.Single(d => d.Name == name);
            var source = device.Sources.Value.Single();
            await OnUi(() => Shown("Wall").RouteCommand.ExecuteAsync(source));
            await OnUi(() => Shown("Screen").RouteCommand.ExecuteAsync(source));
            Assert.True(await screen.WaitUntilAsync(() => screen.ConnectedTo == camera));
            // The receivers' poll reads the routes back.
            bool Lists() => source.CurrentDestinations.Select(d => d.Name).Order().SequenceEqual(new[] { "Screen", "Wall" });
            await AppRun.Until(() => Lists() && Shown("Wall").CurrentSourceName == "Camera");

            // The list re-applies the group, with new view models for its page; opened again, the
            // page shows the receiver's and the wall's source at once.
            var wall = Shown("Wall");
            await run.GoBack();
            await run.UntilPage("Devices");
            await AppRun.Until(() => !ReferenceEquals(Shown("Wall"), wall));
            await DevicePage(run, device);
            async Task ShowsTheRoutes()
            {
                source = device.Sources.Value.Single();
                await AppRun.Until(() => Lists() && Shown("Wall").CurrentSourceName == "Camera" && Shown("Screen").CurrentSourceName == "Camera", seconds: 2);
            }
            await ShowsTheRoutes();

            // The Presets page starts from them.
            await OnUi(() => device.AddPresetCommand.ExecuteAsync(null));
            await run.UntilPage("AstPreset");
            var preset = (IPresetViewModel<Preset>)run.CurrentPage.BindingContext;
            await AppRun.Until(() => preset.Destinations.Count == 6);
            Assert.Equal(new[] { ("Screen", true, "Camera"), ("Wall", true, "Camera") },
                preset.Destinations.Where(d => d.Name is "Screen" or "Wall").Select(d => (Name: d.Name, d.Enabled, d.SelectedSource?.Name)).OrderBy(d => d.Name));
            await run.GoBack();
            await run.UntilPage("Device");

            // So it does after the group's General settings are saved (the licence server refuses them).
            var general = await run.OpenSettings<GroupSettingsPageViewModel>(device, "Group", "AstGroupSettings");
            wall = Shown("Wall");
            await OnUi(() => { general.SerialNumber = "SN-1"; return general.SaveCommand.ExecuteAsync(null); });
            Assert.Contains("Group is not authorized", run.Alerts);
            await AppRun.Until(() => !ReferenceEquals(Shown("Wall"), wall));
            await run.GoBack();
            await run.UntilPage("DeviceSettings");
            await run.GoBack();
            await run.UntilPage("Device");
            await ShowsTheRoutes();
        }
        finally
        {
            foreach (var c in cells) c.Dispose();
        }
    }

    [Fact]
    public async Task Selecting_a_wall_clears_a_selected_wall_that_shares_a_receiver_with_it()
    {
        var cells = Enumerable.Range(0, 3).Select(_ => new AstNode(AstRole.Rx)).ToArray();
        try
        {
            await using var run = await AppRun.StartAsync(true);
            var device = await DevicePage(run, await Listed(run, cells.Select((c, i) => (c, $"Cell {i}")).ToArray()));
            // Two walls of two receivers side by side, as the walls page stores them: both hold "Cell 1".
            await StoreWall(run, device, "Left", 2, 1, first: 0);
            await StoreWall(run, device, "Right", 2, 1, first: 1);
            var walls = device.Destinations.Value.OfType<SimpleVideowallViewModel<Videowall, NodeVideowallParameters>>();
            await AppRun.Until(() => walls.Count() == 2 && walls.All(w => w.DestinationParameters.Count == 2));
            var (left, right) = (walls.Single(w => w.Name == "Left"), walls.Single(w => w.Name == "Right"));
            await OnUi(async () =>
            {
                await device.SelectDestinationCommand.ExecuteAsync(left);
                await device.SelectDestinationCommand.ExecuteAsync(right);
            });
            Assert.Equal((false, true), (left.Selected, right.Selected));
        }
        finally
        {
            foreach (var c in cells) c.Dispose();
        }
    }

    [Fact]
    public async Task Cancel_pressed_while_a_wall_is_saved_returns_to_the_walls_page()
    {
        var cells = Enumerable.Range(0, 4).Select(_ => new AstNode(AstRole.Rx)).ToArray();
        try
        {
            await using var run = await AppRun.StartAsync(true);
            var device = await DevicePage(run, await Listed(run, cells.Select((c, i) => (c, $"Cell {i}")).ToArray()));
            // A 2x2 wall as the walls page stores it, opened again from that page.
            await StoreWall(run, device, "Wall", 2, 2);
            var walls = await run.OpenSettings<GroupsSettingsViewModel>(device, "Video walls", "AstVideowallSettings");
            await AppRun.Until(() => walls.Videowalls.Count == 1);
            await OnUi(() => walls.EditVideowallCommand.ExecuteAsync(walls.Videowalls.Single()));
            await run.UntilPage("AstVideowallNodeSettings");
            var edit = (AstEditVideowallPopupViewModel)run.CurrentPage.BindingContext;
            await AppRun.Until(() => edit.Endpoints.Count == 4 && !edit.IsUpdating);
            // Cancel, enabled on the page, is pressed while the wall's screens are being written.
            run.Resolve<ICloudTable<NodeVideowallParameters>>().ItemUpdated += _ => edit.CancelCommand.Execute(null);
            await OnUi(() => edit.SaveCommand.ExecuteAsync(null));
            await run.UntilPage("AstVideowallSettings");
            Assert.False(edit.IsBusy);
        }
        finally
        {
            foreach (var c in cells) c.Dispose();
        }
    }

    [Fact]
    public async Task A_node_edit_refused_by_the_node_and_cancelled_leaves_the_node_as_stored()
    {
        using var screen = new AstNode(AstRole.Rx);
        await using var run = await AppRun.StartAsync(true);
        var device = await Listed(run, (screen, "Screen"));
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).OpenSettingsCommand.ExecuteAsync(device));
        await run.UntilPage("DeviceSettings");
        var settings = (DeviceSettingsViewModel)run.CurrentPage.BindingContext;
        await OnUi(() => settings.OpenSettingsPageCommand.ExecuteAsync(settings.Settings.Single(x => x.Title == "Devices")));
        await run.UntilPage("AstNodesSettings");
        var nodes = (NodeSettingsViewModel)run.CurrentPage.BindingContext;
        var node = Assert.Single(nodes.Nodes);

        await OnUi(() => nodes.EditNodeCommand.ExecuteAsync(node));
        await run.UntilPage("AstNodePopupSettings");
        var popup = (NodeSettingsPopupViewModel)run.CurrentPage.BindingContext;
        popup.Username = "admin";
        await OnUi(() => popup.SaveCommand.ExecuteAsync(null));
        Assert.StartsWith("Can't reach", popup.Message);
        Assert.True(screen.FailedLogins >= 1);
        await OnUi(() => popup.CancelCommand.ExecuteAsync(null));

        await run.UntilPage("AstNodesSettings");
        var row = Assert.Single(await run.Resolve<ICloudTable<Node>>().GetAllItems().ToListAsync());
        Assert.Equal(("root", "Screen"), (row.Username, row.Name));
        Assert.Equal((row.Username, row.Name, true), (node.Username, node.Name, node.Online));
    }

    /// <summary>
    /// A 2x2 wall named "Wall" of the receivers "Cell 0" to "Cell 3", the last turned and shifted,
    /// built from the device settings' Video walls page: that page and the closed editor.
    /// </summary>
    private static async Task<(GroupsSettingsViewModel Walls, AstEditVideowallPopupViewModel Editor)> BuildWall(AppRun run, IMainViewModel device)
    {
        var walls = await run.OpenSettings<GroupsSettingsViewModel>(device, "Video walls", "AstVideowallSettings");
        await OnUi(() => walls.AddVideowallCommand.ExecuteAsync(null));
        await run.UntilPage("AstVideowallNodeSettings");
        var editor = (AstEditVideowallPopupViewModel)run.CurrentPage.BindingContext;
        await OnUi(() => { (editor.Name, editor.HorCount) = ("Wall", 2); return Task.CompletedTask; });
        await AppRun.Until(() => editor.Endpoints.Count == 2);
        await OnUi(() => { editor.VertCount = 2; return Task.CompletedTask; });
        await AppRun.Until(() => editor.Endpoints.Count == 4);
        foreach (var cell in editor.Endpoints.ToArray())
        {
            var i = cell.PositionY * 2 + cell.PositionX;
            await OnUi(() => editor.OpenEndpointCommand.ExecuteAsync(new Button { BindingContext = cell }));
            await run.UntilPage("AstVideowallEndpointSettings");
            var endpoint = (EditVideowallEndpointViewModel)run.CurrentPage.BindingContext;
            await OnUi(() =>
            {
                endpoint.AssignedNode = endpoint.AvailableNodes.Single(n => n.Name == $"Cell {i}");
                if (i == 3)
                    (endpoint.RotationMode, endpoint.OffsetX) = (eVideowallRotationModes.ang_180, 10);
                return endpoint.SaveCommand.ExecuteAsync(null);
            });
            await run.UntilPage("AstVideowallNodeSettings");
            Assert.Equal($"Cell {i}", cell.Name);
        }
        await OnUi(() => editor.SaveCommand.ExecuteAsync(null));
        await run.UntilPage("AstVideowallSettings");
        return (walls, editor);
    }

    /// <summary>
    /// A wall of the group as the walls page stores it: its screens "Cell {first}" on, row by row.
    /// </summary>
    private static async Task StoreWall(AppRun run, IMainViewModel device, string name, int columns, int rows, int first = 0)
    {
        // The screens' ids are read on the UI thread, before the stored wall joins the destinations there.
        var screens = await OnUi(() => Task.FromResult(Enumerable.Range(first, columns * rows)
            .Select(i => device.Destinations.Value.Single(d => d.Name == $"Cell {i}").Id).ToArray()));
        var wall = await run.Resolve<ICloudTable<Videowall>>().CreateItem(new Videowall { Id = Guid.NewGuid().ToString(), GroupId = device.Id, Name = name, HorCount = columns, VertCount = rows });
        for (int i = 0; i < columns * rows; i++)
            await run.Resolve<ICloudTable<NodeVideowallParameters>>().CreateItem(new NodeVideowallParameters(device.Id, wall.Id, i % columns, i / columns)
            {
                Id = Guid.NewGuid().ToString(), DestinationId = screens[i],
            });
    }

    /// <summary>
    /// Stores the group's node rows and the group: its entry in the device list once every node is
    /// listed and the transmitters' streams are known.
    /// </summary>
    private static async Task<IMainViewModel> Listed(AppRun run, params (AstNode Node, string Name)[] members)
    {
        await run.UntilPage("Devices");
        var id = Guid.NewGuid().ToString();
        foreach (var (node, name) in members)
            await run.Resolve<ICloudTable<Node>>().CreateItem(AstRig.Row(id, node, name));
        await run.Resolve<ICloudTable<Group>>().CreateItem(new Group("Lab", "") { Id = id });
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == id));
        var device = devices.Single(d => d.Id == id);
        // The group's load adds its nodes off the UI thread; its lists are first read once all are in.
        await AppRun.Until(() => ((AstMainViewModel)device).Model.Devices.Count == members.Length);
        var streams = members.Where(m => m.Node.Role == AstRole.Tx).Select(m => m.Node.StreamIp).ToArray();
        await AppRun.Until(() => device.Sources.Value.Count + device.Destinations.Value.Count == members.Length
            && streams.All(ip => device.Sources.Value.OfType<AstSource>().Any(s => s.Model.StreamIp == ip)));
        return device;
    }

    /// <summary>The group selected in the device list: its routing page.</summary>
    private static async Task<IMainViewModel> DevicePage(AppRun run, IMainViewModel device)
    {
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        return device;
    }
}
