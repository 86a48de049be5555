/*
 * Drives a two-device video-wall cascade through the app's view models. The effects are checked on
 * each VideoWallListener and in the ICloudTable stores. The first test builds the cascade through
 * the connection page. Every other test starts from CascadeRig, which writes the cascade's rows
 * straight to the store, waits for its card to come online, and offers helpers that act as the
 * pages do. UI work runs through OnUi and waits on the app through AppRun.Until, while waits on
 * devices use each listener's WaitUntilAsync. OpenDevicePage expects eight connector rows plus one
 * row for each wall StoreWall has counted.
 */
using CommunityToolkit.Mvvm.Input;
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.VideoWall;
using SolbeZo.ViewModel.VideoWall.Settings;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// A video-wall cascade of two devices, each on its own listener, from the start: added from the
/// device list, then routed, its presets, sync, edge, mirror, rotation and walls, each through the
/// app's pages, asserted on the listeners and the store.
/// </summary>
public sealed class VideoWallJobsTests
{
    [Fact]
    public async Task A_cascade_added_from_the_device_list_is_stored_and_comes_online()
    {
        // Both listeners are created before the app, so their ports can be entered into the device
        // rows below.
        using var first = new VideoWallListener();
        using var second = new VideoWallListener();
        await using var run = await AppRun.StartAsync(true);
        var vm = await run.AddDevice<Connection>(eDeviceModels.BL4X4VW224K, "VwConnection");
        // The serial number field must first become required before the fields are filled.
        await AppRun.Until(() => vm.SerialNumberIsRequired);
        await OnUi(async () =>
        {
            vm.Name = "Lobby";
            vm.SerialNumber = "BL00000000";
            // Devices[0] exists from the start. The second device row exists only after
            // AddDeviceCommand runs.
            vm.Devices[0].Hostname = "127.0.0.1";
            vm.Devices[0].Port = (ushort)first.Port;
            vm.AddDeviceCommand.Execute(null);
            vm.Devices[1].Hostname = " ";
            Assert.False(vm.SaveCommand.CanExecute(null));
            vm.Devices[1].Hostname = "127.0.0.1";
            vm.Devices[1].Port = (ushort)second.Port;
            await vm.SaveCommand.ExecuteAsync(null);
        });

        // The licence server refuses the key: the alert shows and the cascade is kept.
        Assert.Contains("Serial number is not authorized", run.Alerts);
        // Exactly one VwCascade is stored, named Lobby and with Authorized false.
        var cascade = Assert.Single(await run.Resolve<ICloudTable<VwCascade>>().GetAllItems().ToListAsync());
        Assert.Equal(("Lobby", false), (cascade.Name, cascade.Authorized));
        // The store must hold two VwDevice rows under the cascade and 16 VwConnector rows in all,
        // eight per device.
        Assert.Equal(2, (await run.Resolve<ICloudTable<VwDevice>>().GetItems(d => d.CascadeId == cascade.Id).ToListAsync()).Count);
        Assert.Equal(16, (await run.Resolve<ICloudTable<VwConnector>>().GetAllItems().ToListAsync()).Count);
        var devices = run.Resolve<IAvailableDevices>().Devices;
        // The cascade's entry in IAvailableDevices must come online.
        await AppRun.Until(() => devices.Any(d => d.Id == cascade.Id && d.Online));
        // first.WaitUntilAsync only supplies the wait here. Its condition reads both listeners, so
        // each device must have received a poll within 15 seconds.
        Assert.True(await first.WaitUntilAsync(() => first.Received.Contains("poll") && second.Received.Contains("poll"), TimeSpan.FromSeconds(15)));
    }

    [Fact]
    public async Task The_cascades_page_routes_an_input_to_one_output_to_several_and_to_a_whole_wall()
    {
        await using var rig = await CascadeRig.StartAsync();
        // OpenDevicePage returns once the card lists 8 sources and 10 destinations: 8 outputs plus
        // the two 2x2 walls stored by StartAsync.
        var card = await rig.OpenDevicePage();

        // Input and Output index devices from 0 and connectors from 1. Listeners share that device
        // index, so Listeners[0] must show output 3 on input 2.
        await rig.Route(rig.Input(0, 2), rig.Output(0, 3).Id);
        Assert.True(await rig.Listeners[0].WaitUntilAsync(() => rig.Listeners[0].Routes.GetValueOrDefault(3) == 2));
        // One input of device 2 is sent to an output on each device: output 1 of device 1 and
        // output 4 of device 2 must both take input 1.
        await rig.Route(rig.Input(1, 1), rig.Output(0, 1).Id, rig.Output(1, 4).Id);
        // The condition reads both listeners, even though the wait is called on Listeners[0].
        Assert.True(await rig.Listeners[0].WaitUntilAsync(() => rig.Listeners[0].Routes.GetValueOrDefault(1) == 1 && rig.Listeners[1].Routes.GetValueOrDefault(4) == 1));

        // A whole wall is routed with sync on: the device takes the source on every output, in its place.
        await rig.SyncOn();
        // rig.Wall returns the id of the destination row named "Device 2 2x2", the wall StartAsync
        // stored on the second device alone.
        await rig.Route(rig.Input(1, 3), rig.Wall("Device 2 2x2"));
        var second = rig.Listeners[1];
        // Device 2 must take the 2x2 place, with all four of its outputs on input 3. Device 1 must
        // stay at place 0.
        Assert.True(await second.WaitUntilAsync(() => second.Place == (int)eVwMode._2x2 && second.Routes.Count == 4 && second.Routes.Values.All(i => i == 3)));
        Assert.Equal(0, rig.Listeners[0].Place);
        // The device's poll reads the wall back: its row shows the source.
        var wall = card.Destinations.Value.Single(d => d.Name == "Device 2 2x2");
        await AppRun.Until(() => wall.CurrentSourceName == rig.Input(1, 3).Name);

        // One of its outputs routed alone takes the device out of the wall.
        await rig.Route(rig.Input(1, 2), rig.Output(1, 4).Id);
        // Device 2 must leave the wall (place 0) with output 4 on input 2.
        Assert.True(await second.WaitUntilAsync(() => second.Place == 0 && second.Routes[4] == 2));
        // The row must show the text "Not in videowall mode".
        await AppRun.Until(() => wall.CurrentSourceName == "Not in videowall mode");
        // Its outputs now show two sources: the wall is no longer listed under the one it had.
        await AppRun.Until(() => wall.CurrentSource is null);
        // Input 3's row must no longer list the wall among its current destinations.
        Assert.DoesNotContain(wall, card.Sources.Value.Single(s => s.Id == rig.Input(1, 3).Id).CurrentDestinations);
    }

    [Fact]
    public async Task Each_output_shows_its_own_devices_route_after_polls_on_reopening_and_in_a_new_preset()
    {
        await using var rig = await CascadeRig.StartAsync();
        var card = await rig.OpenDevicePage();
        var (first, second) = (rig.Listeners[0], rig.Listeners[1]);
        // Exactly one DestinationConnectorViewModel<VwConnector> row may have a source: device 2's
        // output 1, showing device 2's input 3. OfType ignores rows of any other type.
        void ShowsOwnRoutes()
        {
            var shown = Assert.Single(card.Destinations.Value.OfType<DestinationConnectorViewModel<VwConnector>>().Where(d => d.CurrentSource is not null));
            Assert.Equal((rig.Output(1, 1).Id, rig.Input(1, 3).Id), (shown.Id, shown.CurrentSource!.Id));
        }
        await rig.Route(rig.Input(1, 3), rig.Output(1, 1).Id);
        Assert.True(await second.WaitUntilAsync(() => second.Routes.GetValueOrDefault(1) == 3));
        // Device 1 must have received no route at all.
        Assert.Empty(first.Routes);
        ShowsOwnRoutes();

        // Two more polls of each device are read back.
        int Polls(VideoWallListener l) => l.Received.Count(r => r == "poll");
        // Each target is the current poll count plus two. For example, 5 polls so far means
        // waiting until 7, so each device must be polled twice more.
        var (firstPolls, secondPolls) = (Polls(first) + 2, Polls(second) + 2);
        Assert.True(await first.WaitUntilAsync(() => Polls(first) >= firstPolls && Polls(second) >= secondPolls));
        // FlushAsync runs the UI updates queued by those polls before the rows are checked.
        await Ui.FlushAsync();
        ShowsOwnRoutes();

        // With the second device no longer answering, back to the device list and the page opened
        // again: its rows are made again from what the devices last reported.
        second.Stop();
        await rig.Run.GoBack();
        await rig.Run.UntilPage("Devices");
        await rig.OpenDevicePage();
        ShowsOwnRoutes();

        // A preset saved from the page holds that route alone.
        await OnUi(() => card.AddPresetCommand.ExecuteAsync(null));
        await rig.Run.UntilPage("VwPreset");
        var preset = (BasePresetViewModel<VwRoutingPreset>)rig.Run.CurrentPage.BindingContext;
        // The new preset lists 10 destinations: 8 outputs and the two 2x2 walls.
        await AppRun.Until(() => ((IPresetViewModel<VwRoutingPreset>)preset).Destinations.Count == 10);
        await OnUi(() =>
        {
            preset.Name = "Now";
            // SaveCommand is reached through the IElementEditor interface.
            return ((IElementEditor)preset).SaveCommand.ExecuteAsync(null);
        });
        // The stored preset holds one pair, the route shown on the page: device 2's input 3 to its
        // output 1.
        var pair = Assert.Single(await rig.Run.Resolve<ICloudTable<VwConnectorPresetPair>>().GetAllItems().ToListAsync());
        Assert.Equal((rig.Input(1, 3).Id, rig.Output(1, 1).Id), (pair.SourceId, pair.DestinationId));
    }

    [Fact]
    public async Task Selecting_a_wall_clears_its_devices_outputs_and_selecting_one_of_them_clears_the_wall()
    {
        await using var rig = await CascadeRig.StartAsync();
        var card = await rig.OpenDevicePage();
        IDestination Row(string id) => card.Destinations.Value.Single(d => d.Id == id);
        // wall is device 1's 2x2 wall, own is an output of device 1 and other is an output of
        // device 2.
        var (wall, own, other) = (Row(rig.Wall("Device 1 2x2")), Row(rig.Output(0, 2).Id), Row(rig.Output(1, 2).Id));
        await OnUi(async () =>
        {
            await card.SelectDestinationCommand.ExecuteAsync(own);
            await card.SelectDestinationCommand.ExecuteAsync(other);
            await card.SelectDestinationCommand.ExecuteAsync(wall);
            // Selecting device 1's wall deselects own, which is on that device, and keeps other,
            // which is on device 2.
            Assert.Equal((false, true, true), (own.Selected, other.Selected, wall.Selected));
            await card.SelectDestinationCommand.ExecuteAsync(own);
            // Selecting own again deselects the wall, and other stays selected.
            Assert.Equal((true, true, false), (own.Selected, other.Selected, wall.Selected));
        });
    }

    [Fact]
    public async Task Selecting_a_wall_clears_a_selected_wall_that_shares_a_device_with_it()
    {
        await using var rig = await CascadeRig.StartAsync();
        // StoreStage adds a third wall, so OpenDevicePage now waits for 11 destinations.
        await rig.StoreStage();
        var card = await rig.OpenDevicePage();
        IDestination Row(string name) => card.Destinations.Value.Single(d => d.Name == name);
        await OnUi(async () =>
        {
            await card.SelectDestinationCommand.ExecuteAsync(Row("Device 1 2x2"));
            // Stage covers device 1, as Device 1 2x2 does, so selecting Stage must deselect the
            // other wall.
            await card.SelectDestinationCommand.ExecuteAsync(Row("Stage"));
        });
        Assert.Equal((false, true), (Row("Device 1 2x2").Selected, Row("Stage").Selected));
    }

    [Fact]
    public async Task On_a_new_preset_a_wall_and_its_devices_outputs_switch_each_other_off()
    {
        await using var rig = await CascadeRig.StartAsync();
        await rig.StoreStage();
        var card = await rig.OpenDevicePage();
        await OnUi(() => card.AddPresetCommand.ExecuteAsync(null));
        await rig.Run.UntilPage("VwPreset");
        var destinations = ((IPresetViewModel<VwRoutingPreset>)rig.Run.CurrentPage.BindingContext).Destinations;
        // 11 destinations: 8 outputs and three walls, including Stage.
        await AppRun.Until(() => destinations.Count == 11);
        var (stage, output) = (destinations.Single(d => d.Name == "Stage"), destinations.Single(d => d.Model.Id == rig.Output(0, 1).Id));
        await OnUi(() =>
        {
            // Stage covers device 1. Enabling output 1 of device 1 after Stage turns Stage off,
            // and enabling Stage again turns the output off.
            stage.Enabled = true;
            output.Enabled = true;
            Assert.Equal((false, true), (stage.Enabled, output.Enabled));
            stage.Enabled = true;
            Assert.Equal((true, false), (stage.Enabled, output.Enabled));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task A_cascade_preset_is_saved_recalled_and_deleted_from_its_page()
    {
        await using var rig = await CascadeRig.StartAsync();
        var card = await rig.OpenDevicePage();
        await OnUi(() => card.AddPresetCommand.ExecuteAsync(null));
        await rig.Run.UntilPage("VwPreset");
        var preset = (IAddPresetViewModel)rig.Run.CurrentPage.BindingContext;
        var editor = (IElementEditor)preset;
        var destinations = ((IPresetViewModel<VwRoutingPreset>)preset).Destinations;
        // 10 destinations: 8 outputs and the two 2x2 walls.
        await AppRun.Until(() => destinations.Count == 10);
        await OnUi(async () =>
        {
            ((BasePresetViewModel<VwRoutingPreset>)preset).Name = "Show";
            // Only device 2's output 2 is enabled. It is given device 1's input 4 as its source.
            var output = destinations.Single(d => d.Model.Id == rig.Output(1, 2).Id);
            output.Enabled = true;
            await output.SelectSourceCommand.ExecuteAsync(preset.Sources.Value.Single(s => s.Id == rig.Input(0, 4).Id));
            await editor.SaveCommand.ExecuteAsync(null);
        });

        // Back on the cascade's page its list shows the preset; recalling it routes the device.
        await AppRun.Until(() => card.Presets.Any(p => p.Name == "Show"));
        // The single stored VwRoutingPreset has the cascade card's id as its GroupId.
        var stored = Assert.Single(await rig.Run.Resolve<ICloudTable<VwRoutingPreset>>().GetAllItems().ToListAsync());
        Assert.Equal(card.Id, stored.GroupId);
        // Recalling the preset sends its one pair to device 2, which must report output 2 on input
        // 4.
        await OnUi(() => card.RecallPresetCommand.ExecuteAsync(card.Presets.Single()));
        var second = rig.Listeners[1];
        Assert.True(await second.WaitUntilAsync(() => second.Routes.GetValueOrDefault(2) == 4));

        // Removing the preset clears both the card's list and the store.
        await OnUi(() => card.RemovePresetCommand.ExecuteAsync(card.Presets.Single()));
        Assert.Empty(card.Presets);
        Assert.Empty(await rig.Run.Resolve<ICloudTable<VwRoutingPreset>>().GetAllItems().ToListAsync());
    }

    [Fact]
    public async Task Sync_on_and_off_from_the_cascades_card_reaches_both_devices()
    {
        await using var rig = await CascadeRig.StartAsync();
        await rig.SyncOn();
        Assert.True(rig.Card.SyncState);
        // Switched off from the card's menu, on a card that the list recycled from another cascade.
        var annex = await rig.Run.Resolve<ICloudTable<VwCascade>>().CreateItem(new VwCascade { Id = Guid.NewGuid().ToString(), Name = "Annex", DeviceModel = eDeviceModels.BL4X4VW224K });
        var devices = rig.Run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == annex.Id));
        // CardMenu gets rig.Card together with Annex's list entry. Its "Sync is on" item must
        // still switch off sync on rig.Card's two devices, which the waits below check.
        var sync = (await rig.Run.CardMenu(rig.Card, devices.Single(d => d.Id == annex.Id))).Single(i => i.Text == "Sync is on");
        await OnUi(() => ((IAsyncRelayCommand)sync.Command).ExecuteAsync(null));
        // Both listeners must report sync off before the card's SyncState is checked.
        Assert.True(await rig.Listeners[0].WaitUntilAsync(() => rig.Listeners.All(l => !l.Sync)));
        await AppRun.Until(() => !rig.Card.SyncState);
    }

    [Fact]
    public async Task Edge_steps_on_the_general_settings_reach_the_device_both_ways()
    {
        await using var rig = await CascadeRig.StartAsync();
        var vm = await rig.OpenSettings<Connection>("General", "VwConnection");
        await AppRun.Until(() => vm.Devices.Count == 2);
        // The edge steps act on the second device's row in the Connection view model.
        var device = vm.Devices.Single(d => d.Id == rig.Devices[1].Id);
        Assert.True(device.HasEdgeControl);
        // As its buttons do, the minus steps are asked again only when they say they may have changed.
        bool xMinus = vm.EdgeXMinusCommand.CanExecute(device), yMinus = vm.EdgeYMinusCommand.CanExecute(device);
        vm.EdgeXMinusCommand.CanExecuteChanged += (_, _) => xMinus = vm.EdgeXMinusCommand.CanExecute(device);
        vm.EdgeYMinusCommand.CanExecuteChanged += (_, _) => yMinus = vm.EdgeYMinusCommand.CanExecute(device);
        // Both minus steps are unavailable at the start.
        Assert.False(xMinus || yMinus);
        await OnUi(async () =>
        {
            // Trace: X+ twice gives x=2, y=0; Y+ gives x=2, y=1; X- gives x=1, y=1. So the
            // listener ends at (1, 1) and must also have received the step "edge x=2 y=1".
            await vm.EdgeXPlusCommand.ExecuteAsync(device);
            await vm.EdgeXPlusCommand.ExecuteAsync(device);
            await vm.EdgeYPlusCommand.ExecuteAsync(device);
            Assert.True(xMinus && yMinus);
            await vm.EdgeXMinusCommand.ExecuteAsync(device);
        });
        var second = rig.Listeners[1];
        Assert.True(await second.WaitUntilAsync(() => second.Edge == (1, 1)));
        Assert.Contains("edge x=2 y=1", second.Received);
    }

    [Fact]
    public async Task An_outputs_mirror_and_rotation_reach_its_device_and_its_new_name_is_stored()
    {
        await using var rig = await CascadeRig.StartAsync();
        var editor = await rig.OpenSettings<Connectors>("Outputs", "VwConnectorsSettings");
        // The Outputs editor lists 8 rows, four outputs on each device.
        await AppRun.Until(() => editor.Connectors.Count == 8);
        var output = editor.Connectors.Cast<IViewModelBase<VwConnector>>().Single(c => c.Model.Id == rig.Output(0, 2).Id).Model;
        await OnUi(async () =>
        {
            // Device 1's output 2 is set to horizontal mirror and rotation on.
            await editor.SetMirrorModeCommand.ExecuteAsync(new VwConnectorAction<eMirrorModes>(output, eMirrorModes.HorizontalMirror));
            await editor.SetRotationModeCommand.ExecuteAsync(new VwConnectorAction<eRotationState>(output, eRotationState.On));
        });
        var first = rig.Listeners[0];
        // Listener 0 records mirror and rotation per output number. Output 1 was not touched and
        // must still read Normal.
        Assert.True(await first.WaitUntilAsync(() => first.Mirrors[2] == "HorizontalMirror" && first.Rotations[2] == "On"));
        Assert.Equal("Normal", first.Mirrors[1]);

        // The page also renames and switches off outputs, stored on Save.
        var row = editor.Connectors.Single(c => c.Id == output.Id);
        await OnUi(() =>
        {
            (row.Name, row.Enabled) = ("Left screen", false);
            return editor.SaveCommand.ExecuteAsync(null);
        });
        var stored = Assert.Single(await rig.Run.Resolve<ICloudTable<VwConnector>>().GetItems(c => c.Id == output.Id).ToListAsync());
        Assert.Equal(("Left screen", false), (stored.Name, stored.Enabled));
    }

    [Fact]
    public async Task The_general_settings_save_of_a_cascade_ends_on_the_ui_thread()
    {
        await using var rig = await CascadeRig.StartAsync();
        var vm = await rig.OpenSettings<Connection>("General", "VwConnection");
        await AppRun.Until(() => vm.Devices.Count == 2);
        var offUi = new List<string>();
        // Any PropertyChanged raised while a dispatch is required, that is off the UI thread,
        // records its property name. The list is locked because those events may arrive on other
        // threads.
        vm.PropertyChanged += (_, e) => { if (Ui.IsDispatchRequired) lock (offUi) offUi.Add(e.PropertyName); };
        await OnUi(() => vm.SaveCommand.ExecuteAsync(null));
        Assert.False(vm.IsBusy);
        // The save must end with IsBusy false and no property change raised off the UI thread.
        Assert.Empty(offUi);
    }

    [Fact]
    public async Task Cancel_pressed_while_a_wall_is_saved_stops_the_save_and_keeps_the_popup_open()
    {
        await using var rig = await CascadeRig.StartAsync();
        var (_, vm) = await rig.AddWall();
        // Cancel is pressed while the wall's row is being written.
        rig.Run.Resolve<ICloudTable<VwGroups>>().ItemUpdated += _ => vm.CancelCommand.Execute(null);
        await OnUi(() =>
        {
            vm.Name = "Stage";
            return vm.SaveCommand.ExecuteAsync(null);
        });
        // After Cancel, the save must end with IsBusy false, and the editor's page must still be
        // the current one.
        Assert.False(vm.IsBusy);
        Assert.Same(vm, rig.Run.CurrentPage.BindingContext);
    }

    [Fact]
    public async Task A_switcher_listed_after_a_cascade_follows_its_row_and_is_removed_from_the_device_list()
    {
        await using var rig = await CascadeRig.StartAsync();
        var table = rig.Run.Resolve<ICloudTable<SolbeZo.Data.MatrixMixer>>();
        // The row starts at port 9, as the later change to 10 shows.
        var row = await table.CreateItem(new SolbeZo.Data.MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", 9, 16, 16));
        var devices = rig.Run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        // Card looks the entry up again on each call, so it reads whatever entry the list holds at
        // that moment.
        IViewModelBase<IConcreteMatrixMixer> Card() => (IViewModelBase<IConcreteMatrixMixer>)devices.Single(d => d.Id == row.Id);
        // A new address gets a new driver, which the switcher's entry shows.
        var repository = rig.Run.Resolve<IDeviceRepository<eDeviceModels, SolbeZo.Data.MatrixMixer, IConcreteMatrixMixer>>();
        var old = repository.Get(row.Id);
        row.Port = 10;
        await table.UpdateItem(row);
        // After the update, the repository must return a different driver object, and the list
        // entry's Model must be that new driver, within ten seconds.
        await AppRun.Until(() => repository.Get(row.Id) != old && Card().Model == repository.Get(row.Id), seconds: 10);

        await OnUi(() => ((AvailableDevicesViewModel)rig.Run.CurrentPage.BindingContext).RemoveCommand.ExecuteAsync(devices.Single(d => d.Id == row.Id)));
        // Removal is confirmed when no entry with the row's id is left in the device list.
        await AppRun.Until(() => devices.All(d => d.Id != row.Id), seconds: 10);
    }

    [Fact]
    public async Task A_wall_saved_on_the_video_walls_page_is_routed_to_its_devices_places()
    {
        await using var rig = await CascadeRig.StartAsync();
        var (walls, vm) = await rig.AddWall();
        // Extended_Wide_Left gives the editor two places to fill.
        await OnUi(() => { vm.AssignedMode = vm.AvailiableModes.Single(m => m.Item == (int)eVwModeGroups.Extended_Wide_Left); return Task.CompletedTask; });
        await AppRun.Until(() => vm.Endpoints.Count == 2);
        await OnUi(async () =>
        {
            // Device 2 takes the first place and device 1 the second, the same layout StoreStage
            // uses.
            vm.Endpoints[0].SelectedDevice = vm.AvailiableNodes.Single(n => n.Item == rig.Devices[1].Id);
            vm.Endpoints[1].SelectedDevice = vm.AvailiableNodes.Single(n => n.Item == rig.Devices[0].Id);
            // No wall is stored without a name.
            await vm.SaveCommand.ExecuteAsync(null);
            Assert.Equal("Name can't be empty", vm.Message);
            vm.Name = "Stage";
            await vm.SaveCommand.ExecuteAsync(null);
        });
        var wall = Assert.Single(await rig.Run.Resolve<ICloudTable<VwGroups>>().GetItems(g => g.Name == "Stage").ToListAsync());
        // One VwGroups row named Stage is stored, with two VwParameters rows, one for each place.
        Assert.Equal(2, (await rig.Run.Resolve<ICloudTable<VwParameters>>().GetItems(p => p.VideowallId == wall.Id).ToListAsync()).Count);

        // On to the cascade's page, where the wall is routed with sync on.
        await rig.Run.UntilPage("VideowallSettings");
        await OnUi(() => walls.VideowallSettingsNextCommand.ExecuteAsync(null));
        await rig.Run.UntilPage("Device");
        await rig.SyncOn();
        // OpenDevicePage is not used here, so the test waits directly for the Stage row on the
        // card.
        await AppRun.Until(() => rig.Card.Destinations.Value.Any(d => d.Name == "Stage"));
        await rig.Route(rig.Input(0, 1), rig.Wall("Stage"));
        var (first, second) = (rig.Listeners[0], rig.Listeners[1]);
        // Device 2 must be at Extended_Wide_Left and device 1 at Extended_Narrow_Right, as placed
        // in the editor.
        Assert.True(await first.WaitUntilAsync(() => second.Place == (int)eVwMode.Extended_Wide_Left && first.Place == (int)eVwMode.Extended_Narrow_Right));
        // Each listener must have received a splice command naming input 1 and its own place
        // number.
        Assert.All(rig.Listeners, l => Assert.Contains("splice input=1 place=" + l.Place, l.Received));
        // Both devices' polls read the wall back: its row shows the source.
        await AppRun.Until(() => rig.Card.Destinations.Value.Single(d => d.Name == "Stage").CurrentSourceName == rig.Input(0, 1).Name);
    }
}

/// <summary>
/// A cascade of two devices, each on its own listener, stored as its connection page stores it
/// (four inputs and four outputs a device, and a 2x2 wall of each device), shown on the device list
/// and online.
/// </summary>
internal sealed class CascadeRig : IAsyncDisposable
{
    public AppRun Run { get; private init; }
    /// <summary>
    /// Listeners[i] serves Devices[i]; StartAsync builds each device row from the listener at the
    /// same index.
    /// </summary>
    public VideoWallListener[] Listeners { get; } = [new(), new()];
    public VwDevice[] Devices { get; private set; }
    public List<VwConnector> Connectors { get; } = [];
    public VwMainViewModel Card { get; private set; }
    /// <summary>
    /// Counts the walls written through StoreWall. OpenDevicePage adds it to the 8 outputs to get
    /// the number of destination rows to wait for.
    /// </summary>
    private int walls;

    /// <summary>
    /// The VwCascade row is written last, after its devices, connectors and walls. The rig is then
    /// returned once the cascade's card is online.
    /// </summary>
    public static async Task<CascadeRig> StartAsync()
    {
        var rig = new CascadeRig { Run = await AppRun.StartAsync(true) };
        var run = rig.Run;
        await run.UntilPage("Devices");
        var cascade = new VwCascade { Id = Guid.NewGuid().ToString(), Name = "Lobby", DeviceModel = eDeviceModels.BL4X4VW224K };
        // Device i (0 or 1) is named "Device i+1" and takes the port of Listeners[i].
        rig.Devices = rig.Listeners.Select((l, i) => new VwDevice
        {
            Id = Guid.NewGuid().ToString(), CascadeId = cascade.Id, DeviceModel = cascade.DeviceModel, Name = $"Device {i + 1}",
            Hostname = "127.0.0.1", Port = (ushort)l.Port,
        }).ToArray();
        foreach (var device in rig.Devices)
        {
            await run.Resolve<ICloudTable<VwDevice>>().CreateItem(device);
            // Each device gets inputs 1–4 and outputs 1–4, named for example "Input 3". Each
            // created row is kept in Connectors for Input and Output.
            foreach (var type in new[] { eNodeType.Input, eNodeType.Output })
                for (int n = 1; n <= 4; n++)
                    rig.Connectors.Add(await run.Resolve<ICloudTable<VwConnector>>().CreateItem(new VwConnector
                    {
                        Id = Guid.NewGuid().ToString(), GroupId = device.Id, Type = type, Number = n, Name = $"{type} {n}", Enabled = true, ButtonColor = "#FF2080BF",
                    }));
            // One 2x2 wall per device, for example "Device 1 2x2", with that device as its only
            // part.
            await rig.StoreWall(cascade.Id, device.Name + " 2x2", eVwModeGroups._2x2, (device, eVwMode._2x2));
        }
        await run.Resolve<ICloudTable<VwCascade>>().CreateItem(cascade);
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == cascade.Id && d.Online));
        // Card is set only after the entry is online. Wall, OpenDevicePage and Route all depend on
        // it.
        rig.Card = (VwMainViewModel)devices.Single(d => d.Id == cascade.Id);
        return rig;
    }

    /// <summary>A wall of the cascade as the Video walls page stores it: a row a device, with its place.</summary>
    public async Task StoreWall(string cascadeId, string name, eVwModeGroups mode, params (VwDevice Device, eVwMode Place)[] parts)
    {
        // The wall row takes the cascade id as its GroupId and the group mode. Each part then gets
        // a VwParameters row that links the wall to one device and its place.
        var wall = await Run.Resolve<ICloudTable<VwGroups>>().CreateItem(new VwGroups
        {
            Id = Guid.NewGuid().ToString(), GroupId = cascadeId, Name = name, Mode = (int)mode, ButtonColor = "#FF2080BF",
        });
        foreach (var (device, place) in parts)
            await Run.Resolve<ICloudTable<VwParameters>>().CreateItem(new VwParameters
            {
                Id = Guid.NewGuid().ToString(), VideowallId = wall.Id, DestinationId = device.Id, Mode = (int)place,
            });
        walls++;
    }

    /// <summary>"Stage": a wall across both devices, the second on the left.</summary>
    public Task StoreStage() => StoreWall(Card.Id, "Stage", eVwModeGroups.Extended_Wide_Left, (Devices[1], eVwMode.Extended_Wide_Left), (Devices[0], eVwMode.Extended_Narrow_Right));

    /// <summary>
    /// device is a 0-based index into Devices and number a 1-based connector number. Single throws
    /// when nothing matches.
    /// </summary>
    public VwConnector Input(int device, int number) => Connectors.Single(c => c.GroupId == Devices[device].Id && c.Type == eNodeType.Input && c.Number == number);

    public VwConnector Output(int device, int number) => Connectors.Single(c => c.GroupId == Devices[device].Id && c.Type == eNodeType.Output && c.Number == number);

    /// <summary>
    /// Returns the id of the card's destination row with that name; Single throws if no row, or
    /// several, carry it.
    /// </summary>
    public string Wall(string name) => Card.Destinations.Value.Single(d => d.Name == name).Id;

    /// <summary>The cascade's page from its card, once its inputs, outputs and walls are listed.</summary>
    public async Task<VwMainViewModel> OpenDevicePage()
    {
        await OnUi(() => ((AvailableDevicesViewModel)Run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(Card));
        await Run.UntilPage("Device");
        // With the two 2x2 walls from StartAsync, this waits for 8 sources and 10 destinations.
        await AppRun.Until(() => Card.Sources.Value.Count == 8 && Card.Destinations.Value.Count == 8 + walls);
        return Card;
    }

    /// <summary>The Video walls page and its Add: the new wall's editor, once its first place has a device.</summary>
    public async Task<(GroupsViewModel Walls, VwEditVideowallPopupViewModel Editor)> AddWall()
    {
        var walls = await OpenSettings<GroupsViewModel>("Video walls", "VideowallSettings");
        await OnUi(() => walls.AddVideowallCommand.ExecuteAsync(null));
        await Run.UntilPage("EditVideowallModal");
        var vm = (VwEditVideowallPopupViewModel)Run.CurrentPage.BindingContext;
        // The editor is returned once it has one endpoint whose device is already selected.
        await AppRun.Until(() => vm.Endpoints.Count == 1 && vm.Endpoints[0].SelectedDevice is not null);
        return (walls, vm);
    }

    /// <summary>A settings page of the cascade, from its card's settings.</summary>
    public async Task<T> OpenSettings<T>(string title, string route)
    {
        await OnUi(() => ((AvailableDevicesViewModel)Run.CurrentPage.BindingContext).OpenSettingsCommand.ExecuteAsync(Card));
        await Run.UntilPage("DeviceSettings");
        var settings = (DeviceSettingsViewModel)Run.CurrentPage.BindingContext;
        await OnUi(() => settings.OpenSettingsPageCommand.ExecuteAsync(settings.Settings.Single(x => x.Title == title)));
        await Run.UntilPage(route);
        // The cast to T throws if the page's binding context is of another type.
        return (T)Run.CurrentPage.BindingContext;
    }

    /// <summary>Picks the source, then each destination, and applies the route, as on the page.</summary>
    public Task Route(VwConnector input, params string[] destinations) => OnUi(async () =>
    {
        // The source is selected before the destinations, then ApplyRoutingCommand sends the
        // route.
        await Card.SelectSourceCommand.ExecuteAsync(Card.Sources.Value.Single(s => s.Id == input.Id));
        foreach (var id in destinations)
            await Card.SelectDestinationCommand.ExecuteAsync(Card.Destinations.Value.Single(d => d.Id == id));
        await Card.ApplyRoutingCommand.ExecuteAsync(null);
    });

    /// <summary>"Sync on" on the card, until both devices report it.</summary>
    public async Task SyncOn()
    {
        await OnUi(() => Card.ToggleSyncCommand.ExecuteAsync(null));
        // Waits first on the listeners until both devices report sync, then on the app until each
        // device's IWithSyncHandler.SyncState is true.
        Assert.True(await Listeners[0].WaitUntilAsync(() => Listeners.All(l => l.Sync)));
        await AppRun.Until(() => Card.Model.Devices.All(d => ((IWithSyncHandler)d).SyncState));
    }

    public async ValueTask DisposeAsync()
    {
        // The app run is disposed before the listeners.
        await Run.DisposeAsync();
        foreach (var listener in Listeners)
            listener.Dispose();
    }
}
