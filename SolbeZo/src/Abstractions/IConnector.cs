namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored connector of a device: an input or an output by its node type.
    /// </summary>
    public interface IConnector : IConnectorBase, IWithNodeType
    {
        /// <summary>
        /// The connectors of these devices all carry video.
        /// </summary>
        bool CanRouteVideo => true;
    }
}
