namespace SolbeZo.Abstractions
{
    /// <summary>
    /// A stored connector of a device: an input or an output by its node type.
    /// </summary>
    public interface IConnector : IConnectorBase, IWithNodeType
    {
    }
}
