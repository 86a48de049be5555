/*
 * Declares an asynchronous Reboot operation with no arguments.
 */
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IWithReboot
    {
        Task Reboot();
    }
}
