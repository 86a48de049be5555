using SolbeZo.Abstractions;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Base for the commanders of switchers driven over one TCP connection (GenericTcpMatrixMixer):
/// they build byte requests and parse what the connection receives.
/// </summary>
internal abstract class GenericTcpCommander : GenericByteCommander
{
    protected GenericTcpCommander(IMatrixMixer data) : base(data)
    {
    }
}
