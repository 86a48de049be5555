/*
 * Available video wall modes as int picker options, along with the assigned mode, which may be
 * null.
 */
using System.Collections.ObjectModel;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel.VideoWall;

internal interface IVwModes
{
    ObservableCollection<PickerOption<int>> AvailiableModes { get; }
    PickerOption<int>? AssignedMode { get; }
    
}
