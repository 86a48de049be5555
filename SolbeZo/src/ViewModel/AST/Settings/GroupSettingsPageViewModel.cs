/*
 * Creates or edits one Group record stored in a cloud table and exposes its name and serial number
 * for binding. InitializeAsync either loads the group named by the navigation Id or starts a new
 * one, and UpdateFromModel copies the model into the bindable properties. Save writes those
 * properties back, upserts the record and keeps the returned copy. An unauthorized result shows an
 * alert; otherwise editing returns to the previous page and creating moves on to node settings
 * with the new Id.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data.AST;
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;

namespace SolbeZo.ViewModel.AST.Settings;

internal sealed partial class GroupSettingsPageViewModel : UpdatableViewModelBase<Group>, IWithBusy
{
    private Group _model;
    private readonly ICloudTable<Group> _configProvider;
    private bool isEdit;

    public override Group Model => _model;

    public override string Id => Model.Id;

    protected override ILogger Logger { get; }

    public override void OnNavigatedFrom(INavigationParameters parameters)
        => parameters.AddLastRoute("AstGroupSettings");

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        // Edit mode depends only on whether the "Id" key is present, not on its value.
        IsEdit = parameters.ContainsKey("Id");

        if (IsEdit)
        {
            var model = await _configProvider.GetItem(parameters.GetId());
            UpdateFromModel(model);
        }
        else
        {
            // A new group gets its GUID Id at once, so the upsert and the later node-settings
            // navigation both have an Id to use.
            UpdateFromModel(new Group { Id = Guid.NewGuid().ToString() });
        }
    }

    public GroupSettingsPageViewModel(ICloudTable<Group> cp, ILogger<GroupSettingsPageViewModel> logger)
    {
        Guard.IsNotNull(cp);
        Guard.IsNotNull(logger);

        _configProvider = cp;
        Logger = logger;
    }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isBusy;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(Title))]
    [NotNull]
    private string name;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotNull]
    private string serialNumber;

    /// <summary>
    /// Save is disabled while a save is running and whenever either field is blank or whitespace;
    /// for example Name "A" with SerialNumber "  " gives false.
    /// </summary>
    private bool CanSave => !IsBusy && IsReadyToSave;

    /// <summary>
    /// In new mode, a missing display attribute leaves the interpolated name empty, giving just
    /// "New ".
    /// </summary>
    public string Title => IsEdit
        ? $"{Name} group settings"
        : $"New {EnumHelper.GetAttributeOfType<DisplayAttribute>(eDeviceModels.Group)?.Name}";

    public bool IsEdit { get => isEdit; private set => SetProperty(ref isEdit, value); }

    public bool IsReadyToSave => !String.IsNullOrWhiteSpace(Name)
                              && !String.IsNullOrWhiteSpace(SerialNumber);

    public override void UpdateFromModel(Group model)
    {
        Guard.IsNotNull(model);

        _model = model;
        Name = Model.Name;
        SerialNumber = Model.SerialNumber;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save(CancellationToken cts)
    {
        IsBusy = true;
        try
        {
            _model.Name = Name;
            _model.SerialNumber = SerialNumber;
            // The model is replaced by the upsert result, so Authorized and the Id passed on come
            // from the returned copy.
            _model = await _configProvider.UpsertItem(_model, cts);

            if (!_model.Authorized)
                await DisplayAlertAsync("Group is not authorized",
                                        "Please check license key or contact support.", "OK");
            else
            {
                if (IsEdit)
                    await Navigation.GoBackAsync();
                else
                    await Navigate("AstNodesSettings", ("Id", _model.Id));
            }
        }
        finally
        {
            // Runs even when the upsert or navigation throws, so the Save command becomes usable
            // again.
            IsBusy = false;
        }
    }

    public override void HandleError(Exception ex)
    {
        Logger.LogError(ex, "");
        DisplayAlertAsync("Something went wrong", ex.Message, "Dismiss");
    }
}
