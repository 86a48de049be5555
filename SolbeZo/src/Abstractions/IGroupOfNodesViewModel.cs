using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

/// <summary>
/// View model of a group of AST nodes (<see cref="IGroupOfNodes"/>): its nodes as sources and
/// destinations, its video walls and its presets.
/// </summary>
internal interface IGroupOfNodesViewModel<TData, TNode, TDevice, TController, TSource, TDest, TVwDest, TPreset,
    TPresetDestination, TVwData, TVwParams, TPresetData> : IMainViewModel<TData, TDevice>
{
}
