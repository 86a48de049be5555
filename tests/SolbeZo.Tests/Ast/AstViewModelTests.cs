/*
 * Drives the AST settings pages through their view models, using Prism navigation inside a real
 * app window backed by an AstRig container. Ui.StartAsync registers the navigation service, page
 * behaviour, a group repository, discovery, the cloud tables and the three AST routes on the rig's
 * container, then starts the app. Open navigates to a route and returns the top page's binding
 * context. Group builds a group on the rig and publishes it through the static Groups.Group field,
 * which the repository proxy hands back to the pages. Commands run on the UI thread through OnUi,
 * and the results are checked in the view models, on the nodes and in the stored rows.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Prism;
using Prism.Controls;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using SolbeZo.Abstractions;
using SolbeZo.Behaviors;
using SolbeZo.Constants;
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Stubs.Devices;
using SolbeZo.View.AST.Settings;
using SolbeZo.ViewModel.AST;
using SolbeZo.ViewModel.AST.Settings;
using SolbeZo.ViewModel.AST.Settings.Manage;
using static SolbeZo.Tests.TestSupport;
using Group = SolbeZo.Data.AST.Group;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// The AST jobs through their pages' view models, reached by the app's navigation, against the node
/// stand-ins and the store.
/// </summary>
public class AstViewModelTests
{
    [Fact]
    public async Task A_new_group_asks_for_its_licence_key_is_refused_and_kept()
    {
        await using var ui = await Ui.StartAsync();
        var vm = await ui.Open<GroupSettingsPageViewModel>("AstGroupSettings");
        // Saving is refused until the group has a name and a serial number.
        Assert.False(vm.SaveCommand.CanExecute(null));
        (vm.Name, vm.SerialNumber) = ("Hall", "KEY-1");

        var alerts = new List<string>();
        Action<string, string, string[]> seen = (title, _, _) => alerts.Add(title);
        // AlertShown is static, so the handler is removed in finally to keep it from catching
        // alerts raised by other tests.
        PageDialogService.AlertShown += seen;
        try { await OnUi(() => vm.SaveCommand.ExecuteAsync(null)); }
        finally { PageDialogService.AlertShown -= seen; }

        Assert.Equal("Group is not authorized", Assert.Single(alerts));
        // The refused group is still stored, with Authorized false, and the settings page stays on
        // top.
        var row = Assert.Single(await ui.Rig.Table<Group>().GetAllItems().ToListAsync());
        Assert.Equal(("Hall", "KEY-1", false), (row.Name, row.SerialNumber, row.Authorized));
        Assert.IsType<GroupSettingsPage>(ui.Top);
    }

    [Fact]
    public async Task Refresh_discovers_the_nodes_and_stores_them_in_the_group()
    {
        await using var ui = await Ui.StartAsync();
        var (_, data) = await ui.Group();
        // Found nodes are reached on the model's default port.
        using var tx = new AstNode(AstRole.Tx, AstNode.DefaultPort, address: IPAddress.Parse("127.0.7.2"));
        using var rx = new AstNode(AstRole.Rx, AstNode.DefaultPort, address: IPAddress.Parse("127.0.7.3"));
        // Binding to port 0 gets a free UDP port, which is released at once. The responder sends
        // its replies there, and discovery is pointed at it below.
        int replyPort;
        using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            replyPort = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // Port 0 lets the responder pick its own listening port, read back as responder.Port.
        using var responder = new AstDiscoveryResponder(0, replyPort, new[] { tx, rx });
        var vm = await ui.Open<NodeSettingsViewModel>("AstNodesSettings", ("Id", data.Id));

        // The discovery settings are static, so they are saved and put back in finally, leaving
        // other tests on the defaults.
        var defaults = (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort);
        try
        {
            (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort) = ("127.0.0.1", responder.Port, replyPort);
            await OnUi(() => vm.RefreshCommand.ExecuteAsync(null));
        }
        finally { (DiscoverySettings.Group, DiscoverySettings.SendPort, DiscoverySettings.ReceivePort) = defaults; }

        Assert.Equal(2, vm.FoundDevicesCount);
        // The short wait on the UI thread lets the node list fill after the command completes,
        // before it is read.
        await OnUi(() => Task.Delay(50));
        Assert.Equal(new[] { "127.0.7.2", "127.0.7.3" }, vm.Nodes.Select(n => n.Hostname).Order());
        Assert.All(vm.Nodes, n => Assert.True(n.Online));
        var rows = await ui.Rig.Table<Node>().GetAllItems().ToListAsync();
        Assert.Equal(vm.Nodes.Select(n => (n.Id, n.Hostname)).Order(), rows.Select(r => (r.Id, r.Hostname)).Order());
        // Every stored row belongs to the test's group and uses port 24, the model's default that
        // GroupOfNodesTests also asserts for a new node.
        Assert.All(rows, r => Assert.Equal((data.Id, (ushort)24), (r.GroupId, r.Port)));
    }

    [Fact]
    public async Task A_node_is_added_edited_and_removed()
    {
        await using var ui = await Ui.StartAsync();
        var (group, data) = await ui.Group();
        var vm = await ui.Open<NodeSettingsViewModel>("AstNodesSettings", ("Id", data.Id), ("IsEdit", true));
        // Fills the open popup, saves it and checks that the app is back on the node list with
        // exactly one node. The node must be online, and the single stored row must match the name
        // and the target node's port. It returns the popup's model so an edit can be checked for
        // identity.
        async Task<IIpNodeDevice> Save(string name, AstNode at)
        {
            var popup = (NodeSettingsPopupViewModel)ui.Top.BindingContext;
            (popup.Name, popup.Hostname, popup.Port) = (name, "127.0.0.1", (ushort)at.Port);
            await OnUi(() => popup.SaveCommand.ExecuteAsync(null));
            await OnUi(() => Task.Delay(50));
            Assert.IsType<NodesSettingsPage>(ui.Top);
            Assert.Same(popup.Model, Assert.Single(vm.Nodes));
            Assert.True(popup.Model.Online);
            var row = Assert.Single(await ui.Rig.Table<Node>().GetAllItems().ToListAsync());
            Assert.Equal((popup.Model.Id, data.Id, name, at.Port), (row.Id, row.GroupId, row.Name, (int)row.Port));
            return popup.Model;
        }

        await OnUi(() => vm.AddNewNodeCommand.ExecuteAsync(null));
        var node = await Save("Lobby", ui.Rig.Node(AstRole.Rx));
        await OnUi(() => vm.EditNodeCommand.ExecuteAsync(node));
        // Editing keeps the same model object while moving it to another node's port.
        Assert.Same(node, await Save("Hall", ui.Rig.Node(AstRole.Rx)));

        await OnUi(() => vm.RemoveNodeCommand.ExecuteAsync(node));
        Assert.Empty(vm.Nodes);
        Assert.Empty(group.Devices);
        Assert.Empty(await ui.Rig.Table<Node>().GetAllItems().ToListAsync());
    }

    [Fact]
    public async Task A_new_node_that_cannot_be_reached_is_not_stored_and_leaves_on_cancel()
    {
        await using var ui = await Ui.StartAsync();
        var (group, data) = await ui.Group();
        var vm = await ui.Open<NodeSettingsViewModel>("AstNodesSettings", ("Id", data.Id));
        await OnUi(() => vm.AddNewNodeCommand.ExecuteAsync(null));
        var popup = (NodeSettingsPopupViewModel)ui.Top.BindingContext;
        // The listener only reserves a port; it is disposed at the end of the using block, so
        // nothing listens there when Save runs.
        using (var closed = new TcpListener(IPAddress.Loopback, 0))
        {
            closed.Start();
            (popup.Name, popup.Hostname, popup.Port) = ("Lobby", "127.0.0.1", (ushort)((IPEndPoint)closed.LocalEndpoint).Port);
        }

        await OnUi(() => popup.SaveCommand.ExecuteAsync(null));
        Assert.StartsWith("Can't reach 127.0.0.1:", popup.Message);
        Assert.IsType<NodeSettingsPopup>(ui.Top);
        // The unsaved node is already in the list while the popup is open, and it leaves only on
        // cancel.
        Assert.Single(vm.Nodes);
        await OnUi(() => popup.CancelCommand.ExecuteAsync(null));

        Assert.IsType<NodesSettingsPage>(ui.Top);
        await OnUi(() => Task.Delay(100));
        Assert.Empty(group.Devices);
        Assert.Empty(vm.Nodes);
        Assert.Empty(await ui.Rig.Table<Node>().GetAllItems().ToListAsync());
    }

    [Fact]
    public async Task Names_are_shown_and_nodes_restarted_one_or_all()
    {
        await using var ui = await Ui.StartAsync();
        var (left, right) = (ui.Rig.Node(AstRole.Rx), ui.Rig.Node(AstRole.Tx));
        var (_, data) = await ui.Group((left, "Left"), (right, "Right"));
        var vm = await ui.Open<NodeSettingsViewModel>("AstNodesSettings", ("Id", data.Id), ("IsEdit", true));
        var leftNode = vm.Nodes.Single(n => n.Port == left.Port);

        await OnUi(() => vm.ShowNameCommand.ExecuteAsync(leftNode));
        await OnUi(() => vm.ShowAllNamesCommand.ExecuteAsync(null));
        // Left shows its name twice, once from ShowName and once from ShowAllNames, while Right
        // shows it only once.
        Assert.Equal(new[] { "Left", "Left" }, left.OsdMessages.Select(m => m.Text));
        Assert.Equal("Right", Assert.Single(right.OsdMessages).Text);

        await OnUi(() => vm.RestartNodeCommand.ExecuteAsync(leftNode));
        Assert.Equal((1, 0), (left.Reboots, right.Reboots));
        await OnUi(() => vm.RestartAllCommand.ExecuteAsync(null));
        // Only Right's count is checked after RestartAll, because Left had already been restarted
        // once.
        Assert.Equal(1, right.Reboots);
    }

    /// <summary>The group repository the pages look groups up in, holding the one group of a test.</summary>
    public class Groups : DispatchProxy
    {
        /// <summary>
        /// Static and shared by every test in the class; Ui.Group sets it before a page asks for
        /// the group.
        /// </summary>
        internal static IGroupOfNodes Group;
        /// <summary>
        /// Every repository method returns the same group, whatever method is called and whatever
        /// arguments it gets.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) => Group;
    }

    private sealed class App : Application
    {
        public App() => Resources.MergedDictionaries.Add(new SolbeZo.Styles.Styles());
        protected override Window CreateWindow(IActivationState activationState) => new();
    }

    /// <summary>
    /// The AstRig's container with the app's AST routes (as ContainerExtensions registers them), its
    /// navigation service and page behaviour, and a window whose app holds the styles.
    /// </summary>
    private sealed class Ui : IAsyncDisposable
    {
        /// <summary>
        /// Captured when Ui is created and put back in DisposeAsync, so the App started below does
        /// not stay current after the test.
        /// </summary>
        private readonly Application host = Application.Current;
        public AstRig Rig { get; private init; }
        private Window window;
        private INavigationService root;

        public static async Task<Ui> StartAsync()
        {
            var ui = new Ui { Rig = await AstRig.StartAsync() };
            var c = ui.Rig.Container;
            c.RegisterScoped<INavigationService, CustomPageNavigationService>();
            c.RegisterPageBehavior<ScopedServiceInjector>();
            c.RegisterInstance(DispatchProxy.Create<IDeviceRepository<eDeviceModels, Group, IGroupOfNodes>, Groups>());
            c.RegisterSingleton<IDiscoveryService, Discovery>();
            Table<Group>(c); Table<Node>(c); Table<Videowall>(c); Table<NodeVideowallParameters>(c); Table<Preset>(c); Table<Data.Display>(c);
            c.RegisterForNavigation<PrismNavigationPage>("NavigationPage");
            c.RegisterForNavigation<NodesSettingsPage, NodeSettingsViewModel>("AstNodesSettings");
            c.RegisterForNavigation<NodeSettingsPopup, NodeSettingsPopupViewModel>("AstNodePopupSettings");
            c.RegisterForNavigation<GroupSettingsPage, GroupSettingsPageViewModel>("AstGroupSettings");
            // The App is created only for its styles and current-app role; the window comes from
            // PrismAppHost.StartAsync.
            ui.window = await OnUi(() => { _ = new App(); return PrismAppHost.StartAsync(c); });
            // Resolved after the host has started, so navigation runs against the started window.
            ui.root = c.Resolve<INavigationService>();
            return ui;
        }

        private static void Table<T>(PrismContainer c) where T : ITableData =>
            c.RegisterScoped<ICloudTable<T>>(p => p.Resolve<IConfigProvider>().GetTable<T>());

        /// <summary>
        /// A modal, such as the node popup, counts as the top page. Otherwise Top is the navigation
        /// page's current page.
        /// </summary>
        public Page Top => window.Page.Navigation.ModalStack.LastOrDefault() ?? ((NavigationPage)window.Page).CurrentPage;

        public async Task<T> Open<T>(string route, params (string, object)[] args)
        {
            // The leading slash makes this absolute navigation, so each Open starts a fresh stack
            // under NavigationPage. A failed navigation fails the test with its exception text.
            var result = await OnUi(() => root.NavigateAsync("/NavigationPage/" + route, args));
            Assert.True(result.Success, result.Exception?.ToString());
            return (T)Top.BindingContext;
        }

        public async Task<(GroupOfNodes, Group)> Group(params (AstNode, string)[] members)
        {
            var (group, data) = await Rig.GroupAsync(members);
            Groups.Group = group;
            return (group, data);
        }

        public async ValueTask DisposeAsync()
        {
            await Rig.DisposeAsync();
            Application.Current = host;
        }
    }
}
