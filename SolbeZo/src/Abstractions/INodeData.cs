using SolbeZo.Shared;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored node of a group, reached over the network.
    /// </summary>
    public interface INodeData : IConnector, ITableData, IAlbetixDevice<eDeviceModels>, IWithNetworkDetails,
        IWithGroupIdSetter
    {
        new string Hostname { get; set; }
        new ushort Port { get; set; }
        new string Username { get; set; }
        new string Password { get; set; }
    }
}
