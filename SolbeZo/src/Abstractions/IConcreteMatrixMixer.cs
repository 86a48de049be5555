using SolbeZo.Data;

namespace SolbeZo.Abstractions;

/// <summary>
/// A running matrix mixer: what the device repository builds from a stored MatrixMixer row and what
/// the matrix screens drive. Every [SupportedDevice] matrix driver implements it, since the
/// repository only picks up types assignable to it.
/// </summary>
internal interface IConcreteMatrixMixer : IMatrixMixer<MatrixMixer, Connector, Connector, RoutingPreset>, IAsyncDisposable
{
}
