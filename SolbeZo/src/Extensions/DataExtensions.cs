/*
 * Reads a routing preset's enabled input/output pairs from a cloud table and reshapes them: as an
 * output-to-input dictionary, a stream of pairs, or inputs grouped with their outputs.
 */
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Data;

namespace SolbeZo.Extensions;

internal static class DataExtensions
{
    public static IAsyncEnumerable<InputOutputPair> GetEnabledPairs(this RoutingPreset preset,
        ICloudTable<InputOutputPair> ioPairs) =>
        ioPairs.GetItems(x => x.PresetId == preset.Id && x.Enabled);

    /// <summary>
    /// Keyed by output, so each output maps to one input; two enabled pairs with the same output
    /// fail with a duplicate-key error.
    /// </summary>
    public static ValueTask<Dictionary<int, int>> RoutingState(this RoutingPreset preset,
        ICloudTable<InputOutputPair> ioPairs) =>
        preset.GetEnabledPairs(ioPairs)
            .ToDictionaryAsync(x => x.Output, x => x.Input);

    public static IAsyncEnumerable<(int Output, int Input)> RoutingStateAE(this RoutingPreset preset,
        ICloudTable<InputOutputPair> ioPairs) =>
        preset.GetEnabledPairs(ioPairs)
            .Select(x => (x.Output, x.Input));

    /// <summary>
    /// For example, pairs (output 1, input 2) and (output 3, input 2) yield (2, [1, 3]).
    /// </summary>
    public static IAsyncEnumerable<(int Input, int[] Outputs)> RoutingStateByInputAE(this RoutingPreset preset,
        ICloudTable<InputOutputPair> ioPairs) =>
        preset.GetEnabledPairs(ioPairs)
            .GroupBy(x => x.Input)
            .Select(x => (x.Key, x.Select(y => y.Output).ToArray()));
}
