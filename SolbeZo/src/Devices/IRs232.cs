/*
 * Contract for a device reached over RS-232: it updates settings and sends text or bytes,
 * returning the reply. Every call is awaitable and cancellable.
 */
using System.Threading.Tasks;

namespace SolbeZo.Devices;

public delegate void PowerSequence();
interface IRs232
{
    string Id { get; }
    Task Rs232UpdateSettings(Rs232Settings.Dto dto, System.Threading.CancellationToken cts);
    Task<string> Rs232Send(string command, System.Threading.CancellationToken cts);
    Task<byte[]> Rs232Send(byte[] command, System.Threading.CancellationToken cts);
    event PowerSequence InvokePowerSequence;
}
