using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;
using System;

namespace SolbeZo.Abstractions;

/// <summary>
/// Output connector that can be selected, routed and can drive a display.
/// </summary>
public interface IDestination : IConnectorViewModel, IWithBusy, IEquatable<IDestination>
{
    /// <summary>
    /// Marks the destination for multi routing.
    /// </summary>
    bool Selected { get; set; }
    /// <summary>
    /// Name of the source now routed here.
    /// </summary>
    string CurrentSourceName { get; }

    /// <summary>
    /// Does this destination have a controllable display?
    /// </summary>
    bool HasDisplay { get; set; }

    /// <summary>
    /// Controllable display state (if present)
    /// </summary>
    bool DisplayState { get; set; }

    /// <summary>
    /// Current source connected to destination. NULL if no source is connected
    /// </summary>
    ISource CurrentSource { get; set; }
    
    /// <summary>
    /// Routes the given source to this destination.
    /// </summary>
    IAsyncRelayCommand<ISource> RouteCommand { get;}
}
