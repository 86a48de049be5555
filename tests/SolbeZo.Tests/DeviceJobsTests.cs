using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using Prism.Ioc;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.Stubs.Server;
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.MatrixMixer.Settings;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// The device list's jobs, from the start: add a matrix switcher by model and address, and open a
/// device's settings behind the PIN.
/// </summary>
public class DeviceJobsTests
{
    /// <summary>
    /// Adds the device through its connection settings page. The model requires a serial number,
    /// and the test waits for that flag before typing anything.
    /// </summary>
    [Fact]
    public async Task A_matrix_switcher_added_by_model_and_address_is_stored_and_comes_online()
    {
        using var switcher = new UdpSwitcher(UdpProfile.BL16X164K, inputs: 16, outputs: 16);
        await using var run = await AppRun.StartAsync(true);
        var settings = await run.AddDevice<ConnectionSettingsViewModel>(eDeviceModels.BL16X164K, "MatrixConnectionSettings");
        await AppRun.Until(() => settings.SerialNumberIsRequired);

        // Typed on the page, as a user would: the view model is changed on the UI thread.
        await OnUi(async () =>
        {
            settings.Name = "Hall";
            // With an empty address, Save must stay disabled even though a name is already set.
            settings.Address = "";
            Assert.False(settings.SaveCommand.CanExecute(null));
            settings.Address = "127.0.0.1";
            settings.Port = (ushort)switcher.Port;
            settings.SerialNumber = "SN-1";
            await settings.SaveCommand.ExecuteAsync(null);
        });

        // The licence server refuses the serial: the alert shows and the switcher is kept.
        Assert.Contains("Serial number is not authorized", run.Alerts);
        // Exactly one row is stored even though the serial was refused.
        var stored = Assert.Single(await run.Resolve<ICloudTable<MatrixMixer>>().GetAllItems().ToListAsync());
        // All three fields are compared as one tuple; Authorized stays false because the licence
        // server refused the serial.
        Assert.Equal(("Hall", "127.0.0.1", false), (stored.Name, stored.Hostname, stored.Authorized));
        var connectors = await run.Resolve<ICloudTable<Connector>>().GetItems(c => c.GroupId == stored.Id).ToListAsync();
        Assert.Equal((16, 16), (connectors.Count(c => c.Type == eNodeType.In), connectors.Count(c => c.Type == eNodeType.Out)));
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == stored.Id && d.Online));
    }

    [Fact]
    public async Task Device_settings_open_only_after_the_right_pin()
    {
        using var switcher = new UdpSwitcher(UdpProfile.BL16X164K, inputs: 16, outputs: 16);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        // The row is written straight to the table, without the settings page, and the device list
        // has to pick it up on its own.
        var row = await run.Resolve<ICloudTable<MatrixMixer>>().CreateItem(new MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", (ushort)switcher.Port, 16, 16));
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        var localAuth = run.Resolve<ILocalAuth>();
        // Sets the PIN that guards device settings; the call must report success.
        Assert.True(localAuth.Enable("1234"));
        var list = (AvailableDevicesViewModel)run.CurrentPage.BindingContext;

        // Not awaited: the command stays pending while the PIN page is open, so the test moves on
        // to that page instead.
        _ = OnUi(() => list.OpenSettingsCommand.ExecuteAsync(devices.Single(d => d.Id == row.Id)));
        await run.UntilPage("EnterPincode");
        var pin = (EnterPinCodeViewModel)run.CurrentPage.BindingContext;
        // The same digits in the wrong order.
        foreach (var digit in "1243")
            pin.AddNumberCommand.Execute(digit.ToString());
        await OnUi(() => pin.ApplyCommand.ExecuteAsync(null));
        Assert.Equal("Wrong PIN", pin.Message);
        // A wrong PIN leaves the PIN page as the last real route; the NavigationPage wrapper
        // entries are skipped.
        Assert.Equal("EnterPincode", run.Routes.Last(r => r != "NavigationPage"));
        foreach (var digit in "1234")
            pin.AddNumberCommand.Execute(digit.ToString());
        await OnUi(() => pin.ApplyCommand.ExecuteAsync(null));

        await run.UntilPage("DeviceSettings");
        Assert.Equal("Hall", ((DeviceSettingsViewModel)run.CurrentPage.BindingContext).Name);
        // Turns off the PIN that was set above.
        localAuth.Disable("1234");
    }

    [Fact]
    public async Task A_device_is_removed_and_then_the_account_deleted_from_the_device_list()
    {
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var table = run.Resolve<ICloudTable<MatrixMixer>>();
        var row = await table.CreateItem(new MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", 9, 16, 16));
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        var list = (AvailableDevicesViewModel)run.CurrentPage.BindingContext;

        await OnUi(() => list.RemoveCommand.ExecuteAsync(devices.Single(d => d.Id == row.Id)));
        // The device must leave the list before the table is checked for being empty.
        await AppRun.Until(() => devices.All(d => d.Id != row.Id));
        Assert.Empty(await table.GetAllItems().ToListAsync());

        // Reply is static, so the finally block clears it. This reply confirms only a dialog whose
        // accept button reads "Delete".
        Prism.Services.PageDialogService.Reply = (title, message, accept, cancel) => accept == "Delete";
        try
        {
            await OnUi(() => list.RemoveAccountCommand.ExecuteAsync(null));
            await run.UntilPage("Login");
        }
        finally
        {
            Prism.Services.PageDialogService.Reply = null;
        }
        Assert.Contains(run.Server.State().Requests, r => r.Method == "DELETE" && r.PathAndQuery.Contains("api/DeleteAccount"));
    }

    [Fact]
    public async Task Inputs_are_renamed_recoloured_and_disabled_from_the_device_settings()
    {
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var row = await run.Resolve<ICloudTable<MatrixMixer>>().CreateItem(new MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", 9, 2, 2));
        var connectors = run.Resolve<ICloudTable<Connector>>();
        // Two enabled inputs are created, numbered 1 and 2, each with the same starting colour.
        foreach (var n in new[] { 1, 2 })
            await connectors.CreateItem(new Connector { GroupId = row.Id, Name = $"Input {n}", Number = n, Enabled = true, Type = eNodeType.Input, ButtonColor = "#FF2080BF" });
        var devices = run.Resolve<IAvailableDevices>().Devices;
        await AppRun.Until(() => devices.Any(d => d.Id == row.Id));
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).OpenSettingsCommand.ExecuteAsync(devices.Single(d => d.Id == row.Id)));
        await run.UntilPage("DeviceSettings");
        var settings = (DeviceSettingsViewModel)run.CurrentPage.BindingContext;
        // Finds the "Inputs" entry by its title in the device's settings list and opens it.
        await OnUi(() => settings.OpenSettingsPageCommand.ExecuteAsync(settings.Settings.Single(x => x.Title == "Inputs")));
        await run.UntilPage("MatrixConnectorsSettings");
        var editor = (IEditConnectors)run.CurrentPage.BindingContext;
        // The editor loads its connectors after the page appears, so the edits wait until both are
        // there.
        await AppRun.Until(() => editor.Connectors.Count == 2);

        await OnUi(() =>
        {
            // These edits are made before the trip to the colour picker, so the later Save checks
            // that they survive it.
            editor.Connectors[0].Name = "Camera";
            editor.Connectors[1].Enabled = false;
            return editor.EditColorCommand.ExecuteAsync(editor.Connectors[0]);
        });
        await run.UntilPage("ColorPicker");
        var picker = (ColorPickerViewModel)run.CurrentPage.BindingContext;
        // Picks the third colour, whose value is checked after saving.
        await OnUi(() => picker.SelectColorCommand.ExecuteAsync(picker.Colors[2]));
        await run.UntilPage("MatrixConnectorsSettings");
        await OnUi(() => editor.SaveCommand.ExecuteAsync(null));

        await run.UntilPage("DeviceSettings");
        // Sorting by Number makes index 0 input 1 and index 1 input 2.
        var stored = (await connectors.GetItems(c => c.GroupId == row.Id).ToListAsync()).OrderBy(c => c.Number).ToArray();
        // Input 1 is renamed and recoloured and stays enabled; input 2 is only disabled and keeps
        // its name.
        Assert.Equal(("Camera", true, "#FFC62828"), (stored[0].Name, stored[0].Enabled, stored[0].ButtonColor));
        Assert.Equal(("Input 2", false), (stored[1].Name, stored[1].Enabled));
    }
}

/// <summary>
/// A switcher's routing page, from the device list: it shows the outputs' sources as soon as it
/// opens, not from the next poll (a minute on this switcher).
/// </summary>
public class MatrixRoutingPageTests
{
    [Fact]
    public async Task Opening_a_switchers_page_shows_its_outputs_sources_at_once()
    {
        using var switcher = new TcpLineSwitcher(inputs: 2, outputs: 2);
        switcher.SetRoute(2, 1);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var device = await run.StoreSwitcher(new MatrixMixer(eDeviceModels.MatrixMixerBlxHD20CEC, "Stage", "", "127.0.0.1", (ushort)switcher.Port, 2, 2));
        // The first poll's answer reached the driver before the page is opened.
        var driver = run.Resolve<IContainerProvider>().MatrixMixers().Get(device.Id);
        // RoutingState maps an output (the key) to its input (the value); here output 1 must carry
        // input 2.
        await AppRun.Until(() => driver.RoutingState.Any(r => r.Key.Number == 1 && r.Value.Number == 2));

        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        // The ten-second timeout is far shorter than this switcher's minute-long poll, so the
        // source has to come from the state the driver already holds.
        await AppRun.Until(() => device.Destinations.Value.Single(d => d.Number == 1).CurrentSource?.Number == 2, seconds: 10);
        // The same route, seen from the source's side: input 2 lists output 1.
        Assert.Contains(device.Sources.Value.Single(s => s.Number == 2).CurrentDestinations, d => d.Number == 1);
    }

    [Theory]
    [InlineData(nameof(eDeviceModels.HDBTHD20))]
    [InlineData(nameof(eDeviceModels.BL4X4HDBTHD22))]
    public async Task Going_back_to_the_list_keeps_the_switchers_routes_on_the_switcher_and_on_its_page(string modelName)
    {
        var model = Enum.Parse<eDeviceModels>(modelName);
        using var switcher = Devices.MatrixMixerJobsTests.StandInFor(model);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var list = (AvailableDevicesViewModel)run.CurrentPage.BindingContext;
        var device = await run.StoreSwitcher(new MatrixMixer(model, "Stage", "", "127.0.0.1", (ushort)switcher.Port, 4, 4, "admin", "admin"), count: 4);
        // Route(input, output) runs the routing command on the output's destination, passing the
        // input's source.
        Task Route(int input, int output) => OnUi(() => device.Destinations.Value.Single(d => d.Number == output).RouteCommand.ExecuteAsync(device.Sources.Value.Single(s => s.Number == input)));
        // Shows holds only when each listed output currently shows its listed input as its source.
        bool Shows(params (int Input, int Output)[] routes) => routes.All(r => device.Destinations.Value.Single(d => d.Number == r.Output).CurrentSource?.Number == r.Input);

        await OnUi(() => list.SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        var driver = run.Resolve<IContainerProvider>().MatrixMixers().Get(device.Id);
        // The arguments are (input, output), while RoutingState is keyed by output.
        bool Known(int input, int output) => driver.RoutingState.Any(r => r.Key.Number == output && r.Value.Number == input);
        await Route(4, 1);
        // The HTTP switcher's route sends the whole table the driver knows: the next waits for the reply.
        await AppRun.Until(() => Known(4, 1));
        // This second route starts only after the driver has learned the first.
        await Route(4, 2);
        Assert.True(await switcher.WaitUntilAsync(() => switcher.InputOf(1) == 4 && switcher.InputOf(2) == 4));

        // The list refreshes as it appears; opened again, the page shows the routes at once.
        await run.GoBack();
        await run.UntilPage("Devices");
        // The list refreshes when it reappears, and the checks wait until that refresh is done.
        await AppRun.Until(() => !list.IsBusy);
        Assert.True(Known(4, 1) && Known(4, 2));
        await OnUi(() => list.SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");
        // The two-second limit checks that the reopened page shows the routes at once.
        await AppRun.Until(() => Shows((4, 1), (4, 2)), seconds: 2);

        // A third route leaves the first two on the switcher.
        await Route(2, 3);
        Assert.True(await switcher.WaitUntilAsync(() => switcher.InputOf(3) == 2));
        // Outputs 1 and 2 still carry input 4 after output 3 is routed.
        Assert.Equal((4, 4), (switcher.InputOf(1), switcher.InputOf(2)));
        await AppRun.Until(() => Shows((4, 1), (4, 2), (2, 3)));
    }
}

/// <summary>
/// A matrix switcher's routing preset, from its device page: saved with a name, then recalled.
/// </summary>
public class MatrixPresetJobsTests
{
    [Fact]
    public async Task A_routing_preset_is_saved_from_the_device_page_and_recalled_on_the_switcher()
    {
        using var switcher = new UdpSwitcher(UdpProfile.BL16X164K, inputs: 16, outputs: 16);
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var device = await run.StoreSwitcher(new MatrixMixer(eDeviceModels.BL16X164K, "Hall", "", "127.0.0.1", (ushort)switcher.Port, 16, 16));
        await OnUi(() => ((AvailableDevicesViewModel)run.CurrentPage.BindingContext).SelectCommand.ExecuteAsync(device));
        await run.UntilPage("Device");

        await OnUi(() => device.AddPresetCommand.ExecuteAsync(null));
        await run.UntilPage("MatrixPreset");
        var preset = (IAddPresetViewModel)run.CurrentPage.BindingContext;
        // The same view model is used through three of its interfaces.
        var editor = (IElementEditor)preset;
        var destinations = ((IPresetViewModel<RoutingPreset>)preset).Destinations;
        await AppRun.Until(() => destinations.Count == 2);
        // Save starts disabled because the preset has no name yet.
        Assert.False(editor.SaveCommand.CanExecute(null));
        await OnUi(async () =>
        {
            ((BasePresetViewModel<RoutingPreset>)preset).Name = "Lecture";
            // The second destination is enabled and given source 2.
            destinations[1].Enabled = true;
            await destinations[1].SelectSourceCommand.ExecuteAsync(preset.Sources.Value.Single(s => s.Number == 2));
            // The typed name enables Save.
            Assert.True(editor.SaveCommand.CanExecute(null));
            await editor.SaveCommand.ExecuteAsync(null);
        });

        // Back on the device page, its list shows the stored preset; recalling it routes the switcher.
        await AppRun.Until(() => device.Presets.Any(p => p.Name == "Lecture"));
        await OnUi(() => device.RecallPresetCommand.ExecuteAsync(device.Presets.Single()));
        // Besides the route, the switcher must have received at least one command.
        Assert.True(await switcher.WaitUntilAsync(() => switcher.InputOf(2) == 2 && switcher.Received.Count > 0));
        var pairs = await run.Resolve<ICloudTable<InputOutputPair>>().GetAllItems().ToListAsync();
        // Exactly one pair is stored for the preset, and it routes input 2 to output 2.
        Assert.Equal((2, 2), (Assert.Single(pairs).Input, pairs[0].Output));
    }
}
