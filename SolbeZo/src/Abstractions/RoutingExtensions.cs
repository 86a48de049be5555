/*
 * Adds multi-signal routing to matrix mixers by issuing one Route call per signal type and
 * awaiting them all together.
 */
using System.Linq;
using System.Threading.Tasks;
using SolbeZo.Shared;

namespace SolbeZo.Abstractions
{
    internal static class RoutingExtensions
    {
        public static Task Route<TData, TSrc, TDest, TPreset>(this IMatrixMixer<TData, TSrc, TDest, TPreset> device, eSignalType[] Type, TSrc source, params TDest[] destinations)
            where TData : IAlbetixDevice<eDeviceModels>
            where TSrc : IConnectorBase
            where TDest : IConnectorBase
            where TPreset : IGenericPresetData
        {
            // WhenAll enumerates the Select, so every call starts before any is awaited; with two
            // signal types both routes run concurrently and the task fails if either fails, and an
            // empty array gives an already completed task.
            return Task.WhenAll(Type.Select(x => device.Route(x, source, destinations)));
        }

        public static Task Route<TData, TSrc, TDest, TPreset>(this IMatrixMixer<TData, TSrc, TDest, TPreset> device, eSignalType[] Type, TSrc source, TDest destination)
            where TData : IAlbetixDevice<eDeviceModels>
            where TSrc : IConnectorBase
            where TDest : IConnectorBase
            where TPreset : IGenericPresetData
        {
            // Same fan-out as above, for a single destination.
            return Task.WhenAll(Type.Select(x => device.Route(x, source, destination)));
        }
    }
}
