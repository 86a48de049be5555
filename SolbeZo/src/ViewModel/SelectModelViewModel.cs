/*
 * Offers every known device model except Unknown under its display name. Once a model is picked,
 * it opens the settings route for that model's family: matrix switchers, IP swarm groups, or
 * VwConnection for any other model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// Picks the model of a new device, then opens the settings page of its kind.
/// </summary>
internal sealed partial class SelectModelViewModel : ViewModelBase
{
    public SelectModelViewModel(ILogger<SelectModelViewModel> logger) => Logger = logger;

    public override string Id => nameof(SelectModelViewModel);

    protected override ILogger Logger { get; }

    public DeviceModel[] Items { get; } = eDeviceModelsHelpers.LazyAttrs.Value.Keys
        .Where(x => x != eDeviceModels.Unknown)
        .Select(x => new DeviceModel(x, eDeviceModelsHelpers.LazyNames.Value[x]))
        .ToArray();

    /// <summary>
    /// Starting at None keeps Next disabled. Each change re-evaluates ModelIsSelected and the
    /// command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelIsSelected))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private eDeviceModels selectedModel = eDeviceModels.None;

    public bool ModelIsSelected => SelectedModel != eDeviceModels.None;

    [RelayCommand(CanExecute = nameof(ModelIsSelected))]
    private Task Next()
    {
        var route = SelectedModel.IsMatrixMixer() ? "MatrixConnectionSettings"
            : SelectedModel.IsIpSwarm() ? "AstGroupSettings"
            : "VwConnection";
        // The chosen model travels as the DeviceModel navigation parameter.
        return Navigate(route, (NavParams.DeviceModel, SelectedModel));
    }
}
