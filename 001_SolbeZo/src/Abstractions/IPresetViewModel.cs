using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

/// <summary>
/// Preset view model with its typed data and the destinations it routes.
/// </summary>
public interface IPresetViewModel<TData> : IPresetViewModel, IViewModelBase<TData> where TData : IGenericPresetData
{
    TrulyObservableCollection<IPresetDestination> Destinations { get; }
}
