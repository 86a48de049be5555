/*
 * Declares a matrix mixer that routes a source to one or more destinations for a signal type, or
 * applies a stored preset, and exposes its sources, destinations and current routing. It
 * re-declares Data, Poll and two events with new, so callers see the typed data and these events
 * through this interface.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SolbeZo.Devices;
using SolbeZo.Shared;

namespace SolbeZo.Abstractions
{
    internal interface IMatrixMixer<TData, TSrc, TDest, TPreset> : IGenericDevice<eDeviceModels, TData>
        where TData : IAlbetixDevice<eDeviceModels>
        where TSrc : IConnectorBase
        where TDest : IConnectorBase
        where TPreset : IGenericPresetData
    {
        Task Route(eSignalType Type, TSrc source, params TDest[] destinations);

        Task Route(eSignalType Type, TSrc source, TDest destination);

        Task Route(TPreset preset);

        IEnumerable<TSrc> Sources { get; }

        IEnumerable<TDest> Destinations { get; }

        new TData Data { get; }

        /// <summary>
        /// Keyed by destination, so each destination maps to at most one source at a time.
        /// </summary>
        IReadOnlyDictionary<TDest, TSrc> RoutingState { get; }

        new Task Poll();

        new event RoutingFeedback Feedback;
        new event FailedToConnect FailedToConnect;
    }

    /// <summary>
    /// A stored matrix mixer row: the commanders read its model, id, address and login from here.
    /// </summary>
    internal interface IMatrixMixer : IAlbetixDevice<eDeviceModels>, IWithNetworkDetails
    {
        int InputCount { get; }
        int OutputCount { get; }
    }
}
