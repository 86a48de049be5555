/*
 * Contract for matrix switcher drivers, in two layers. The non-generic layer exposes identity,
 * model, input and output counts, address, routing state, queue limits, capability flags and a
 * Feedback event, and accepts model updates. The generic layer adds Route overloads that return a
 * request container of type T. The UDP variant fixes T to byte-array containers and adds a success
 * event.
 */
using System;
using System.Collections.Generic;
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using SolbeZo.Transports;

namespace SolbeZo.Devices;

/// <summary>
/// Hands the caller the exception that stopped the connection.
/// </summary>
public delegate void FailedToConnect(Exception ex);

interface IGenericMatrixMixerCommander<T, TReq, TResp> : IGenericMatrixMixerCommander, ICommanderBase<T, TReq, TResp>
    where T : IRequestContainerBase<TReq, TResp>
{
    T Route(int In, IEnumerable<int> Out, eSignalType Type);
    T Route(int In, int Out, eSignalType Type);
    T Route(Dictionary<int, int> Routes, eSignalType Type);
}

interface IGenericMatrixMixerCommander
{
    event EventHandler<MatrixMixerRouteEventArgs> Feedback;
    string Id { get; }
    eDeviceModels Model { get; }
    int InputCount { get; }
    int OutputCount { get; }
    Dictionary<int,int> RoutingState { get; }
    string IP { get; }
    int Port { get; }
    bool RoutingWithDictionaryIsSupported { get; }
    bool RoutingWithArrayIsSupported { get; }
    ushort QueueRate { get; }
    ushort MaxConnections { get; }
    /// <summary>
    /// True: device feedback that arrives while a route is still queued is dropped, since the device
    /// reports the state from before that route.
    /// </summary>
    bool SkipFeedbackIfRouteIsInQueue => true;
    void UpdateModel(IMatrixMixer Data);
}

interface IGenericUdpMatrixMixerCommander : IGenericMatrixMixerCommander<GenericRequestContainer<byte[],byte[]>,byte[],byte[]>
{
    event EventHandler CommunicationSucceeded;
}
