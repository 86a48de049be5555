namespace SolbeZo.Abstractions
{
    /// <summary>
    /// What every input, output, node and wall group offers as a routable button.
    /// </summary>
    public interface IConnectorBase : IWithId, IWithGroupId, IWithColor, IWithEnable, IWithName, IWithNumber
    {
    }
}
