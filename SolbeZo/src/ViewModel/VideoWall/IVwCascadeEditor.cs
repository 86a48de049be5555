/*
 * Editor that exposes the devices in a video wall cascade as an observable list.
 */
using System.Collections.ObjectModel;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel.VideoWall;

internal interface IVwCascadeEditor
{
    ObservableCollection<DeviceInCascadeViewModel> Endpoints { get; }
}
