/*
 * Exposes routing as one string entry per signal type key.
 */
using SolbeZo.Shared;
using System.Collections.Generic;

namespace SolbeZo.Abstractions
{
    public interface IMultipleSignalRoutingState
    {
        Dictionary<eSignalType, string> RoutingState { get; }
    }
}
