/*
 * Rotation capability: rotation states as picker options and a command that applies one through a
 * video wall connector action.
 */
using System.Collections;
using System.Collections.Generic;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.Abstractions;

public interface IWithRotation
{
    IList<PickerOption<eRotationState>> RotationModes { get; }
    IAsyncRelayCommand<VwConnectorAction<eRotationState>> SetRotationModeCommand { get; }
}
