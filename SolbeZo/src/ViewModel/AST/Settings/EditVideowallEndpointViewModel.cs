/*
 * Edits one video wall cell in fields of its own and writes them into the cell only on Save.
 * InitializeAsync fills the receiver list before reading the model, since UpdateFromModel looks
 * the cell's DestinationId up in that list. Save passes the changed cell to the wall editor
 * through UpsertToParent; Cancel returns the model as it is through ReturnToParent.
 */
using System.Collections.ObjectModel;
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

namespace SolbeZo.ViewModel.AST.Settings;

/// <summary>
/// One cell of an AST video wall: the receiver shown there, its rotation and its offsets. The edits
/// are written to the cell on Save, which hands it back to the wall editor.
/// </summary>
internal sealed partial class EditVideowallEndpointViewModel : UpdatableViewModelBase<NodeVideowallParameters>,
    IEndpointEditor<NodeVideowallParameters, IDestination>, IWithMessage
{
    private NodeVideowallParameters _model;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNodeAssigned))] private PickerOption<IDestination>? assignedNode;
    [ObservableProperty] private eVideowallRotationModes rotationMode;
    [ObservableProperty] private int offsetX;
    [ObservableProperty] private int offsetY;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MessageShow))] private string message;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool isBusy;

    public EditVideowallEndpointViewModel(ILogger<EditVideowallEndpointViewModel> logger) => Logger = logger;

    protected override ILogger Logger { get; }

    public override NodeVideowallParameters Model => _model;

    public override string Id => _model.Id;

    public bool IsEdit { get; private set; }

    public bool IsNodeAssigned => AssignedNode.HasValue;

    public bool MessageShow => !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// Positions are zero-based: a cell at PositionY 0, PositionX 2 reads "Row 1, column 3".
    /// </summary>
    public string Title => $"Row {_model?.PositionY + 1}, column {_model?.PositionX + 1}";

    public ObservableCollection<PickerOption<IDestination>> AvailableNodes { get; } = [];

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        // The walls are destinations too; a cell shows one receiver.
        AvailableNodes.UpdateCollection(parameters.GetDestinations().InvokeLazy().Where(x => x is not IVwDestination)
            .Select(x => new PickerOption<IDestination>(x, x.Name)));
        // Must follow the list fill; with an empty list no receiver would be preselected.
        UpdateFromModel(parameters.GetModel<NodeVideowallParameters>());
        return Task.CompletedTask;
    }

    public override void UpdateFromModel(NodeVideowallParameters model)
    {
        _model = model;
        IsEdit = model.IsNodeAssigned();
        // The cast to the nullable type makes FirstOrDefault give null, not a default option, when
        // no listed receiver has the cell's DestinationId, so IsNodeAssigned reads false.
        AssignedNode = AvailableNodes.Where(x => x.Item.Id == model.DestinationId).Cast<PickerOption<IDestination>?>().FirstOrDefault();
        (RotationMode, OffsetX, OffsetY) = (model.Rotation, model.OffsetX, model.OffsetY);
        // Title is computed from _model and has no backing field, so its change is raised by hand.
        OnPropertyChanged(nameof(Title));
    }

    /// <summary>
    /// Offsets are not clamped: a step of -1 from 0 gives -1.
    /// </summary>
    [RelayCommand]
    private void AdjustOffsetX(int step) => OffsetX += step;

    [RelayCommand]
    private void AdjustOffsetY(int step) => OffsetY += step;

    [RelayCommand]
    private void OffsetReset() => (OffsetX, OffsetY) = (0, 0);

    /// <summary>
    /// While a save runs, IsBusy disables SaveCommand, so a second tap cannot start another
    /// hand-off.
    /// </summary>
    private bool CanSave => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // With no receiver picked, the cell is not touched and only the message shows.
        if (AssignedNode is not { } node)
        {
            Message = "Please select a receiver";
            return;
        }
        IsBusy = true;
        try
        {
            (_model.DestinationId, _model.Rotation, _model.OffsetX, _model.OffsetY) = (node.Item.Id, RotationMode, OffsetX, OffsetY);
            // The model gets the edits before the hand-off; finally clears IsBusy whether or not
            // UpsertToParent throws.
            await Navigation.UpsertToParent(_model);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task Cancel() => Navigation.ReturnToParent(_model);

    /// <summary>
    /// The wall editor takes a saved cell only from this route.
    /// </summary>
    public override void OnNavigatedFrom(INavigationParameters parameters) =>
        parameters.AddLastRoute("AstVideowallEndpointSettings");
}
