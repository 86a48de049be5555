using SolbeZo.Abstractions;

namespace SolbeZo.Devices.Displays;

#nullable enable

/// <summary>
/// Represents a LG 49KVW display, 
/// providing specific implementation of the generic display behaviours.
/// </summary>
/// <remarks>
/// This class supports turning the display on and off and ensures 
/// that the command is awaited before updating internal state.
/// </remarks>
[SolbeZo.Shared.SupportedDisplays(Shared.eDisplayModel.LG494KVW)]
internal class LG494KVW(string id, string groupId, string connectorId, IRs232 deviceLink, IErrorHandler errorHandler) : GenericRs232Display(id, groupId, connectorId, new LG494KVWCommander(), deviceLink, errorHandler)
{
    /// <summary>
    /// Matches the model named in the SupportedDisplays attribute above.
    /// </summary>
    public override SolbeZo.Shared.eDisplayModel Model => Shared.eDisplayModel.LG494KVW;
}
