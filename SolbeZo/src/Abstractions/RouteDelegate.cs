/*
 * Delegate shape for routing one signal type from a source to a destination asynchronously.
 */
using SolbeZo.Shared;
using System.Threading.Tasks;

namespace SolbeZo.Abstractions
{
    internal delegate Task RouteDelegate<TSrc, TDest>(eSignalType Type, TSrc source, TDest destination)
        where TSrc : IConnectorBase
        where TDest : IConnectorBase;
}
