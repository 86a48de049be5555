/*
 * Configures the video wall group settings page for the shared settings base by giving it the
 * modal name, the route delegate, extra arguments and the next URL.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel.VideoWall.Settings;

internal sealed class GroupsViewModel : VideoWallSettingsViewModelBase<VwMainViewModel, VwGroups>
{
    private Func<(string, object)[]> _args;
    public GroupsViewModel(ICloudTable<VwGroups> videowallData, Lazy<IAvailableDevices> availableDevices) : base("EditVideowallModal", model => model.VwRouteDelegate, videowallData, availableDevices)
    {
        // Model is read inside the lambda, so each call builds its pairs from the current model,
        // and the Devices entry lists devices only when invoked.
        _args = () => [("DeviceModel", Model.DeviceModel), ("Devices", new Func<IEnumerable<VwDevice>>(() => Model.Model.Devices.Select(x=>x.Data)))];
    }
    
    protected override Func<(string, object)[]> AdditionalArgs => _args;

    private const string _nextUrl = "../../Device";
    protected override string NextUrl => _nextUrl;
}
