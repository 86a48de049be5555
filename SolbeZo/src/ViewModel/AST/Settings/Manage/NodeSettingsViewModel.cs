using System.Collections.Specialized;
using System.Reactive.Linq;
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

using Group = SolbeZo.Data.AST.Group;

namespace SolbeZo.ViewModel.AST.Settings.Manage;

/// <summary>
/// The nodes of one AST group: found by discovery or added by hand, edited in the node popup,
/// removed, restarted and asked to show their names on screen.
/// </summary>
internal sealed partial class NodeSettingsViewModel : ViewModelBase, INodesSettingsViewModel
{
    private const string PopupRoute = "AstNodePopupSettings";

    /// <summary>
    /// How long a refresh listens for nodes answering the discovery probe.
    /// </summary>
    private static readonly TimeSpan DiscoveryTime = TimeSpan.FromSeconds(3);

    private readonly IDeviceRepository<eDeviceModels, Group, IGroupOfNodes> _groups;
    private readonly IDiscoveryService _discovery;
    private readonly ICloudTable<Node> _nodes;
    private IGroupOfNodes _group;
    /// <summary>
    /// A node added to the group for the popup; it leaves again if the popup is cancelled.
    /// </summary>
    private NodeController? _newNode;

    [ObservableProperty] private bool isEdit;
    [ObservableProperty] private int foundDevicesCount;
    [ObservableProperty] private bool isBusy;

    public NodeSettingsViewModel(IDeviceRepository<eDeviceModels, Group, IGroupOfNodes> groups, IDiscoveryService discovery,
        ICloudTable<Node> nodes, ILogger<NodeSettingsViewModel> logger)
    {
        _groups = groups;
        _discovery = discovery;
        _nodes = nodes;
        Logger = logger;
    }

    protected override ILogger Logger { get; }

    public override string Id => _group.Id;

    public TrulyObservableCollection<IIpNodeDevice> Nodes { get; } = [];

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        IsEdit = parameters.GetEditFlag();
        _group = _groups.Get(parameters.GetId());
        _group.Devices.CollectionChanged += Devices_CollectionChanged;
        UpdateNodes();
        return Task.CompletedTask;
    }

    public override void OnNavigatedTo(INavigationParameters parameters)
    {
        if (_newNode is not null && parameters.WasCanceled())
            RemoveFromGroup(_newNode).FireAndForgetSafeAsync(this);
        _newNode = null;
    }

    private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Dispatch(UpdateNodes);

    private void UpdateNodes() => Nodes.UpdateCollection<IIpNodeDevice>(_group.Devices.ToArray());

    private async Task RemoveFromGroup(IIpNodeDevice node)
    {
        await node.Disable();
        _group.Devices.Remove((NodeController)node);
    }

    /// <summary>
    /// Every node that answers the probe within the discovery time is stored and added to the group.
    /// </summary>
    [RelayCommand]
    private async Task Refresh()
    {
        // The page's refresh indicator follows IsBusy and runs this command again when it turns on.
        if (IsBusy)
            return;
        IsBusy = true;
        var adds = new List<Task>();
        try
        {
            FoundDevicesCount = 0;
            using var window = new CancellationTokenSource(DiscoveryTime);
            // A node answers every probe it hears: each address is added once.
            using (_discovery.IpFound.Distinct().Subscribe(ip =>
            {
                FoundDevicesCount++;
                adds.Add(_group.AddNodeByIp(ip, CancellationToken.None, _nodes));
            }))
                await _discovery.Discover(window.Token);
            await Task.WhenAll(adds);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task AddNewNode()
    {
        _newNode = _group.GetNewNode();
        return Navigate(PopupRoute, ("Model", _newNode), NavParams.UseModalInstance);
    }

    [RelayCommand]
    private Task EditNode(IIpNodeDevice node) =>
        Navigate(PopupRoute, ("Model", node), NavParams.IsEditInstance, NavParams.UseModalInstance);

    [RelayCommand]
    private async Task RemoveNode(IIpNodeDevice node)
    {
        await _nodes.DeleteItem(node.Id);
        await RemoveFromGroup(node);
    }

    [RelayCommand]
    private Task ShowName(IIpNodeDevice node) => node.ShowDeviceName();

    [RelayCommand]
    private Task RestartNode(IIpNodeDevice node) => node.Restart();

    [RelayCommand]
    private Task RestartAll() => Task.WhenAll(Nodes.ToArray().Select(x => x.Restart()));

    [RelayCommand]
    private Task ShowAllNames() => Task.WhenAll(Nodes.ToArray().Select(x => x.ShowDeviceName()));

    [RelayCommand]
    private Task NodeSettingsNext() => Navigate("AstVideowallSettings", ("Id", Id));

    public override void Destroy()
    {
        base.Destroy();
        if (_group is not null)
            _group.Devices.CollectionChanged -= Devices_CollectionChanged;
    }
}
