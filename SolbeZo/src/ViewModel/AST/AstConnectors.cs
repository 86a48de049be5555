using Microsoft.Extensions.Logging;

using SolbeZo.Abstractions;
using SolbeZo.Devices.AST;

namespace SolbeZo.ViewModel.AST;

/// <summary>
/// A transmitter node as a routing source.
/// </summary>
internal sealed class AstSource(NodeController connector, ILogger<SourceConnectorViewModel<NodeController>> logger)
    : SourceConnectorViewModel<NodeController>(connector, logger);

/// <summary>
/// A receiver node as a routing destination.
/// </summary>
internal sealed class AstDest(NodeController connector, RouteDelegate<ISource, IDestination> routeHandler, bool hasDisplay,
    ILogger<DestinationConnectorViewModel<NodeController>> logger)
    : DestinationConnectorViewModel<NodeController>(connector, routeHandler, hasDisplay, logger, () => connector.VideowallId);
