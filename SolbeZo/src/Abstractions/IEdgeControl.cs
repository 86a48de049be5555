/*
 * Declares a device edge setting held as X and Y coordinates.
 */
using SolbeZo.Shared;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal interface IEdgeControl
    {
        int X { get; }
        int Y { get; }

        Task SetEdge(int X, int Y);
    }
}
