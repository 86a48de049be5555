using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;
using SolbeZo.Data.AST;
using SolbeZo.Stubs.Devices;
using SolbeZo.Tests.Ast;
using SolbeZo.ViewModel;
using CommunityToolkit.Mvvm.Input;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// An AST group's routing preset, from its device page: saved with a name, listed, then recalled
/// on the nodes; recalled on an unreachable receiver, the page's alert says so.
/// </summary>
public class AstPresetJobsTests
{
    [Fact]
    public async Task An_ast_preset_is_saved_from_the_device_page_and_recalled_on_the_nodes()
    {
        using var camera = new AstNode(AstRole.Tx);
        using var screen = new AstNode(AstRole.Rx);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        // The group loads its node rows when it appears, so they are stored first.
        var id = Guid.NewGuid().ToString();
        var nodes = run.Resolve<ICloudTable<Node>>();
        var tx = await nodes.CreateItem(AstRig.Row(id, camera, "Camera"));
        var rx = await nodes.CreateItem(AstRig.Row(id, screen, "Screen"));
        var row = await run.Resolve<ICloudTable<Group>>().CreateItem(new Group("Lab", "") { Id = id });
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        var device = devices.Single(d => d.Id == row.Id);
        // The group's load adds its nodes off the UI thread; its page opens once both are in.
        await AppRun.Until(() => ((SolbeZo.ViewModel.AST.AstMainViewModel)device).Model.Devices.Count == 2);
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        await AppRun.Until(() => device.Sources.Value.Count == 1 && device.Destinations.Value.Count == 1);

        await OnUi(() => device.AddPresetCommand.ExecuteAsync(null));
        await run.UntilPage("AstPreset");
        var preset = (IAddPresetViewModel)run.CurrentPage.BindingContext;
        var editor = (IElementEditor)preset;
        var destinations = ((IPresetViewModel<Preset>)preset).Destinations;
        await AppRun.Until(() => destinations.Count == 1);
        Assert.False(editor.SaveCommand.CanExecute(null));
        await OnUi(async () =>
        {
            ((BasePresetViewModel<Preset>)preset).Name = "Talk";
            destinations[0].Enabled = true;
            await destinations[0].SelectSourceCommand.ExecuteAsync(preset.Sources.Value.Single());
            // The typed name enables Save.
            Assert.True(editor.SaveCommand.CanExecute(null));
            await editor.SaveCommand.ExecuteAsync(null);
        });

        // Back on the device page, its list shows the stored preset; recalling it routes the receiver.
        await AppRun.Until(() => device.Presets.Any(p => p.Name == "Talk"));
        var stored = Assert.Single(await run.Resolve<ICloudTable<Preset>>().GetAllItems().ToListAsync());
        var pair = Assert.Single(await run.Resolve<ICloudTable<NodePresetPair>>().GetAllItems().ToListAsync());
        Assert.Equal((stored.Id, tx.Id, rx.Id, row.Id), (pair.PresetId, pair.SourceId, pair.DestinationId, stored.GroupId));
        await AppRun.Until(() => ((SolbeZo.ViewModel.AST.AstSource)device.Sources.Value.Single()).Model.StreamIp == camera.StreamIp);
        await OnUi(() => device.RecallPresetCommand.ExecuteAsync(device.Presets.Single()));
        Assert.True(await screen.WaitUntilAsync(() => screen.ConnectedTo == camera, TimeSpan.FromSeconds(15)));

        // Recalled on an unreachable receiver, the refusal reaches the user as the page's alert.
        screen.Stop();
        await OnUi(() => device.RecallPresetCommand.ExecuteAsync(device.Presets.Single()));
        await AppRun.Until(() => run.Alerts.Contains("Something went wrong"));
    }
}

/// <summary>
/// Home-screen shortcuts, from the device list menu: presets ordered and enabled by dragging, saved,
/// published alone and in order, and the action chosen on the home screen recalls its preset.
/// </summary>
public class ShortcutJobsTests
{
    [Fact]
    public async Task Presets_ordered_and_enabled_as_shortcuts_are_stored_and_their_action_recalls_the_preset()
    {
        using var switcher = new UdpSwitcher(UdpProfile.BL16X164K, inputs: 16, outputs: 16);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var row = await run.Resolve<ICloudTable<MatrixMixer>>().CreateItem(new MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", (ushort)switcher.Port, 16, 16));
        var presets = run.Resolve<ICloudTable<RoutingPreset>>();
        var lecture = await presets.CreateItem(new RoutingPreset(row.Id) { Name = "Lecture" });
        var concert = await presets.CreateItem(new RoutingPreset(row.Id) { Name = "Concert" });
        await presets.CreateItem(new RoutingPreset(row.Id) { Name = "Idle" });
        await run.Resolve<ICloudTable<InputOutputPair>>().CreateItem(new InputOutputPair(true, 3, 2, concert.Id));
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id && d.Online));

        var list = (AvailableDevicesViewModel)run.CurrentPage.BindingContext;
        await OnUi(() => ((IAsyncRelayCommand)list.MenuItems.Value.Single(m => m.Text == "Shortcuts").Command).ExecuteAsync(null));
        await run.UntilPage("Shortcuts");
        var shortcuts = (ShortcutSettingsViewModel)run.CurrentPage.BindingContext;
        await AppRun.Until(() => shortcuts.GroupedItems[1].Count == 3);
        ShortcutViewModel Item(string name) => shortcuts.GroupedItems.SelectMany(g => g).Single(i => i.PresetTitle == name);
        await OnUi(async () =>
        {
            // Lecture to the shortcuts, then Concert dropped on Lecture takes the first place.
            shortcuts.ItemDraggedCommand.Execute(Item("Lecture"));
            shortcuts.ItemDroppedToGroupCommand.Execute(shortcuts.GroupedItems[0]);
            shortcuts.ItemDraggedCommand.Execute(Item("Concert"));
            shortcuts.ItemDroppedCommand.Execute(Item("Lecture"));
            await shortcuts.SaveCommand.ExecuteAsync(null);
        });

        await run.UntilPage("Devices");
        var stored = (await presets.GetAllItems().ToListAsync()).ToDictionary(p => p.Name, p => p.ShortcutId);
        Assert.Equal((0, 1, -1), (stored["Concert"], stored["Lecture"], stored["Idle"]));
        // The home screen shows the two shortcuts in the page's order; choosing one recalls its preset.
        await AppRun.Until(() => HomeScreen.Published.Select(a => a.Title).SequenceEqual(["Concert", "Lecture"]));
        HomeScreen.Choose(concert.Id);
        Assert.True(await switcher.WaitUntilAsync(() => switcher.InputOf(2) == 3));
    }
}

/// <summary>
/// Displays, from a device's settings: on an AST group, one added on a receiver and switched through
/// the receiver's RS-232 from the displays page, the group's card and the receiver row's menu item,
/// whose text follows the display's power, then removed; on a CEC switcher, the first one added on an
/// output and switched from the output row's menu item and the card.
/// </summary>
public class DisplayJobsTests
{
    [Fact]
    public async Task A_display_is_added_on_a_receiver_toggled_and_removed()
    {
        using var screen = new AstNode(AstRole.Rx);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var id = Guid.NewGuid().ToString();
        var rx = await run.Resolve<ICloudTable<Node>>().CreateItem(AstRig.Row(id, screen, "Screen"));
        await run.Resolve<ICloudTable<Group>>().CreateItem(new Group("Lab", "") { Id = id });
        var devices = run.Resolve<IAvailableDevices>().Devices;
        // The group's load adds its node off the UI thread; its lists are first read once it is in.
        await AppRun.Until(() => devices.Any(d => d.Id == id && ((SolbeZo.ViewModel.AST.AstMainViewModel)d).Model.Devices.Count == 1));
        await AppRun.Until(() => devices.Any(d => d.Id == id && d.Destinations.Value.Count == 1));
        // The group's routing page, and from its toolbar the settings.
        var device = devices.Single(d => d.Id == id);
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        var displays = await run.OpenSettings<DisplaysSettingsViewModel>(device, "Displays", "Displays");

        await OnUi(() => displays.AddDisplayCommand.ExecuteAsync(null));
        await run.UntilPage("AddDisplay");
        var add = (AddOrEditDisplayViewModel)run.CurrentPage.BindingContext;
        await OnUi(() =>
        {
            add.AssignedModel = add.AvailiableModels.Single(m => m.Item == eDisplayModel.LG494KVW);
            add.AssignedReceiver = add.AvailiableReceivers.Single();
            return add.SaveCommand.ExecuteAsync(null);
        });
        await run.UntilPage("Displays");
        var stored = Assert.Single(await run.Resolve<ICloudTable<Display>>().GetAllItems().ToListAsync());
        Assert.Equal((eDisplayModel.LG494KVW, rx.Id), (stored.DeviceModel, stored.ReceiverId));
        await AppRun.Until(() => displays.Displays.Count == 1);
        // The receiver's row on the routing page offers the display's item, named for its power.
        var receiver = device.Destinations.Value.Single();
        Assert.True(device.SupportsDisplays && device.HasDisplays && receiver.HasDisplay);
        var item = Assert.Single(await run.RowMenu(receiver));
        Assert.Equal("Display power on", item.Text);

        await OnUi(() => displays.ToggleDisplayCommand.ExecuteAsync(displays.Displays.Single()));
        Assert.True(await screen.WaitUntilAsync(() => screen.DisplayPower == true));
        await AppRun.Until(() => item.Text == "Display power off");

        // The group's card switches all its displays off, the row's item the receiver's display.
        await OnUi(() => device.SetDisplaysPowerCommand.ExecuteAsync(false));
        Assert.True(await screen.WaitUntilAsync(() => screen.DisplayPower == false));
        await AppRun.Until(() => item.Text == "Display power on");
        await OnUi(() => ((IAsyncRelayCommand)item.Command).ExecuteAsync(item.CommandParameter));
        Assert.True(await screen.WaitUntilAsync(() => screen.DisplayPower == true));
        await AppRun.Until(() => item.Text == "Display power off");

        // Back on the list, which rebuilds the page's rows, and opened again: the row still tells the
        // display is on.
        foreach (var back in new[] { "DeviceSettings", "Device", "Devices" })
        {
            await run.GoBack();
            await run.UntilPage(back);
        }
        await AppRun.Until(() => !ReferenceEquals(device.Destinations.Value.Single(), receiver));
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        item = Assert.Single(await run.RowMenu(device.Destinations.Value.Single()));
        await AppRun.Until(() => item.Text == "Display power off", seconds: 2);
        await OnUi(() => displays.RemoveDisplayCommand.ExecuteAsync(displays.Displays.Single()));
        Assert.Empty(displays.Displays);
        Assert.Empty(await run.Resolve<ICloudTable<Display>>().GetAllItems().ToListAsync());
    }

    [Fact]
    public async Task A_cec_switcher_offers_displays_and_its_display_is_switched_from_the_output_and_the_card()
    {
        using var switcher = new TcpLineSwitcher(inputs: 2, outputs: 2);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var device = await run.StoreSwitcher(new MatrixMixer(eDeviceModels.MatrixMixerBlxHD20CEC, "Stage", "", "127.0.0.1", (ushort)switcher.Port, 2, 2));
        Assert.False(device.HasDisplays);

        // With no display yet, the settings (from the routing page's toolbar) offer Displays: the
        // first one is added on output 2.
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        var displays = await run.OpenSettings<DisplaysSettingsViewModel>(device, "Displays", "Displays");
        Assert.Empty(displays.Displays);
        await OnUi(() => displays.AddDisplayCommand.ExecuteAsync(null));
        await run.UntilPage("AddDisplay");
        var add = (AddOrEditDisplayViewModel)run.CurrentPage.BindingContext;
        await OnUi(() =>
        {
            add.AssignedModel = add.AvailiableModels.Single();
            add.AssignedReceiver = add.AvailiableReceivers.Single(r => r.Item.Number == 2);
            return add.SaveCommand.ExecuteAsync(null);
        });
        await run.UntilPage("Displays");

        await AppRun.Until(() => device.HasDisplays);
        // Only output 2's row offers the display's item; tapped, it switches that display on.
        Assert.True(device.SupportsDisplays);
        Assert.Empty(await run.RowMenu(device.Destinations.Value.Single(d => d.Number == 1)));
        Assert.Empty(await run.RowMenu(device.Destinations.Value.Single(d => d.Number == 1), device.Destinations.Value.Single(d => d.Number == 2)));
        var item = Assert.Single(await run.RowMenu(device.Destinations.Value.Single(d => d.Number == 2)));
        await OnUi(() => ((IAsyncRelayCommand)item.Command).ExecuteAsync(item.CommandParameter));
        Assert.True(await switcher.WaitUntilAsync(() => switcher.DisplayPower.GetValueOrDefault(2)));
        await OnUi(() => device.SetDisplaysPowerCommand.ExecuteAsync(false));
        Assert.True(await switcher.WaitUntilAsync(() => !switcher.DisplayPower[2]));
        Assert.Contains("s cec hdmi out 2 off!", switcher.Received);
    }
}
