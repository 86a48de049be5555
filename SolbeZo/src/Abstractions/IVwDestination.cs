using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace SolbeZo.Abstractions;

/// <summary>
/// A video wall as a destination that sources can be routed to.
/// </summary>
public interface IVwDestination : IDestination, IEquatable<IVwDestination>
{
}

/// <summary>
/// Video wall destination carrying group data and per destination parameters.
/// </summary>
internal interface IVwDestination<TData, TParams> : IViewModelBase<TData>, IVwDestination
        where TData : IVwGroup
        where TParams : IVideoWallDestinationParameters
{
    ICollection<TParams> DestinationParameters { get; }
    bool InVideoWallMode { get; }
}
