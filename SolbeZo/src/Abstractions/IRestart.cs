/*
 * Declares an asynchronous restart with no arguments.
 */
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    public interface IRestart
    {
        Task Restart();
    }
}
