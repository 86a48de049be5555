/*
 * View model of a display tied to a receiver. It has a boolean state and cancellable async toggle
 * and set calls that return a bool.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions;

public interface IGenericDisplayViewModel: IWithId, IViewModelBase, IEquatable<IGenericDisplayViewModel>
{
    string ModelName { get; }
    string ReceiverName { get; }
    string ReceiverId { get; }
    Task<bool> ToggleState(CancellationToken ct);
    Task<bool> SetState(bool state, CancellationToken ct);
    bool State { get; }
}
