using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.Devices.MatrixMixers;

/// <summary>
/// Turns routes into a commander's requests, in the richest form the commander takes.
/// </summary>
internal static class MatrixMixerCommanderExtensions
{
    /// <summary>
    /// One request per input, carrying all the outputs it feeds.
    /// </summary>
    public static IAsyncEnumerable<T> RouteByArray<T, TReq, TResp>(this IAsyncEnumerable<(int Input, int[] Outputs)> routes,
        IGenericMatrixMixerCommander<T, TReq, TResp> commander, eSignalType type)
        where T : IRequestContainerBase<TReq, TResp> =>
        routes.Select(route => commander.Route(route.Input, route.Outputs, type));

    /// <summary>
    /// One request per output.
    /// </summary>
    public static IAsyncEnumerable<T> RouteOneByOne<T, TReq, TResp>(this IAsyncEnumerable<(int Output, int Input)> routes,
        IGenericMatrixMixerCommander<T, TReq, TResp> commander, eSignalType type)
        where T : IRequestContainerBase<TReq, TResp> =>
        routes.Select(route => commander.Route(route.Input, route.Output, type));

    /// <summary>
    /// One input to outputs: a single request when the commander takes an output array, otherwise
    /// one request per output, in list order.
    /// </summary>
    public static IEnumerable<T> RouteRequests<T, TReq, TResp>(this IGenericMatrixMixerCommander<T, TReq, TResp> commander,
        int input, IReadOnlyCollection<int> outputs, eSignalType type)
        where T : IRequestContainerBase<TReq, TResp> =>
        commander.RoutingWithArrayIsSupported
            ? [commander.Route(input, outputs, type)]
            : outputs.Select(output => commander.Route(input, output, type));

    /// <summary>
    /// A stored preset's enabled pairs: the whole preset as one dictionary request, else array
    /// requests, else one request per route.
    /// </summary>
    public static async IAsyncEnumerable<T> PresetRequests<T, TReq, TResp>(this IGenericMatrixMixerCommander<T, TReq, TResp> commander,
        RoutingPreset preset, ICloudTable<InputOutputPair> ioPairs, eSignalType type)
        where T : IRequestContainerBase<TReq, TResp>
    {
        if (commander.RoutingWithDictionaryIsSupported)
        {
            yield return commander.Route(await preset.RoutingState(ioPairs), type);
            yield break;
        }
        var requests = commander.RoutingWithArrayIsSupported
            ? preset.RoutingStateByInputAE(ioPairs).RouteByArray(commander, type)
            : preset.RoutingStateAE(ioPairs).RouteOneByOne(commander, type);
        await foreach (var request in requests)
            yield return request;
    }
}
