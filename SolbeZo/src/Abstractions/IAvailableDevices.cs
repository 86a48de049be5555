/*
 * Holds observable device view models and a cancellable async refresh of that list.
 */
using System.Threading;
using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

public interface IAvailableDevices
{
    TrulyObservableCollection<IMainViewModel> Devices { get; }
    Task Update(CancellationToken ct = default);
}
