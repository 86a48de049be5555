/*
 * Mirror capability: mirror modes as picker options and a command that applies one through a
 * connector action.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;

namespace SolbeZo.Abstractions;

public interface IWithMirrorModes
{
    IList<PickerOption<eMirrorModes>> MirrorModes { get; }
    IAsyncRelayCommand<VwConnectorAction<eMirrorModes>> SetMirrorModeCommand { get; }
}
