/*
 * Video wall connection editor with a name, a serial number, a title, an observable device list, a
 * save command, commands to add and remove devices, and edge commands for each device along X and
 * Y.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.Input;

namespace SolbeZo.ViewModel.VideoWall.Settings;

public interface IVwConnectionViewModel: IViewModelBase, IWithId, IErrorHandler, IWithNameSetter, IWithName, IWithSerialNumber
{
    string Title { get; }
    IAsyncRelayCommand SaveCommand { get; }
    IRelayCommand AddDeviceCommand { get; }
    IRelayCommand<VwDeviceViewModel> RemoveDeviceCommand { get; }
    /// <summary>
    /// Each edge command takes the device it adjusts; there is a minus and a plus command for each
    /// axis.
    /// </summary>
    IAsyncRelayCommand<VwDeviceViewModel> EdgeXMinusCommand { get; }
    IAsyncRelayCommand<VwDeviceViewModel> EdgeXPlusCommand { get; }
    IAsyncRelayCommand<VwDeviceViewModel> EdgeYMinusCommand { get; }
    IAsyncRelayCommand<VwDeviceViewModel> EdgeYPlusCommand { get; }
    TrulyObservableCollection<VwDeviceViewModel> Devices { get; }
}
