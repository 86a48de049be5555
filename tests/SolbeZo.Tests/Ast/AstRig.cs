using System.Net;
using Microsoft.Datasync.Client;
using Microsoft.Identity.Client;
using Microsoft.Extensions.Logging;
using Prism;
using Prism.Ioc;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Services;
using SolbeZo.Stubs.Devices;

namespace SolbeZo.Tests.Ast;

/// <summary>
/// What the AST tests share: AST node stand-ins on loopback, the app's CloudService opened offline on a
/// temporary store (its pulls go to a closed loopback port, never to the cloud host), and a container
/// holding only what GroupOfNodes needs.
/// </summary>
internal sealed class AstRig : IAsyncDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("solbezo-ast-").FullName;
    private readonly List<AstNode> nodes = new();
    private readonly List<NodeController> controllers = new();
    private readonly List<GroupOfNodes> groups = new();

    private AstRig()
    {
        // The tables' pulls (after a delete, or a local miss) go to the backend setting.
        if (!Uri.TryCreate(AzureConstants.AzureMobileAppURL, UriKind.Absolute, out var backend)
            || !IPAddress.TryParse(backend.Host, out var ip) || !IPAddress.IsLoopback(ip))
            AzureConstants.AzureMobileAppURL = "http://127.0.0.1:9/";
        Container = PrismAppHost.CreateContainer();
        if (Environment.GetEnvironmentVariable("AST_LOG") is not null)
            Container.RegisterInstance<ILoggerFactory>(LoggerFactory.Create(b => b.AddSimpleConsole(o => o.TimestampFormat = "HH:mm:ss.fff ").SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Debug)));
        Container.RegisterInstance(new EnvironmentInfo { BuildString = "test" });
        Container.RegisterInstance<IAuthenticate>(new SignedOut());
        Container.RegisterInstance<IOnlineResolver>(new Offline());
        Container.RegisterInstance<IPlatformHelper>(new Folder(dir));
        Container.RegisterManySingleton(typeof(CloudService), typeof(IConfigProvider));
    }

    public PrismContainer Container { get; }

    public CloudService Cloud => Container.Resolve<CloudService>();

    public ILoggerFactory Logs => Container.Resolve<ILoggerFactory>();

    public static async Task<AstRig> StartAsync()
    {
        var rig = new AstRig();
        rig.Cloud.ServiceInitialized += () => { };
        Assert.True(await rig.Cloud.InitOfflineCache("ast-test-user"));
        return rig;
    }

    public ICloudTable<T> Table<T>() where T : ITableData => Cloud.GetTable<T>();

    public AstNode Node(AstRole role, IPAddress? address = null, string password = "")
    {
        var node = new AstNode(role, 0, address: address, password: password);
        nodes.Add(node);
        return node;
    }

    /// <summary>A stored node row pointing at the stand-in.</summary>
    public static Node Row(string groupId, AstNode node, string name, string password = "") =>
        new(groupId, node.Address.ToString(), (ushort)node.Port, "root", password, name, "#FF2080BF") { Id = Guid.NewGuid().ToString() };

    /// <summary>A controller for the stand-in, as the group builds it from a row; disabled at the end.</summary>
    public NodeController Controller(AstNode node, string password = "", string name = "node")
    {
        var controller = new NodeController(Row("g", node, name, password), Logs);
        controllers.Add(controller);
        return controller;
    }

    /// <summary>Stores a row per node, then builds the group the way the device repository does.</summary>
    public async Task<(GroupOfNodes Group, Group Data)> GroupAsync(params (AstNode Node, string Name)[] members)
    {
        var data = new Group("AST group", "") { Id = Guid.NewGuid().ToString() };
        foreach (var (node, name) in members)
            await Table<Node>().CreateItem(Row(data.Id, node, name));
        var group = Container.Resolve<GroupOfNodes>((typeof(Group), data));
        groups.Add(group);
        // The group loads its rows in the background; announcing its walls is the load's last step.
        // An empty group is waited on too, as a load still reading the tables would take in the row
        // that the test stores next. With no rows the load mostly ends before this subscription,
        // and the wait then runs out.
        var loaded = new TaskCompletionSource();
        group.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(GroupOfNodes.WallDeviceGroups)) loaded.TrySetResult();
        };
        await Task.WhenAny(loaded.Task, Task.Delay(members.Length == 0 ? 5000 : 15000));
        Assert.True(members.Length == 0 || loaded.Task.IsCompleted, "the group did not load its nodes");
        Assert.Equal(members.Length, group.Devices.Count);
        Assert.All(group.Devices, d => Assert.True(d.Online && d.Type != Shared.eNodeType.None));
        return (group, data);
    }

    /// <summary>A Tx's stream address is read by the node's poll (every 5 s); routes need it.</summary>
    public static Task<bool> StreamIpKnown(AstNode tx, NodeController controller) =>
        tx.WaitUntilAsync(() => controller.StreamIp == tx.StreamIp, TimeSpan.FromSeconds(12));

    public async ValueTask DisposeAsync()
    {
        foreach (var g in groups) await g.Disable();
        foreach (var c in controllers) await c.Disable();
        foreach (var n in nodes) n.Dispose();
        await Cloud.Logout();
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    private sealed class Folder(string path) : IPlatformHelper
    {
        public string DirPwd => path;
    }

    private sealed class Offline : IOnlineResolver
    {
        public bool IsOnline => false;
    }

}
