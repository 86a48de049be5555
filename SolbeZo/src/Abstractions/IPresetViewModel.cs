using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

/// <summary>
/// A stored routing preset as the preset list shows it.
/// </summary>
public interface IPresetViewModel : IViewModelBase, IWithId, IWithName, IEquatable<IPresetViewModel>
{
}

/// <summary>
/// Preset view model with its typed data and the destinations it routes.
/// </summary>
public interface IPresetViewModel<TData> : IPresetViewModel, IViewModelBase<TData> where TData : IGenericPresetData
{
    TrulyObservableCollection<IPresetDestination> Destinations { get; }
}
