/*
 * One destination inside a preset, wrapping an IDestination, with enable state, a selected source
 * and a command to select it.
 */
using CommunityToolkit.Mvvm.Input;
using SolbeZo.Shared;

namespace SolbeZo.Abstractions;

public interface IPresetDestination : IWithName, IWithEnableSetter, IWithEnable, IViewModelBase<IDestination>, IEquatable<IPresetDestination>
{
    ISource SelectedSource { get; set; }
    
    IAsyncRelayCommand<ISource> SelectSourceCommand { get; }

}
