/*
 * Declares a group device over IP that holds its node devices in an observable collection. Callers
 * can add or update a node from node data, create a blank node, and list videowall entries for a
 * node as pairs of destination parameters and wall group.
 */
using SolbeZo.Devices;
using SolbeZo.Shared;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A group of nodes; its model gives new nodes their default port and login.
    /// </summary>
    internal interface IOverIP<TGroupData, TNodeData> : IGenericDeviceBase<eDeviceModels>
    {
    }

    /// <summary>
    /// Node data must have a parameterless constructor, so blank node data can be created without
    /// arguments.
    /// </summary>
    internal interface IOverIP<TGroupData, TNodeData, TNode, TVwDeviceGroup, TVwDestParam, TPreset> : IOverIP<TGroupData, TNodeData>
        where TGroupData : IAlbetixGroupDevice<eDeviceModels, TNodeData>
        where TNodeData : INodeData, IAlbetixDevice<eDeviceModels>, new()
        where TNode : IIpNodeDevice
        where TVwDeviceGroup : IVwGroup
        where TVwDestParam : IVideoWallDestinationParameters
        where TPreset : IGenericVwPresetData
    {
        new TrulyObservableCollection<TNode> Devices { get; }


        Task<TNode> AddOrUpdateNode(TNodeData data);
        TNode GetNewNode();
        IAsyncEnumerable<(TVwDestParam, TVwDeviceGroup)> GetNodeVideowalls(TNode node);
    }
}
