/*
 * Declares a display device with a group id, a receiver id and a power State; SetPower reports its
 * outcome as a bool.
 */
using SolbeZo.Shared;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IGenericDisplay : IGenericDeviceBase<eDisplayModel>, INotifyPropertyChanged, IWithId
    {
        string GroupId { get; }
        string ReceiverId { get; }
        bool State { get; }

        Task<bool> SetPower(bool state, CancellationToken cts);
    }
}
