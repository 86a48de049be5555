/*
 * Declares showing an on-screen message with RGBA color components, a timeout and a size.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IOSD
    {
        Task ShowOSD(string message, double R, double G, double B, double A, int timeout = 15, int size = 60, CancellationToken cts = default);
    }
}
