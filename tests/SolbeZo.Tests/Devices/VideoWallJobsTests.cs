using Microsoft.Maui;
using Prism;
using Prism.Controls;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using SolbeZo.Abstractions;
using SolbeZo.Behaviors;
using SolbeZo.Data.VideoWall;
using SolbeZo.Extensions;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.View;
using SolbeZo.View.VideoWall;
using SolbeZo.ViewModel;
using SolbeZo.ViewModel.VideoWall;
using SolbeZo.ViewModel.VideoWall.Settings;
using Xunit.Abstractions;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests.Devices;

/// <summary>
/// Video-wall cascades through their settings pages, reached through the app's navigation, against
/// the store. No cascade driver or commander exists in the code, so the stored rows are what these
/// jobs reach.
/// </summary>
public sealed class VideoWallJobsTests(ITestOutputHelper output) : IAsyncLifetime
{
    private DeviceHarness harness;
    private Window window;
    private Application host;
    private readonly List<string> alerts = new();

    private sealed class App : Application
    {
        protected override Window CreateWindow(IActivationState? activationState) => new();
    }

    public async Task InitializeAsync()
    {
        harness = await DeviceHarness.StartAsync(output);
        var c = harness.Container;
        c.RegisterScoped(p => p.Resolve<IConfigProvider>().GetTable<VwCascade>());
        c.RegisterScoped(p => p.Resolve<IConfigProvider>().GetTable<VwDevice>());
        c.RegisterScoped(p => p.Resolve<IConfigProvider>().GetTable<VwConnector>());
        c.RegisterScoped(p => p.Resolve<IConfigProvider>().GetTable<VwGroups>());
        c.RegisterScoped(p => p.Resolve<IConfigProvider>().GetTable<VwParameters>());
        c.RegisterManySingleton(typeof(DeviceRepository<eDeviceModels, VwCascade, SupportedDeviceAttribute, AVideoWallDevices>),
            typeof(IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices>));
        c.RegisterScoped<INavigationService, CustomPageNavigationService>();
        c.RegisterPageBehavior<ScopedServiceInjector>();
        c.RegisterForNavigation<PrismNavigationPage>("NavigationPage");
        c.RegisterForNavigation<ContentPage>("Host");
        c.RegisterForNavigation<VideoWallSettings, Connection>("VwConnection");
        c.RegisterForNavigation<EditConnectorsView, Connectors>("VwConnectorsSettings");
        c.RegisterForNavigation<ColorPickerView, ColorPickerViewModel>("ColorPicker");
        c.RegisterForNavigation<EditVideoWallPopup, VwEditVideowallPopupViewModel>("EditVideowallModal");
        host = Application.Current;
        window = await OnUi(() =>
        {
            var app = new App();
            app.Resources.MergedDictionaries.Add(new SolbeZo.Styles.Styles());
            c.RegisterInstance<IApplication>(app);
            return PrismAppHost.StartAsync(c);
        });
        PageDialogService.AlertShown += OnAlert;
    }

    public async Task DisposeAsync()
    {
        PageDialogService.AlertShown -= OnAlert;
        Application.Current = host;
        await harness.DisposeAsync();
    }

    private void OnAlert(string title, string message, string[] buttons) => alerts.Add(title);

    /// <summary>Navigates the root as the app does and returns the view model of the page on top.</summary>
    private async Task<T> Open<T>(string route, params (string, object)[] args) => await OnUi(async () =>
    {
        var result = await harness.Container.Resolve<INavigationService>().NavigateAsync(route, args);
        Assert.True(result.Success, result.Exception?.ToString());
        return (T)Top().BindingContext;
    });

    private Page Top() => window.Page.Navigation.ModalStack.LastOrDefault() ?? ((NavigationPage)window.Page).CurrentPage;

    private Task<List<T>> Rows<T>() where T : ITableData => harness.Cloud.GetTable<T>().GetAllItems().ToListAsync().AsTask();

    /// <summary>A cascade as the connection page stores it, with its devices and their outputs.</summary>
    private async Task<(VwCascade Cascade, VwDevice[] Devices)> StoreCascade(eDeviceModels model, int devices)
    {
        var cascade = await harness.Cloud.GetTable<VwCascade>().CreateItem(new VwCascade { Id = Guid.NewGuid().ToString(), Name = "Wall", DeviceModel = model });
        var rows = new VwDevice[devices];
        for (int d = 0; d < devices; d++)
        {
            rows[d] = await harness.Cloud.GetTable<VwDevice>().CreateItem(new VwDevice
            {
                Id = Guid.NewGuid().ToString(), CascadeId = cascade.Id, DeviceModel = model, Name = $"Device {d + 1}",
                Hostname = "127.0.0.1", Port = VideoWallListener.DefaultPort,
            });
            for (int o = 1; o <= 4; o++)
                await harness.Cloud.GetTable<VwConnector>().CreateItem(new VwConnector
                {
                    Id = Guid.NewGuid().ToString(), GroupId = rows[d].Id, Type = eNodeType.Output, Number = o, Name = $"Output {o}", Enabled = true, ButtonColor = "#FF2080BF",
                });
        }
        return (cascade, rows);
    }

    [Fact]
    public async Task A_new_cascade_is_stored_with_its_devices_and_their_defaults_and_kept_when_its_licence_is_refused()
    {
        var vm = await Open<Connection>("/NavigationPage/VwConnection", ("DeviceModel", eDeviceModels.BL4X4VW224K));
        await OnUi(async () =>
        {
            vm.Name = "Lobby";
            vm.SerialNumber = "BL00000000";
            vm.Devices[0].Hostname = "127.0.0.1";
            vm.Devices[0].Port = VideoWallListener.DefaultPort;
            await vm.SaveCommand.ExecuteAsync(null);
            // A device added later gets its defaults; the first one's are not made again.
            vm.AddDeviceCommand.Execute(null);
            vm.Devices[1].Hostname = "127.0.0.1";
            await vm.SaveCommand.ExecuteAsync(null);
        });

        Assert.Equal(new[] { "Serial number is not authorized", "Serial number is not authorized" }, alerts);
        Assert.IsType<Connection>(Top().BindingContext);
        var cascade = Assert.Single(await Rows<VwCascade>());
        Assert.Equal(("Lobby", "BL00000000", eDeviceModels.BL4X4VW224K, false), (cascade.Name, cascade.SerialNumber, cascade.DeviceModel, cascade.Authorized));
        var devices = await Rows<VwDevice>();
        Assert.Equal(2, devices.Count);
        Assert.All(devices, d => Assert.Equal((cascade.Id, "127.0.0.1", (ushort)VideoWallListener.DefaultPort), (d.CascadeId, d.Hostname, d.Port)));
        var connectors = await Rows<VwConnector>();
        var groups = await Rows<VwGroups>();
        var places = await Rows<VwParameters>();
        foreach (var device in devices)
        {
            var own = connectors.Where(c => c.GroupId == device.Id).OrderBy(c => c.Type).ThenBy(c => c.Number);
            Assert.Equal(new[] { "Input 1", "Input 2", "Input 3", "Input 4", "Output 1", "Output 2", "Output 3", "Output 4" }, own.Select(c => c.Name));
            var place = Assert.Single(places, p => p.DestinationId == device.Id);
            var group = Assert.Single(groups, g => g.Id == place.VideowallId);
            Assert.Equal((cascade.Id, (int)eVwModeGroups._2x2, (int)eVwMode._2x2), (group.GroupId, group.Mode, place.Mode));
        }
        Assert.Equal(2, groups.Count);
    }

    [Theory]
    [InlineData("Lobby", "BL00000000", "127.0.0.1", 5000, true)]
    [InlineData("", "BL00000000", "127.0.0.1", 5000, false)]
    [InlineData("Lobby", "", "127.0.0.1", 5000, false)]
    [InlineData("Lobby", "BL00000000", " ", 5000, false)]
    [InlineData("Lobby", "BL00000000", "127.0.0.1", 0, false)]
    public async Task A_cascade_is_saved_only_with_a_name_a_licence_key_and_an_address_for_each_device(string name, string serial, string hostname, int port, bool canSave)
    {
        var vm = await Open<Connection>("/NavigationPage/VwConnection", ("DeviceModel", eDeviceModels.BL9X9VW334K));
        await OnUi(() =>
        {
            vm.Name = name;
            vm.SerialNumber = serial;
            vm.Devices[0].Hostname = hostname;
            vm.Devices[0].Port = (ushort)port;
            Assert.Equal(canSave, vm.SaveCommand.CanExecute(null));
            // The last device cannot be removed.
            Assert.False(vm.RemoveDeviceCommand.CanExecute(vm.Devices[0]));
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task The_cascades_outputs_are_renamed_recoloured_and_switched_off()
    {
        var (cascade, devices) = await StoreCascade(eDeviceModels.BL4X4VW224K, 2);
        await StoreCascade(eDeviceModels.BL4X4VW224K, 1);
        var vm = await Open<Connectors>("/NavigationPage/VwConnectorsSettings", ("Id", cascade.Id), ("EnumFlag", eNodeType.Output));
        // Only this cascade's outputs are listed.
        Assert.Equal(8, vm.Connectors.Count);
        var second = vm.Connectors.Single(c => c.GroupId == devices[1].Id && c.Number == 2);
        string chosen = null;
        await OnUi(async () =>
        {
            second.Name = "Left screen";
            vm.Connectors.Single(c => c.GroupId == devices[0].Id && c.Number == 3).Enabled = false;
            await vm.EditColorCommand.ExecuteAsync(second);
            var picker = (ColorPickerViewModel)Top().BindingContext;
            chosen = picker.Colors[2].color.GetColorHex();
            await picker.SelectColorCommand.ExecuteAsync(picker.Colors[2]);
            await vm.SaveCommand.ExecuteAsync(null);
        });

        var rows = (await Rows<VwConnector>()).Where(c => devices.Any(d => d.Id == c.GroupId)).ToList();
        var renamed = Assert.Single(rows, c => c.Name == "Left screen");
        Assert.Equal((devices[1].Id, 2, chosen), (renamed.GroupId, renamed.Number, renamed.ButtonColor));
        var off = Assert.Single(rows, c => !c.Enabled);
        Assert.Equal((devices[0].Id, 3), (off.GroupId, off.Number));
        Assert.Equal(1, rows.Count(c => c.ButtonColor != "#FF2080BF"));
    }

    /// <summary>
    /// The wall editor of a cascade, as its walls page opens it for a new wall: a modal over the
    /// page, once the default mode's position is filled.
    /// </summary>
    private async Task<VwEditVideowallPopupViewModel> OpenWallEditor(VwCascade cascade, VwDevice[] devices)
    {
        var walls = new Lazy<TrulyObservableCollection<IDestination>>(() => new());
        var vm = await Open<VwEditVideowallPopupViewModel>("/NavigationPage/Host/EditVideowallModal?useModalNavigation=true",
            ("Model", new VwGroups { Id = Guid.NewGuid().ToString(), GroupId = cascade.Id, ButtonColor = "#FF2080BF" }),
            ("Destinations", new Func<Lazy<TrulyObservableCollection<IDestination>>>(() => walls)),
            ("RoutingDelegate", new RouteDelegate<ISource, IVwDestination>((t, s, d) => Task.CompletedTask)),
            ("IsEdit", false), ("DeviceModel", cascade.DeviceModel), ("Devices", new Func<IEnumerable<VwDevice>>(() => devices)));
        Assert.True(await Eventually.True(() => vm.Endpoints.Count == 1 && vm.Endpoints[0].SelectedDevice?.Item == devices[0].Id));
        return vm;
    }

    /// <summary>Picks the mode and, position by position, the devices (by index; -1 leaves it empty).</summary>
    private static async Task Pick(VwEditVideowallPopupViewModel vm, eVwModeGroups mode, int positions, params int[] devices)
    {
        await OnUi(() => { vm.AssignedMode = vm.AvailiableModes.Single(m => m.Item == (int)mode); return Task.CompletedTask; });
        Assert.True(await Eventually.True(() => vm.Endpoints.Count == positions));
        await OnUi(() =>
        {
            for (int i = 0; i < devices.Length; i++)
                vm.Endpoints[i].SelectedDevice = devices[i] < 0 ? vm.AvailiableNodes.Last() : vm.AvailiableNodes[devices[i]];
            return Task.CompletedTask;
        });
    }

    [Fact]
    public async Task A_wall_of_two_cascade_devices_is_stored_with_each_devices_place()
    {
        var (cascade, devices) = await StoreCascade(eDeviceModels.BL4X4VW224K, 2);
        var vm = await OpenWallEditor(cascade, devices);
        await Pick(vm, eVwModeGroups.Extended_Wide_Left, 2, 1, 0);
        await OnUi(async () =>
        {
            vm.Name = "Stage";
            await vm.SaveCommand.ExecuteAsync(null);
        });

        var wall = Assert.Single(await Rows<VwGroups>());
        Assert.Equal((cascade.Id, "Stage", (int)eVwModeGroups.Extended_Wide_Left), (wall.GroupId, wall.Name, wall.Mode));
        Assert.Equal(new[] { ((int)eVwMode.Extended_Wide_Left, devices[1].Id), ((int)eVwMode.Extended_Narrow_Right, devices[0].Id) },
            (await Rows<VwParameters>()).Where(p => p.VideowallId == wall.Id).OrderBy(p => p.Mode).Select(p => (p.Mode, p.DestinationId)));
        Assert.True(await Eventually.True(() => window.Page.Navigation.ModalStack.Count == 0));
    }

    [Theory]
    [InlineData("", eVwModeGroups.Extended_Wide_Left, 2, 1, "Name can't be empty")]
    [InlineData("Stage", eVwModeGroups.Disabled, 1, 1, "Select a mode first")]
    [InlineData("Stage", eVwModeGroups.Extended_Wide_Left, 2, -1, "Not all positions are assigned")]
    [InlineData("Stage", eVwModeGroups.Quadroview, 3, 0, "You can't assign single node to multiple positions")]
    public async Task A_wall_is_not_stored_without_a_name_a_mode_and_one_device_for_each_place(string name, eVwModeGroups mode, int positions, int second, string message)
    {
        var (cascade, devices) = await StoreCascade(eDeviceModels.BL4X4VW224K, 3);
        var vm = await OpenWallEditor(cascade, devices);
        await Pick(vm, mode, positions, positions == 1 ? [0] : positions == 2 ? [0, second] : [0, 2, second]);
        await OnUi(async () =>
        {
            vm.Name = name;
            await vm.SaveCommand.ExecuteAsync(null);
        });

        Assert.Equal(message, vm.Message);
        Assert.Empty(await Rows<VwGroups>());
        Assert.Empty(await Rows<VwParameters>());
    }
}
