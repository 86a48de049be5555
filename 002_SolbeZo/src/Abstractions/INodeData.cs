using SolbeZo.Shared;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored node of a group, reached over the network.
    /// </summary>
    public interface INodeData : IConnector, ITableData, IAlbetixDevice<eDeviceModels>, IWithNetworkDetails
    {
        new string Hostname { get; set; }
        new ushort Port { get; set; }
    }
}
