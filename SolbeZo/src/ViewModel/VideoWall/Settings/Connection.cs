/*
 * Edits or creates a video wall cascade together with its devices and the connectors and layout
 * groups those devices need. InitializeAsync must run first: it sets the id, the device model and
 * the cascade, and fills Devices from storage or with one default device. Commands then change the
 * device list and each device's edge. Save stores the cascade, then the devices, then any missing
 * connectors and groups, and leaves the page only on success. CanSave and the CanExecute checks
 * are refreshed whenever the device list or a device inside it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Prism.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using CommunityToolkit.Diagnostics;
using SolbeZo.Data.VideoWall;
using SolbeZo.Shared;
using SolbeZo.Extensions;
using SolbeZo.Devices;

namespace SolbeZo.ViewModel.VideoWall.Settings;

/// <summary>
/// View model for creating or editing a video wall cascade and its devices.
/// </summary>
internal partial class Connection : ViewModelBase<VwCascade>, IVwConnectionViewModel
{
	private VwCascade _model;
	public override string Id => _id;
	protected override ILogger Logger { get; }
	/// <summary>
	/// Throws until InitializeAsync has set the cascade, so anything that reads Model, including
	/// CanSave, depends on initialization having run.
	/// </summary>
	public override VwCascade Model => _model ?? throw new InitializationException(GetType());
	public string Title => IsEdit ? $"Edit {deviceName} cascade" : $"New {deviceName} cascade";
    public TrulyObservableCollection<VwDeviceViewModel> Devices { get; } = new ();
    private readonly ICloudTable<VwCascade> configProvider;
    private readonly ICloudTable<VwDevice> _devicesData;
	private readonly ICloudTable<VwConnector> _connectorData;
	private readonly ICloudTable<VwGroups> _groupsData;
	private readonly ICloudTable<VwParameters> _groupsParamsData;
    private readonly IConfigProvider _backendRequests;
	private readonly IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> _deviceRepository;
	private string _id;
	private eDeviceModels _deviceModel;
	/// <summary>
	/// A change to the edit flag also raises a change for Title, so the header switches between
	/// "Edit" and "New".
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(Title))] private bool isEdit;
    private readonly ILoggerFactory _loggerFactory;
	/// <summary>
	/// Name, serial number and the busy flag each feed CanSave, so changing any of them makes
	/// SaveCommand recheck.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _name;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string _serialNumber;
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool isBusy;
	/// <summary>
	/// Set from the backend during initialization, and read by CanSave and by the outcome branch at
	/// the end of Save.
	/// </summary>
	[ObservableProperty] private bool serialNumberIsRequired;

    /// <summary>
    /// Initializes a new instance of <see cref="Connection"/>.
    /// </summary>
    /// <param name="cp">edit config</param>
    public Connection(ICloudTable<VwCascade> cp
		, ICloudTable<VwDevice> devicesData
		, ICloudTable<VwConnector> connectorData
		, ICloudTable<VwGroups> groupsData
		, ICloudTable<VwParameters> groupsParamsData
        , IDeviceRepository<eDeviceModels, VwCascade, AVideoWallDevices> deviceRepository
        , ILoggerFactory loggerFactory
        , IConfigProvider backendRequests)
	{
		Guard.IsNotNull(cp);
		Guard.IsNotNull(loggerFactory);
        Guard.IsNotNull(backendRequests);
        Guard.IsNotNull(deviceRepository);
		Guard.IsNotNull(devicesData);
		Guard.IsNotNull(connectorData);
		Guard.IsNotNull(groupsData);
		Guard.IsNotNull(groupsParamsData);
		configProvider = cp;
		_devicesData = devicesData;
		_connectorData = connectorData;
		_groupsData = groupsData;
		_groupsParamsData = groupsParamsData;
		_deviceRepository = deviceRepository;
		_loggerFactory = loggerFactory;
        _backendRequests = backendRequests;
        Logger = _loggerFactory.CreateLogger<Connection>();
        // Edits inside any device (its address, its edge) can change whether it can save and which
        // edge steps it can take, so those commands are asked to recheck.
        Devices.ItemPropertyChanged += (s, e) =>
        {
            SaveCommand.NotifyCanExecuteChanged();
            EdgeXMinusCommand.NotifyCanExecuteChanged();
            EdgeXPlusCommand.NotifyCanExecuteChanged();
            EdgeYMinusCommand.NotifyCanExecuteChanged();
            EdgeYPlusCommand.NotifyCanExecuteChanged();
        };
		Devices.CollectionChanged += Devices_CollectionChanged;
    }

    /// <summary>
    /// Asynchronously initialize the view model.
    /// </summary>
    /// <param name="parameters">The navigation parameters.</param>
    /// <returns>The asynchronous task.</returns>
    public override async Task InitializeAsync(INavigationParameters parameters)
	{
		IsEdit = parameters.GetEditFlag();
		if (IsEdit)
		{
			// Existing cascade: the id comes from navigation, and the stored cascade supplies the
			// device model, name and serial number.
			_id = parameters.GetId();
			_model = await configProvider.GetItem(Id, default, false);
			_deviceModel = _model.DeviceModel;
			Name = _model.Name;
			SerialNumber = _model.SerialNumber;
			// The running cascade is looked up by the cascade id; each device's edge control is
			// taken from it by device id, and "as" gives null when that device is not an
			// IEdgeControl.
			var impl = _deviceRepository.Devices.GetById(_model.Id);
			await Devices.UpdateCollection(_devicesData.GetItems(x=> x.CascadeId == _model.Id),
                x=> new VwDeviceViewModel(x, true, _loggerFactory.CreateLogger<VwDeviceViewModel>(), impl.Devices.GetById(x.Id) as IEdgeControl));
		}
		else
		{
			// New cascade: a fresh id is generated, and exactly one default device is added so the
			// list never starts empty.
			_deviceModel = parameters.GetDeviceModel<eDeviceModels>();
			_id = Guid.NewGuid().ToString();
			_model = new VwCascade()
			{
				DeviceModel = _deviceModel,
				Id = Id
			};
			AddDevice();
		}
        Guard.IsNotNull(_id);
		// Runs after both branches, so a stored cascade with a non video wall model is rejected
		// too.
		if (!_deviceModel.IsVideowall())
			throw new ArgumentOutOfRangeException(nameof(parameters), parameters, "device model is not Video Wall");
		SerialNumberIsRequired = await _backendRequests.DeviceShouldHaveSerialNumber(_deviceModel);
        // The base initialization runs only after the model, the devices and the serial
        // requirement are in place.
        await base.InitializeAsync(parameters);
	}

	private void Devices_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		RemoveDeviceCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
	}

    /// <summary>
    /// The pre-decrement writes the new value into the device before SetEdge runs; EdgeX 5 becomes
    /// 4, then SetEdge(4, EdgeY).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanXMinus))] Task EdgeXMinus(VwDeviceViewModel x) => x.SetEdge(--x.EdgeX, x.EdgeY);
	/// <summary>
	/// Keeps EdgeX at 0 or above: at 0 the minus step is disabled.
	/// </summary>
	private bool CanXMinus(VwDeviceViewModel x) => x is not null && x.EdgeX > 0;

    [RelayCommand(CanExecute = nameof(CanXPlus))] Task EdgeXPlus(VwDeviceViewModel x) => x.SetEdge(++x.EdgeX, x.EdgeY);
    /// <summary>
    /// Caps EdgeX at 600: at 600 the plus step is disabled.
    /// </summary>
    private bool CanXPlus(VwDeviceViewModel x) => x is not null && x.EdgeX < 600;

    [RelayCommand(CanExecute = nameof(CanYMinus))] Task EdgeYMinus(VwDeviceViewModel x) => x.SetEdge(x.EdgeX, --x.EdgeY);
    /// <summary>
    /// Keeps EdgeY at 0 or above, as for X.
    /// </summary>
    private bool CanYMinus(VwDeviceViewModel x) => x is not null && x.EdgeY > 0;

    [RelayCommand(CanExecute = nameof(CanYPlus))] Task EdgeYPlus(VwDeviceViewModel x) => x.SetEdge(x.EdgeX, ++x.EdgeY);
    /// <summary>
    /// Caps EdgeY at 600, as for X.
    /// </summary>
    private bool CanYPlus(VwDeviceViewModel x) => x is not null && x.EdgeY < 600;

    /// <summary>
    /// Uses the display name for the model when the lookup has one, and otherwise the enum name.
    /// </summary>
    string deviceName => eDeviceModelsHelpers.LazyNames.Value.TryGetValue(_deviceModel, out var x) ? x : _deviceModel.ToString();

    [RelayCommand]
	private void AddDevice()
	{
		// Host, port and base name come from the attribute table for the cascade's device model.
		var defaults = eDeviceModelsHelpers.LazyAttrs.Value[_deviceModel];
        var count = Devices.Count();
        // The number is one more than the current count, so with two devices the new one is named
        // "<base name> #3".
        VwDevice d = new ()
        {
            CascadeId = Id,
            DeviceModel = _deviceModel,
            Id = Guid.NewGuid().ToString(),
            Hostname = defaults.Host,
            Port = defaults.Port,
            Name = defaults.Name + $" #{++count}"
        };
        // The new device is passed false, the same flag that initialization passes as true for
        // stored devices, and it gets no edge control.
        Devices.Add(new VwDeviceViewModel(d, false, _loggerFactory.CreateLogger<VwDeviceViewModel>()));
	}

    /// <summary>
    /// At least one device must remain, so with a single device the remove command is disabled.
    /// </summary>
    public bool CanRemove => Devices.Count > 1;

    [RelayCommand(CanExecute = nameof(CanRemove))]
	private void RemoveDevice(VwDeviceViewModel d) => Devices.Remove(d);

	[RelayCommand(CanExecute = nameof(CanSave))]
	private async Task Save(CancellationToken cts = default)
	{
        // Setting IsBusy makes CanSave false, which blocks a second save while this one runs.
        IsBusy = true;
        Exception failure = null;
        try
		{
            _model.Name = Name;
			_model.SerialNumber = SerialNumber;
			if (!Model.DeviceModel.IsVideowall())
				throw new ArgumentOutOfRangeException(nameof(Model.DeviceModel), Model.DeviceModel, "DeviceModel not supported");
			// The cascade is stored first and replaced by the stored copy; that copy's Authorized
			// flag is what the outcome check reads later.
			_model = await configProvider.UpsertItem(_model, cts);
            // Each device is converted with the stored cascade's model and id, then stored, and
            // the stored copies are used for everything that follows.
            var devices = Devices.Select(x => x.ToData(_model.DeviceModel, _model.Id)).ToArray();
            devices = await _devicesData.UpsertItems(devices, cts);
			await _devicesData.Sync();
            var attr = eDeviceModelsHelpers.LazyAttrs.Value[Model.DeviceModel];
            foreach (VwDevice d in devices)
            {
				// Connectors are created only for a device that has none, so saving again never
				// duplicates them.
				if(!await _connectorData.GetItems(c=>c.GroupId == d.Id).AnyAsync())
				{
					// Inputs are numbered from 1; an InputCount of 4 gives "Input 1" to "Input 4".
					for (int i = 1; i <= attr.InputCount; i++)
					{
                        await _connectorData.CreateItem(new VwConnector()
                        {
                            GroupId = d.Id,
                            Id = Guid.NewGuid().ToString(),
                            Name = $"Input {i}",
                            Number = i,
                            Enabled = true,
                            ButtonColor = Constants.ColorsBase.Default,
                            Type = eNodeType.Input
                        }, cts);
                    }
                    // Outputs are numbered from 1 in the same way, with the Output type.
                    for (int i = 1; i <= attr.OutputCount; i++)
                        await _connectorData.CreateItem(new VwConnector()
                        {
                            GroupId = d.Id,
                            Id = Guid.NewGuid().ToString(),
                            Name = $"Output {i}",
                            Number = i,
                            Enabled = true,
                            ButtonColor = Constants.ColorsBase.Default,
                            Type = eNodeType.Output
                        }, cts);
                    // Connectors are synced once per device, after all of its inputs and outputs
                    // have been created.
                    await _connectorData.Sync();
				}
                // A default layout group is created only once per device (while the device is in
                // no wall); any device model other than the two cascaders throws here, after the
                // cascade and devices are already stored.
                if (!await _groupsParamsData.GetItems(x => x.DestinationId == d.Id).AnyAsync())
                {
                    (int mode, int deviceMode, string title) = Model.DeviceModel switch
                    {
                        eDeviceModels.ChromeCascader2x2 => ((int)eVwModeGroups.Single_Extended, (int)eVwMode._2x2, "2x2"),
                        eDeviceModels.ChromeCascader3x3 => ((int)eVwModeGroups3x3.Single, (int)eVwMode3x3._3x3, "3x3"),
                        _ => throw new ArgumentOutOfRangeException(nameof(Model.DeviceModel), Model.DeviceModel, "device model not supported")
                    };
                    // The group belongs to the cascade, and its name joins the device name with
                    // the layout title, for example "<device name> 2x2".
                    var grp = await _groupsData.CreateItem(new VwGroups()
                    {
                        GroupId = d.CascadeId,
                        Id = Guid.NewGuid().ToString(),
                        ButtonColor = Constants.ColorsBase.Default,
                        Mode = mode,
                        Name = d.Name + " " + title
                    }, cts);
                    // The parameters record links the new group to this device and stores the
                    // device mode; its existence is what the check above looks for.
                    await _groupsParamsData.CreateItem(new VwParameters()
                    {
                        Id = Guid.NewGuid().ToString(),
                        VideowallId = grp.Id,
                        DestinationId = d.Id,
                        Mode = deviceMode
                    }, cts);
                    await _groupsData.Sync();
                }
			}
		}
		catch (Exception e)
		{
			failure = e;
		}
		finally
		{
			// The outcome branch runs even when saving throws; an unauthorized serial shows an
			// alert instead of leaving, a failed save says why and stays on the page with the
			// user's edits, and new cascades move on to the device page while edits go back.
			if (serialNumberIsRequired && !_model.Authorized)
				await DisplayAlertAsync("Serial number is not authorized", "Please enter correct serial number or contact support", "Ok");
			else if (failure is not null)
				await DisplayAlertAsync("Saving failed", failure.Message, "Ok");
            else if (IsEdit)
                await Navigation.GoBackAsync();
            else
                await Navigate("../../Device", ("Id", Id));
            // Cleared on every outcome, so Save can be enabled again.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saving needs a name, at least one device, every device able to save, a video wall model, a
    /// serial number when one is required, and no save already in progress.
    /// </summary>
    private bool CanSave => !string.IsNullOrEmpty(Name) && Devices.Count > 0
        && Devices.All(x => x.CanSave())
        && Model.DeviceModel.IsVideowall()
        && (serialNumberIsRequired && !string.IsNullOrEmpty(SerialNumber) || !serialNumberIsRequired)
        && !IsBusy;
}
