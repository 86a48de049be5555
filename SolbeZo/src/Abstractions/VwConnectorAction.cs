using SolbeZo.Data.VideoWall;

namespace SolbeZo.Abstractions;

/// <summary>
/// A command argument for a cascade output: the connector and the value to set on it.
/// </summary>
public record VwConnectorAction<T>(VwConnector connector, T arg);
