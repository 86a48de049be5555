using CommunityToolkit.Mvvm.Input;
using SolbeZo.Shared;
using System;

namespace SolbeZo.Abstractions;

/// <summary>
/// Input connector that can feed several destinations.
/// </summary>
public interface ISource : IConnectorViewModel, IEquatable<ISource>, IWithBusy
{
    /// <summary>
    /// All connected to this source destionation
    /// </summary>
    TrulyObservableCollection<IDestination> CurrentDestinations { get; }
}
