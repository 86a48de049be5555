/*
 * Holds one cascade slot in a picker: a fixed mode number and name, the chosen device option, and
 * a callback that supplies the device list on each read.
 */
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Reflection.Metadata;

namespace SolbeZo.ViewModel.VideoWall;

internal partial class DeviceInCascadeViewModel : ViewModelBase
{

    [ObservableProperty]
    private PickerOption<string>? _selectedDevice;

    private readonly Func<ObservableCollection<PickerOption<string>>> _getAvailableDevices;

    public int Mode { get; }

    public string ModeName { get; }

    /// <summary>
    /// For example, mode 2 with no device selected gives the Id "2".
    /// </summary>
    public override string Id => SelectedDevice?.Item ?? Mode.ToString();

    public ObservableCollection<PickerOption<string>> AvailableDevices => _getAvailableDevices();

    public DeviceInCascadeViewModel(int mode, string modeName, PickerOption<string> selectedDevice, Func<ObservableCollection<PickerOption<string>>> getAvailableDevices)
    {
        Mode = mode;
        ModeName = modeName;
        _selectedDevice = selectedDevice;
        _getAvailableDevices = getAvailableDevices;
    }

}
