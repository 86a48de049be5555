/*
 * Manages one group of network nodes and the videowalls defined for that group, and routes streams
 * from transmitting nodes to receiving nodes or whole walls. The constructor gets its config
 * tables and hooks node-collection and videowall-table events, then loads the group record.
 * Loading passes this group's node rows to UpdateNodes and then its videowall rows to
 * UpdateVideowalls. Changes to node Online or Enabled update the group-wide flags. Videowall table
 * changes for this group keep WallDeviceGroups current, and a removed wall is disabled on its
 * nodes. Routing reads a source's StreamIp and tells each receiver to take it, one at a time, per
 * preset, or per wall parameter row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Diagnostics;

namespace SolbeZo.Devices.AST
{
    [SupportedDevice(eDeviceModels.AST)]
    internal partial class GroupOfNodes : ObservableObject, IGroupOfNodes, IEquatable<GroupOfNodes>
    {
        public event RoutingFeedback? Feedback;

        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger<GroupOfNodes> _logger;
        private readonly ICloudTable<Videowall> _videowallData;
        private readonly ICloudTable<Node> _nodeData;
        private readonly ICloudTable<NodeVideowallParameters> _videowallParamsData;
        private readonly ICloudTable<NodePresetPair> _presetPairs;
        private readonly ICloudTable<VideowallPresetPair> _vwPresetpairs;

        /// <summary>
        /// Backing group record, replaced whole by UpdateModelAsync; Name, Id and SerialNumber read
        /// from it and write back into it.
        /// </summary>
        private Group _data;
        [ObservableProperty] private bool enabled;
        [ObservableProperty] private bool online;
        public Group Data => _data;
        public TrulyObservableCollection<NodeController> Devices { get; } = new();
        public IList<Videowall> WallDeviceGroups { get; } = new List<Videowall>();


        /// <summary>
        /// Sets up no tables, logger or group record; only the other constructor does, and members
        /// that read _data need it.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public GroupOfNodes()
        {

        }


        public GroupOfNodes(ILoggerFactory loggerFactory, IConfigProvider cp, Group? data = null)
        {
            Guard.IsNotNull(cp, nameof(cp));
            _videowallData = cp.GetTable<Videowall>();
            _videowallParamsData = cp.GetTable<NodeVideowallParameters>();
            _nodeData = cp.GetTable<Node>();
            _presetPairs = cp.GetTable<NodePresetPair>();
            _vwPresetpairs = cp.GetTable<VideowallPresetPair>();
            // A null factory raises ArgumentException; cp is checked first and its tables are
            // already fetched by the time this runs.
            _loggerFactory = loggerFactory ??
                             ThrowHelper.ThrowArgumentException<ILoggerFactory>(nameof(loggerFactory));
            _logger = loggerFactory.CreateLogger<GroupOfNodes>();
            // Hooked before loading, so nodes added while the model loads already get the
            // videowall check delegate and drive the aggregate flags.
            Devices.CollectionChanged += Nodes_CollectionChanged;
            Devices.ItemPropertyChanged += Nodes_ItemPropertyChanged;
            _videowallData.ItemUpdated += VideowallDataOnItemUpdated;
            _videowallData.ItemRemoved += VideowallDataOnItemRemoved;

            // A group with no record gets a fresh GUID id, so the GetByGroupId lookups below have
            // a key.
            data ??= new Group
            {
                Id = Guid.NewGuid().ToString()
            };

            // Loading runs fire-and-forget, so the constructor returns before nodes and walls are
            // filled in.
            UpdateFromModel(data);
        }

        /// <summary>
        /// Maps each receiving node to the node it currently takes its stream from.
        /// </summary>
        public IReadOnlyDictionary<NodeController, NodeController> RoutingState =>
            Destinations.ToDictionary(s => s, s => s.CurrentSource);


        private void VideowallDataOnItemRemoved(Videowall item)
        {
            // Events for walls of other groups are ignored.
            if (item.GroupId == Id)
            {
                // Disabling is started without waiting, so the wall leaves the list and the change
                // is raised before the nodes have answered.
                DisableVideoWallWithIdCheck(item).FireAndForgetSafeAsync(this);
                WallDeviceGroups.Remove(item);
                OnWallDeviceGroupChange();
            }
        }

        private void VideowallDataOnItemUpdated(Videowall item)
        {
            if (item.GroupId == Id)
            {
                WallDeviceGroups.AddOrUpdate(item);
                OnWallDeviceGroupChange();
            }
        }

        #region Manage Node

        private void Nodes_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Each added node gets this group's VideowallIsValid, so nodes check ids against this
            // group's devices and walls; removed nodes are left as they are.
            if (e.NewItems != null)
                foreach (NodeController c in e.NewItems)
                    c.VideoWallIsValid = VideowallIsValid;
        }

        private void Nodes_ItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only Online and Enabled changes matter; any other property change is ignored.
            switch (e.PropertyName)
            {
                case nameof(NodeController.Online):
                    CheckOnline();
                    break;
                case nameof(NodeController.Enabled):
                    CheckEnabled();
                    break;
            }
        }

        public async Task<NodeController> AddOrUpdateNode(Node data)
        {
            // A zero port falls back to the model's default port from its DeviceTypeAttribute; an
            // explicit port such as 8080 is kept.
            var port = data.Port == default
                ? EnumHelper.GetAttributeOfType<DeviceTypeAttribute>(Model).Port
                : data.Port;

            NodeController node;
            // Nodes are matched on hostname and resolved port; a match is updated in place,
            // otherwise a new node is added to Devices and then enabled.
            if (Devices.CheckIfNodeExist(data.Hostname, port))
            {
                node = Devices.GetNode(data.Hostname, port);
                node.UpdateViewController(data.Name, data.ButtonColor, data.Number);
                await node.UpdateController(data.Hostname, data.Port, data.Username, data.Password);
            }
            else
            {
                node = new(data, _loggerFactory);
                Devices.Add(node);
                await node.Enable();
            }

            return node;
        }

        #endregion

        #region UpdateModel

        public void UpdateFromModel(Group data)
        {
            UpdateModelAsync(data).FireAndForgetSafeAsync(this);
        }

        /// <summary>
        /// Raises change notifications for every field read from the record before loading, then
        /// loads nodes and then videowalls, with ct passed to both steps.
        /// </summary>
        public async Task UpdateModelAsync(Group data, CancellationToken ct = default)
        {
            Guard.IsNotNull(data, nameof(data));
            _data = data;
            OnPropertyChanged(nameof(Id));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(SerialNumber));
            OnPropertyChanged(nameof(Authorized));
            OnPropertyChanged(nameof(Model));

            await this.UpdateNodes(_nodeData.GetByGroupId(Id), ct, _loggerFactory).ConfigureAwait(false);
            await this.UpdateVideowalls(_videowallData.GetByGroupId(Id), _videowallParamsData, ct).ConfigureAwait(false);
        }

        #endregion

        #region Properties

        public eDeviceModels Model => _data.DeviceModel;
        public string Name
        {
            get => _data.Name;
            // SetProperty writes through the callback into _data and raises PropertyChanged only
            // when the value differs.
            internal set => SetProperty(_data.Name, value, _data, (d, n) => d.Name = n);
        }

        public virtual string Id
        {
            get => _data.Id;
            internal set => SetProperty(_data.Id, value, _data, (d, n) => d.Id = n);
        }

        public string SerialNumber
        {
            get => _data.SerialNumber;
            internal set => SetProperty(_data.SerialNumber, value, _data, (d, n) => d.SerialNumber = n);
        }

        public bool Authorized => _data.Authorized;


        /// <summary>
        /// Both are filtered from Devices on each enumeration, so they always reflect the current
        /// collection.
        /// </summary>
        public IEnumerable<NodeController> Sources => Devices.IsTransmitter();
        public IEnumerable<NodeController> Destinations => Devices.IsReceiver();

        internal void OnWallDeviceGroupChange()
        {
            OnPropertyChanged(nameof(WallDeviceGroups));
        }

        public async Task Enable(CancellationToken ct)
        {
            // Enables all nodes at once. If every node then reports enabled and their firmware
            // versions differ, each node below the highest version, except those reporting -1, is
            // told to update; for versions 1.2, 1.2 and 1.5 both 1.2 nodes get the message.
            await Task.WhenAll(Devices.Select(x => x.Enable(ct)));

            bool allEnabled = Devices.All(x => x.Enabled);
            IEnumerable<float> fwVersions = Devices.Select(y => y.FwVersion).Distinct();

            if (allEnabled && fwVersions.Count() != 1)
            {
                foreach (NodeController node in Devices.Where(y => y.FwVersion < fwVersions.Max() && y.FwVersion != -1))
                {
                    node.SendMessageToViewModel("Please update device firmware");
                }
            }
        }

        public async Task Disable() => await Task.WhenAll(Devices.Select(x => x.Disable()));

        public void CheckEnabled()
        {
            // True only if every node is enabled, so an empty group counts as enabled; CheckOnline
            // needs at least one online node, so an empty group is offline.
            Enabled = Devices.All(x => x.Enabled);
        }

        public void CheckOnline() => Online = Devices.Any(x => x.Online);


        #endregion


        public bool HasOnlineProperty => true;

        /// <summary>
        /// Valid only when both ids are non-blank and name a node and a wall that belong to this
        /// group.
        /// </summary>
        public bool VideowallIsValid(string nodeId, string vwId) =>
            !string.IsNullOrWhiteSpace(nodeId)
            && !string.IsNullOrWhiteSpace(vwId)
            && Devices.Any(n => n.Id == nodeId) && WallDeviceGroups.Any(v => v.Id == vwId);


        public async Task Route(eSignalType type, NodeController source, NodeController destination)
        {
            // The type argument is not used; routing always uses NodeController.EnabledTypes. A route
            // the receiver does not take throws, so the page keeps the receiver's old source.
            if (!await destination.Route(source.StreamIp, NodeController.EnabledTypes))
                ThrowHelper.ThrowInvalidOperationException($"{destination.Name} did not take the route");
        }

        /// <summary>
        /// Starts each route while reading enabled pairs of this preset, node pairs first and then
        /// wall pairs, and waits for all of them at the end; a failing route faults the whole call.
        /// </summary>
        public async Task Route(Preset preset)
        {
            var tasks = new List<Task>();
            await foreach (var presetPair in _presetPairs.GetItems(x => x.PresetId == preset.Id && x.Enabled))
            {
                tasks.Add(this.Route(NodeController.EnabledTypes,
                    source: Sources.GetById(presetPair.SourceId),
                    destination: Destinations.GetById(presetPair.DestinationId)));
            }

            await foreach (var presetPair in _vwPresetpairs.GetItems(x => x.PresetId == preset.Id && x.Enabled))
            {
                tasks.Add(this.Route(NodeController.EnabledTypes,
                    source: Sources.GetById(presetPair.SourceId),
                    WallDeviceGroups.GetById(presetPair.DestinationId)));
            }

            await Task.WhenAll(tasks);
        }

        public async Task Route(eSignalType type, NodeController source, params NodeController[] destinations)
        {
            // The source address is read once and sent to all destinations at once; their boolean
            // results are not checked here.
            var ip = source.StreamIp;

            await Task.WhenAll(destinations.Select(d => d.Route(ip, NodeController.EnabledTypes)));
        }

        public async Task Route(eSignalType[] signalTypes, IConnectorBase source, Videowall group)
        {
            // Finds the source node by connector, sends its stream to each wall node together with
            // that node's wall parameters, and returns 600 ms after all nodes have answered.
            var ip = Sources.GetById(source).StreamIp;

            await Task.WhenAll((await GetVideowallNodes(group).Select(x => x.Item2.Route(ip,
                NodeController.EnabledTypes, x.Item1)).ToArrayAsync()));

            await Task.Delay(600);
        }

        private IAsyncEnumerable<(NodeVideowallParameters, NodeController)> GetVideowallNodes(Videowall group)
        {
            // Pairs each parameter row of the wall with the node in Devices whose id matches the
            // row's DestinationId; rows are read lazily as the caller enumerates.
            return _videowallParamsData.GetItems(x => x.VideowallId == group.Id).Select(x =>
                (x, Devices.GetById(x.DestinationId)));
        }

        public IAsyncEnumerable<(NodeVideowallParameters, Videowall)> GetNodeVideowalls(NodeController node)
        {
            // Works the other way round: lists every wall that has a parameter row for this node.
            return _videowallParamsData.GetItems(x => x.DestinationId == node.Id).Select(x =>
                (x, WallDeviceGroups.GetById(x.VideowallId)));
        }

        public Task<bool> EnableVideoWall(NodeController destination, NodeVideowallParameters parameters,
            CancellationToken ct = default)
        {
            return destination.EnableVideoWall(parameters, ct);
        }

        public Task<bool> DisableVideoWall(NodeController destination, CancellationToken ct = default)
        {
            return destination.DisableVideoWall(ct);
        }

        public async Task<bool> DisableVideoWall(Videowall vw, CancellationToken ct = default)
        {
            // True only if every node of the wall reports success; a wall with no parameter rows
            // gives true.
            return (await Task.WhenAll(await GetVideowallNodes(vw)
                .Select(x => x.Item2.DisableVideoWall(ct)).ToArrayAsync())).All(x => x);
        }

        public async Task<bool> DisableVideoWallWithIdCheck(Videowall vw, CancellationToken ct = default)
        {
            // Only nodes whose current VideowallId is this wall are disabled, so nodes already on
            // another wall keep it; no matching node gives true.
            return (await Task.WhenAll(await GetVideowallNodes(vw).Where(x => x.Item2.VideowallId == vw.Id)
                .Select(x => x.Item2.DisableVideoWall(ct))
                .ToArrayAsync())).All(x => x);
        }

        public Task Poll()
        {
            // Does no work and completes at once.
            return Task.CompletedTask;
        }

        #region NodeController

        public NodeController GetNewNode()
        {
            // The new node takes host, port and credentials from the model's defaults, gets a
            // fresh GUID, an empty name and the default colour, and is not enabled.
            var deviceAttribute = EnumHelper.GetAttributeOfType<DeviceTypeAttribute>(Model);
            var retval = new NodeController(Id,
                Guid.NewGuid().ToString(),
                deviceAttribute.Host,
                deviceAttribute.Port,
                deviceAttribute.Username,
                deviceAttribute.Password,
                string.Empty, Constants.ColorsBase.Default, 0, default, _loggerFactory)
            {
                Number = Devices.Count()
            };
            // Number was set to the count before this add, so with three nodes the new one gets 3;
            // adding it also runs Nodes_CollectionChanged.
            Devices.Add(retval);
            return retval;
        }

        #endregion

        public void HandleError(Exception ex)
        {
            // Logs the exception with an empty message text.
            _logger.LogError(ex, "");
        }

        #region Equality

        public bool Equals(GroupOfNodes? other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Two distinct instances are equal when their group records and both collections
            // compare equal through their own Equals.
            return _data.Equals(other._data) && Devices.Equals(other.Devices) && WallDeviceGroups.Equals(other.WallDeviceGroups);
        }

        public bool Equals(IVideoWallDevice<Group, NodeController, NodeController, Videowall, NodeVideowallParameters, Preset>? obj)
        {
            // Only another GroupOfNodes can be equal; any other implementation of the interface
            // gives false.
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is GroupOfNodes objCasted && Equals(objCasted);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj is GroupOfNodes objCasted && Equals(objCasted);
        }

        public override int GetHashCode()
        {
            // Mixes the same three members that Equals compares, multiplying by 397 between them,
            // so instances that are equal get the same hash.
            return (_data.GetHashCode() * 397 ^ Devices.GetHashCode()) * 397 ^ WallDeviceGroups.GetHashCode();
        }

        public event FailedToConnect? FailedToConnect;
        #endregion
    }
}
