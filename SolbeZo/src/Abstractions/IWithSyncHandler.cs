/*
 * Exposes a sync flag and an async setter for it.
 */
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IWithSyncHandler
    {
        bool SyncState { get; }

        Task SetSync(bool state);
    }
}
