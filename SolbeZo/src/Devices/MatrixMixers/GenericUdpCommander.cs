using SolbeZo.Abstractions;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// This is the base for UDP matrix commanders: a byte commander that also tells when a datagram it
/// could read came in.
/// </summary>
internal abstract class GenericUdpCommander : GenericByteCommander, IGenericUdpMatrixMixerCommander
{
    public abstract event EventHandler CommunicationSucceeded;

    public GenericUdpCommander(IMatrixMixer data) : base(data)
    {
    }
}
