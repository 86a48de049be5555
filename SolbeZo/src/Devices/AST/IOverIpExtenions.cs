using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Data.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Net;

namespace SolbeZo.Devices.AST;

#nullable enable

/// <summary>
/// Provides extension methods for <see cref="IOverIP{TData, TNodeData, TNode, TVwDeviceGroup, TVwDestParam, TPreset}"/> to streamline
/// video wall grid generation, node synchronization, signal routing, and OSD (on-screen display) operations.
/// </summary>
/// <remarks>
/// This class extends the behavior of <see cref="GroupOfNodes"/> instances and their associated
/// <see cref="NodeController"/> objects, enabling dynamic updates from Cloud nodes and videowall configurations.
/// It supports asynchronous enumeration and node lifecycle management within the SolbeZo architecture.
/// </remarks>
internal static class IOverIpExtenions
{
    /// <summary>
    /// The scale factor for the x and y. This has the effect of increasing accuracy in systems that don't support floating point or decimal math
    /// </summary>
    /// <remarks>Officially encoders don't support floating point arithmetic, unofficially they do so there is no 
    /// harm in making this always 10000, it just may increase accuracy to allow for floating point</remarks>
    public const int SCALE = 10000;
    /// <summary>
    /// Populates the TopLeft and BottomRight properties of each <see cref="NodeVideowallParameters"/> based on its position
    /// and the inferred full video wall resolution (from the screens' own sizes, 1920x1080 where unknown).
    /// </summary>
    /// <param name="parameters">The videowall parameters to process.</param>
    /// <returns>The modified parameter collection, enriched with the scaled corner coordinates.</returns>
    public static IEnumerable<NodeVideowallParameters> UpdateValues(this IEnumerable<NodeVideowallParameters> parameters)
    {
        // Wall size is the far edge of the furthest cell at each cell's own size (-1 counting as
        // 1920x1080). For example, a 2x2 wall of 1920x1080 cells gives 3840x2160. An empty input
        // makes Max throw when the first item is requested.
        int Xtotal = parameters.Select(x => (x.PositionX + 1) * (x.DisplayWidth == -1 ? 1920 : x.DisplayWidth)).Max();
        int Ytotal = parameters.Select(x => (x.PositionY + 1) * (x.DisplayHeight == -1 ? 1080 : x.DisplayHeight)).Max();

        foreach (NodeVideowallParameters param in parameters)
        {
            // -1 means the size is unknown and falls back to the default cell size. This changes
            // the caller's object.
            if (param.DisplayHeight == -1) param.DisplayHeight = 1080;
            if (param.DisplayWidth == -1) param.DisplayWidth = 1920;

            var startX = param.PositionX * param.DisplayWidth;
            var startY = param.PositionY * param.DisplayHeight;

            var endX = startX + param.DisplayWidth;
            var endY = startY + param.DisplayHeight;

            // Coordinates are scaled to a 0-10000 range and truncated. For example, the cell at
            // (1,0) on a 2x2 wall gets TopLeft 5000,0 and BottomRight 10000,5000.
            param.TopLeftX = (int)(SCALE * ((decimal)startX / Xtotal));
            param.TopLeftY = (int)(SCALE * ((decimal)startY / Ytotal));
            param.BottomRightX = (int)(SCALE * ((decimal)endX / Xtotal));
            param.BottomRightY = (int)(SCALE * ((decimal)endY / Ytotal));
            // Lazy: nothing is computed or changed until the caller enumerates the result.
            yield return param;
        }
    }
    /// <summary>
    /// Synchronizes included AST cloud nodes, creating new NodeControllers and disabling
    /// controller objects tied to removed or invalid cloud node data.
    /// </summary>
    /// <param name="model">The group of nodes to modify.</param>
    /// <param name="nodes">A record of the cloud nodes to sync.</param>
    /// <param name="cts">
    /// Propagated from caller to stop the operation.
    /// </param>
    /// <param name="loggerFactory">A logger factory.</param>
    public static async Task UpdateNodes(this GroupOfNodes model,
    IAsyncEnumerable<Node> nodes, CancellationToken cts, ILoggerFactory loggerFactory)
    {
        // Every cloud node is added or updated at once. The results list which Ids are still
        // valid.
        var currentNodes = await Task.WhenAll(await nodes.Select(x => model.AddOrUpdateNode(x)).ToArrayAsync());
        // ToArray takes a snapshot, so removing items does not change the collection being looped
        // over.
        foreach (var old in model.Devices.Where(x => !currentNodes.Any(y => y.Id == x.Id)).ToArray())
        {
            try
            {
                await old.Disable();
            }
            finally
            {
                // The node is removed even if Disable throws, so a device that fails still leaves
                // the model.
                model.Devices.Remove(old);
            }
        }
    }
    /// <summary>
    /// Synchronizes the videowalls claimed in the cloud with the local vw collection.
    /// Any claimed by the server must be added. Any present locally but not on the cloud server will be removed.
    /// </summary>
    /// <param name="model">The group of nodes to modify.</param>
    /// <param name="Videowalls">An record with all videowalls in the cloud.</param>
    /// <param name="vwParams">Videowall parameters for each cloud videowall</param>
    /// <param name="cts">
    /// For API Calls to stop when the model will be reinitialized.
    /// </param>
    public static async Task UpdateVideowalls(this GroupOfNodes model, IAsyncEnumerable<Videowall> Videowalls, ICloudTable<NodeVideowallParameters> vwParams, CancellationToken cts)
    {
        // For each videowall being removed, every receiver assigned to it is taken out of
        // videowall mode.
        await model.WallDeviceGroups.UpdateCollection(Videowalls, true, async old =>
        {
            await foreach (var param in vwParams.GetItems(x => x.VideowallId == old.Id))
            {
                // If no device has DestinationId, this call gets whatever GetById returns for a
                // missing Id.
                await model.Devices.GetById(param.DestinationId).DisableVideoWall(cts);
            }
        });
        // Raised after the collection update completes, so listeners see the final set.
        model.OnWallDeviceGroupChange();
    }

    /// <summary>
    /// Generates a new GUID for the Id of the preset pair if it is null or whitespace,
    /// and sets the PresetId to the given value if it is null or whitespace.
    /// </summary>
    /// <param name="preset">The preset pair to update.</param>
    /// <param name="PresetId">The Id of the preset the pair belongs to.</param>
    internal static void SetPresetPairId(this PresetPair preset, string PresetId)
    {
        if (string.IsNullOrWhiteSpace(preset.Id))
        {
            preset.Id = Guid.NewGuid().ToString();
        }
        if (string.IsNullOrWhiteSpace(preset.PresetId))
        {
            preset.PresetId = PresetId;
        }
    }

    /// <summary>
    /// Asynchronously adds a new NodeController to the model group, using host and port as identifiers.
    /// </summary>
    /// <typeparam name="TData">
    /// An AST Node object from the local or cloud database.
    /// </typeparam>
    /// <typeparam name="TNode">
    /// An intstance of a class implementing on of the IOverIP interfaces.
    /// </typeparam>
    /// <typeparam name="TVwDeviceGroup">
    /// An instance of a cvlass implementing the interface: <see cref="IVwGroup"/>
    /// </typeparam>
    /// <typeparam name="TVwDestParam">
    /// An instance of the class: <see cref="NodeVideowallParameters"/>
    /// </typeparam>
    /// <typeparam name="TNodeData">
    /// An instance of the class: <see cref="NodeData"/>
    /// </typeparam>
    /// <typeparam name="TPreset">
    /// An instance of the class: <see cref="PresetCollection"/>
    /// </typeparam>
    /// <param name="model">The group of nodes to modify.</param>
    /// <param name="host">The IP address of the device.</param>
    /// <param name="port">
    /// The target port. Initialized to zero, in this case the
    /// object with initialize with the default port.
    /// </param>
    /// <param name="configProvider">
    /// An instance of the class that implements <see cref="ICloudTable{TData}"/>
    /// </param>
    /// <param name="cts">
    /// For API Calls to stop after the node has been initialized to ensure
    /// the model doesn't have the device node added.
    /// </param>
    /// <returns>
    /// A new IIpNodeDevice object, initialized with the default port for that device type.
    /// If identical hostname and port are found it will return the object with existing values.
    /// </returns>
    public static async Task<TNode> AddNodeByIp<TData, TNode, TVwDeviceGroup, TVwDestParam, TPreset, TNodeData>(this IOverIP<TData, TNodeData, TNode, TVwDeviceGroup, TVwDestParam, TPreset> model,
     IPAddress host, CancellationToken cts, ICloudTable<TNodeData> configProvider, ushort port = 0)
        where TData : IAlbetixGroupDevice<eDeviceModels, TNodeData>
        where TNode : IIpNodeDevice
        where TVwDeviceGroup : IVwGroup
        where TVwDestParam : IVideoWallDestinationParameters
        where TPreset : IGenericVwPresetData
        where TNodeData : INodeData, new()
    {
        // Matches by hostname only, ignoring port, so any existing node on that host is returned.
        var Node = model.Devices.FirstOrDefault(x => x.Hostname == host.ToString());   //dangerous but because null check
        if (Node is not null)
        {
            return Node;
        }

        // A port of 0 matches a stored record on any port for the host.
        TNodeData data = await configProvider.GetItems((e) => port == 0 ? e.Hostname == host.ToString() : e.Hostname == host.ToString() && e.Port == port).FirstOrDefaultAsync(cts);
        if (data is null)
        {
            // A new record takes the group model's default port (when none is given) and login.
            var defaults = EnumHelper.GetAttributeOfType<DeviceTypeAttribute>(model.Model);
            data = new TNodeData();
            data.Hostname = host.ToString();
            data.Port = port == 0 ? defaults.Port : port;
            data.Username = defaults.Username;
            data.Password = defaults.Password;
            // A new record gets its group and Id before being saved, so it is stored with both
            // keys.
            data.SetGroupId(model.Id);
            await configProvider.CreateItem(data, cts);
        }
        // The group builds the node, adds it to Devices and enables it; it stays in Devices even if
        // enabling fails.
        TNode node = await model.AddOrUpdateNode(data);
        if (cts.IsCancellationRequested)
        {
            // A cancelled call takes the node it added out of the model again and returns default
            // (null for reference types).
            await node.Disable();
            model.Devices.Remove(node);
            return default;
        }
        return node;
    }
    public static async Task<bool> Route(this NodeController dest, string streamIp, IEnumerable<SolbeZo.Shared.eSignalType> signalType, NodeVideowallParameters? vwparams = null, CancellationToken cts = default)
    {
        // Only receivers can be routed. Any other type throws.
        if (dest.Type != Shared.eNodeType.receiver)
        {
            ThrowHelper.ThrowArgumentOutOfRangeException(nameof(dest.Type), dest.Type, "Method is only valid for receivers");
        }
        bool requestVideowallSet = false;
        // No parameters means the route is full-screen, so videowall mode is cleared first. A new
        // wall Id, or a receiver not yet in videowall mode, makes it join the wall.
        if (vwparams is null && dest.IsInVideoWallMode)
        {
            requestVideowallSet = await dest.DisableVideoWall(cts);
        }
        else if (vwparams is not null && (dest.VideowallId != vwparams.VideowallId || !dest.IsInVideoWallMode))
        {
            requestVideowallSet = await dest.EnableVideoWall(vwparams, cts);
        }
        else
        {
            requestVideowallSet = true; //the device is already in the requested videowall mode
        }

        // The stream is switched only after the videowall mode is confirmed, so the receiver never
        // shows the stream with the wrong layout.
        if (requestVideowallSet)
        {
            var state = await dest.SetStream(signalType, streamIp, cts);
            return state == eLinkManagerState.Connected;
        }
        dest.SendMessageToViewModel("We couldn't change videowall settings on device");
        return false;
    }

    /// <summary>
    /// Shows text osn the device screen using "IOSD"  *as long as the device supports it'
    /// </summary>
    /// <param name="message">The message to display</param>
    /// <param name="color">The color of the message`in hex</param>
    /// <param name="timeout">Seconds to display text</param>
    /// <param name="size">Unknown</param>
    /// <param name="cts"></param>
    public static Task ShowOSD(this IOSD Controller, string message, string color, int timeout = 15, int size = 60, CancellationToken cts = default)
    {
        // The hex string is split into r, g, b and m, which are passed on to the device's ShowOSD.
        var (r, g, b, m) = ColorExtensions.FromHex(color);
        return Controller.ShowOSD(message, r, g, b, m, timeout, size, cts);
    }
    /// <summary>
    /// Shows the display name on the screen
    /// </summary>
    /// <param name="Controller"></param>
    /// <returns></returns>
    public static Task ShowDeviceName(this IIpNodeDevice Controller) 
        => Controller.ShowOSD(Controller.Name, Controller.ButtonColor);
}
