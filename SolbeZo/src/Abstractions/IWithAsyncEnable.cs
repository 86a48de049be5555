using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IWithAsyncEnable : IWithEnable
    {
        /// <summary>
        /// Trys to poll and enable device
        /// </summary>
        Task Enable(CancellationToken ct = default);

        /// <summary>
        /// Simply disables device
        /// </summary>
        Task Disable();
    }
}
