/*
 * Gives the base connector editing page the stored connectors of one matrix switcher, of one
 * connector type.
 */
using Microsoft.Extensions.Logging;
using Prism.Ioc;
using SolbeZo.Abstractions;
using SolbeZo.Data;

namespace SolbeZo.ViewModel.MatrixMixer.Settings;

/// <summary>
/// The inputs or outputs of one matrix switcher.
/// </summary>
internal sealed class Connectors : EditConnectorsViewModel<Connector, ConnectorEditorViewModel<Connector>>
{
    public Connectors(ILogger<EditConnectorsViewModel<Connector, ConnectorEditorViewModel<Connector>>> logger, ICloudTable<Connector> cp, IContainerProvider containerProvider)
        : base(logger, cp, containerProvider) { }

    /// <summary>
    /// Only connectors whose GroupId equals the page's Id and whose Type matches are returned.
    /// </summary>
    internal override IAsyncEnumerable<Connector> GetConnectors() =>
        configProvider.GetItems(c => c.GroupId == Id && c.Type == Type);
}
