using SolbeZo.Data.AST;
using SolbeZo.Devices.AST;

namespace SolbeZo.Abstractions;

/// <summary>
/// A group of AST nodes: its transmitters are the sources, its receivers the destinations, and its
/// video walls are made of receivers.
/// </summary>
internal interface IGroupOfNodes : IOverIP<Group, Node, NodeController, Videowall, NodeVideowallParameters, Preset>,
    IVideoWallDevice<Group, NodeController, NodeController, Videowall, NodeVideowallParameters, Preset>
{
}
