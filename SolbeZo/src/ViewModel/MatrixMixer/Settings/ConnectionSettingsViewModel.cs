/*
 * Backs the connection form of a matrix switcher: a new one is built from its device model, and a
 * stored one is loaded by Id. InitializeAsync copies the model's fields into observable properties
 * and asks the backend whether this model needs a serial number. Save copies the fields back,
 * upserts the switcher, seeds its connectors the first time, and then either shows an alert or
 * navigates on. The save command is enabled only while the name and address are filled, a required
 * serial number is present and no save is running.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel.MatrixMixer.Settings;

/// <summary>
/// Creates a matrix switcher of the chosen model, with its inputs and outputs, or edits the
/// connection of an existing one.
/// </summary>
internal sealed partial class ConnectionSettingsViewModel : ViewModelBase<Data.MatrixMixer>
{
    private readonly ICloudTable<Data.MatrixMixer> _configProvider;
    private readonly ICloudTable<Connector> _connectors;
    private readonly IConfigProvider _backendRequests;
    private Data.MatrixMixer _model;

    public ConnectionSettingsViewModel(ICloudTable<Data.MatrixMixer> cp, ICloudTable<Connector> connectors, IConfigProvider backendRequests, ILogger<ConnectionSettingsViewModel> logger)
    {
        _configProvider = cp;
        _connectors = connectors;
        _backendRequests = backendRequests;
        Logger = logger;
    }

    public override Data.MatrixMixer Model => _model;

    public override string Id => _model?.Id;

    protected override ILogger Logger { get; }

    /// <summary>
    /// Until InitializeAsync sets the model, a new page is titled "New device".
    /// </summary>
    public string Title => IsEdit ? $"Edit {Name}" : $"New {(_model is null ? "device" : eDeviceModelsHelpers.LazyNames.Value[_model.DeviceModel])}";

    public bool HasAuth => _model?.DeviceModel.HasAuth() ?? false;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private bool isEdit;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string name;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string address;
    [ObservableProperty] private ushort port;
    [ObservableProperty] private string username;
    [ObservableProperty] private string password;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string serialNumber;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool serialNumberIsRequired;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool isBusy;

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        IsEdit = parameters.GetEditFlag();
        if (IsEdit)
        {
            _model = await _configProvider.GetItem(parameters.GetId());
        }
        else
        {
            var deviceModel = parameters.GetDeviceModel<eDeviceModels>();
            // A new switcher takes its attributes from the table for its device model.
            _model = new Data.MatrixMixer(deviceModel, eDeviceModelsHelpers.LazyAttrs.Value[deviceModel]);
        }
        Name = _model.Name;
        Address = _model.Hostname;
        Port = _model.Port;
        Username = _model.Username;
        Password = _model.Password;
        SerialNumber = _model.SerialNumber;
        SerialNumberIsRequired = await _backendRequests.DeviceShouldHaveSerialNumber(_model.DeviceModel);
        // HasAuth and Title are derived from the plain _model field, so their changes are raised
        // by hand once it is set.
        OnPropertyChanged(nameof(HasAuth));
        OnPropertyChanged(nameof(Title));
    }

    private bool CanSave => !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Address)
        && (!SerialNumberIsRequired || !string.IsNullOrWhiteSpace(SerialNumber))
        && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save(CancellationToken cts = default)
    {
        IsBusy = true;
        Exception failure = null;
        try
        {
            _model.Name = Name;
            _model.Hostname = Address;
            _model.Port = Port;
            _model.Username = Username;
            _model.Password = Password;
            _model.SerialNumber = SerialNumber;
            // The stored result replaces _model, so the connectors below use the Id and UserId it
            // comes back with.
            _model = await _configProvider.UpsertItem(_model, cts);
            // A new switcher gets its inputs and outputs once; saving again keeps the edited ones.
            if (!await _connectors.GetItems(c => c.GroupId == _model.Id).AnyAsync(cts))
            {
                // Numbering starts at 1 for each type. A switcher with 4 inputs and 2 outputs gets
                // Input 1 to Input 4 and Output 1 to Output 2, six rows written in one upsert.
                await _connectors.UpsertItems(Enumerable.Range(1, _model.InputCount).Select(i => NewConnector(i, eNodeType.Input))
                    .Concat(Enumerable.Range(1, _model.OutputCount).Select(i => NewConnector(i, eNodeType.Output))), cts);
            }
        }
        catch (Exception e)
        {
            failure = e;
        }
        finally
        {
            // A failed save says why and stays on the page with the user's edits.
            if (SerialNumberIsRequired && !_model.Authorized)
                await DisplayAlertAsync("Serial number is not authorized", "Please enter correct serial number or contact support", "Ok");
            else if (failure is not null)
                await DisplayAlertAsync("Saving failed", failure.Message, "Ok");
            else if (IsEdit)
                await Navigation.GoBackAsync();
            else
                await Navigate("../../Device", ("Id", Id));
            // Cleared only after the alert or navigation completes, so the save button stays
            // disabled until then.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each new connector gets a fresh Guid Id, belongs to the switcher through GroupId and UserId,
    /// starts enabled and uses the default button colour.
    /// </summary>
    private Connector NewConnector(int number, eNodeType type) => new()
    {
        Id = Guid.NewGuid().ToString(),
        GroupId = _model.Id,
        UserId = _model.UserId,
        Name = $"{(type == eNodeType.Input ? "Input" : "Output")} {number}",
        Number = number,
        Enabled = true,
        Type = type,
        ButtonColor = Constants.ColorsBase.Default,
    };
}
