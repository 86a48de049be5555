using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace SolbeZo.Abstractions;

/// <summary>
/// Video wall destination carrying group data and per destination parameters.
/// </summary>
internal interface IVwDestination<TData, TParams> : IViewModelBase<TData>, IVwDestination
        where TData : IVwGroup
        where TParams : IVideoWallDestinationParameters
{
    ICollection<TParams> DestinationParameters { get; }
}
