/*
 * Drives a form that creates or edits a display record for a host device. InitializeAsync reads
 * the navigation parameters and the host model, plus, in edit mode, the earlier receiver id and
 * display model. UpdateFromModel then fills the receiver and model pickers and preselects values.
 * Save builds a Data.Display from both picks, writes it through the cloud table and navigates
 * back, while Cancel either flags a running save or leaves at once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

namespace SolbeZo.ViewModel;

internal sealed partial class AddOrEditDisplayViewModel : ViewModelBase, IElementEditor
{
    #region Fields
    /// <summary>
    /// Holds the record's id; set from the edited item in InitializeAsync and replaced by the id
    /// returned from each create or update.
    /// </summary>
    private string id;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private Shared.PickerOption<IDestination>? assignedReceiver;
    /// <summary>
    /// Kept so the receiver already holding this display stays selectable even though it reports
    /// HasDisplay.
    /// </summary>
    private string? previouslyAssignedReceiverId;
    private eDisplayModel previouslyAssignedModel;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    Shared.PickerOption<eDisplayModel>? assignedModel;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    bool isBusy;
    [ObservableProperty]
    bool isEdit;

    private readonly ICloudTable<Data.Display> _configProvider;
    private readonly ILogger<AddOrEditDisplayViewModel> _logger;

    private Func<Lazy<TrulyObservableCollection<IDestination>>>? _getDestinations;
    private eDeviceModels _hostDeviceModel;
    #endregion Fields

    public AddOrEditDisplayViewModel(ICloudTable<Data.Display> cloudTable,
                                     ILogger<AddOrEditDisplayViewModel> logger)
    {
        Guard.IsNotNull(cloudTable, nameof(cloudTable));
        Guard.IsNotNull(logger, nameof(logger));
        _configProvider = cloudTable;
        _logger = logger;
    }

    #region Properties
    public override string Id { get => id; }

    public ObservableCollection<Shared.PickerOption<IDestination>> AvailiableReceivers { get; } = [];

    public ObservableCollection<Shared.PickerOption<eDisplayModel>> AvailiableModels { get; } = [];

    protected override ILogger<AddOrEditDisplayViewModel> Logger { get => _logger; }
    #endregion Properties


    #region Commands
    /// <summary>
    /// Save is enabled only when both pickers have a value and no save is running; the
    /// NotifyCanExecuteChangedFor attributes re-query this when any of the three changes.
    /// </summary>
    bool CanSave => AssignedModel.HasValue
        && AssignedReceiver.HasValue
        && IsBusy is false;

    [RelayCommand]
    public async Task Cancel()
    {
        // While a save runs, cancel only flags SaveCts so Save takes the return path after its
        // write; otherwise it leaves at once, passing the current id.
        if (IsBusy && !SaveCts.IsCancellationRequested)
            SaveCts.Cancel();
        else
            await Navigation.ReturnToParent(id);

    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save(CancellationToken ct)
    {
        IsBusy = true;
        try
        {
            // The receiver's id goes to ReceiverId for an IpSwarm host or to ConnectorId for a
            // MatrixMixer host; the other field stays null.
            var newDisplay = new Data.Display
            {
                DeviceModel = AssignedModel.Value.Item,
                ReceiverId = _hostDeviceModel.IsIpSwarm() ? AssignedReceiver.Value.Item.Id : null,
                ConnectorId = _hostDeviceModel.IsMatrixMixer() ? AssignedReceiver.Value.Item.Id : null,
            };
            if (IsEdit)
            {
                newDisplay.Id = id;
                newDisplay = await _configProvider.UpdateItem(newDisplay, ct);
                id = newDisplay.Id;
            }
            else
            {
                newDisplay = await _configProvider.CreateItem(newDisplay, ct);
                id = newDisplay.Id;
            }

            // SaveCts is separate from ct, so a cancel during the write does not stop it; it only
            // decides whether the saved item is returned or upserted to the parent.
            if (SaveCts.IsCancellationRequested)
            {
                await Navigation.ReturnToParent(newDisplay);
                return;
            }

            await Navigation.UpsertToParent(newDisplay);
        }
        finally
        {
            IsBusy = false;
            SaveCommand.NotifyCanExecuteChanged();
        }
    }
    #endregion Commands

    #region Methods
    public void UpdateFromModel()
    {
        // Offers receivers with no display, plus the one this display already uses so an edit can
        // keep it.
        AvailiableReceivers.UpdateCollection(_getDestinations.InvokeLazy().Where(x => !x.HasDisplay || x.Id == previouslyAssignedReceiverId).Select(x => new Shared.PickerOption<IDestination>(x, x.Name)));

        if (IsEdit && AvailiableReceivers.Any(x => x.Item.Id == previouslyAssignedReceiverId))
            AssignedReceiver = AvailiableReceivers.First(x => x.Item.Id == previouslyAssignedReceiverId);

        //Get Available Models
        AvailiableModels.UpdateCollection(_hostDeviceModel.SupportedDisplays().Select(m => new Shared.PickerOption<eDisplayModel>(m, m.GetAttributeOfType<DisplayAttribute>().Name)));
        if (IsEdit)
        {
            // The earlier model is reselected only if the host still lists it among its supported
            // displays.
            if (AvailiableModels.Any(x => x.Item == previouslyAssignedModel))
                AssignedModel = AvailiableModels.First(x => x.Item == previouslyAssignedModel);
        }
        else
        {
            // For a new display, a single supported model is picked automatically.
            if (AvailiableModels.Count == 1)
                AssignedModel = AvailiableModels.First();
        }

    }
    
    CancellationTokenSource SaveCts = new();

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        _getDestinations = parameters.GetDestinations();
        _hostDeviceModel = parameters.GetDeviceModel<eDeviceModels>();
        // Throws unless SupportsDisplays holds for the host model, before any picker is built.
        Guard.IsTrue(_hostDeviceModel.SupportsDisplays(), nameof(_hostDeviceModel), "Host doesn't support displays!");
        IsEdit = parameters.GetEditFlag();
        if (IsEdit)
        {
            var gen = parameters.GetModel<GenericDisplayViewModel>();
            id = gen.Id;
            previouslyAssignedReceiverId = gen.Model.ReceiverId;
            previouslyAssignedModel = gen.Model.Model;
        }
        // Runs last because it reads the destinations, host model and earlier assignments set
        // above.
        UpdateFromModel();
        return Task.CompletedTask;
    }
    #endregion Methods

    #region Error
    public override void HandleError(Exception ex)
    {
        Logger.LogError(ex, "");
        // The alert task is not awaited, so HandleError returns before the user dismisses it.
        DisplayAlertAsync("Something went wrong", ex.Message, "Dismiss");
    }
    #endregion Error
}
