/*
 * Declares a standby State with toggle and explicit set operations.
 */
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IWithStandby
    {
        bool State { get; }
        Task ToggleStandby();
        Task Standby(bool state);
    }
}
