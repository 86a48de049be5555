/*
 * A create-or-edit popup for a videowall group: the user picks a mode, assigns a destination
 * device to each position that mode has, and saves the group together with one VwParameters record
 * per position. InitializeAsync reads the group, a device factory and the device model from
 * navigation parameters, fills the mode picker from the matching enum and sets AssignedMode. Each
 * change of AssignedMode rebuilds Endpoints, looking up stored parameters for every position. Save
 * checks the input, builds parameters through PrepareResults and GetParam, upserts the group and
 * then the parameters, and goes back. Cancel either cancels a running save through _saveCts or
 * leaves the popup.
 */
using SolbeZo.Abstractions;
using SolbeZo.Data.VideoWall;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using Prism.Navigation;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Prism.Mvvm;

namespace SolbeZo.ViewModel.VideoWall;

internal sealed partial class VwEditVideowallPopupViewModel : BaseVideowallViewModel<VwGroups, VwParameters>, IElementEditor,
    IVwModes,
    IVwCascadeEditor
{
    /// <summary>
    /// Group id from the navigation model; InitializeAsync and Save both guard it as non-null, and
    /// Save writes it into Model.GroupId.
    /// </summary>
    private string? _cascadeId;
    private readonly ICloudTable<VwGroups> _configProvider;
    private readonly IDispatcher _dispatcher;
    private eDeviceModels _deviceModel;
    /// <summary>
    /// Device factory passed as the "Devices" navigation value; UpdateFromModel invokes it to build
    /// AvailiableNodes.
    /// </summary>
    private Func<IEnumerable<VwDevice>>? _devices;
    /// <summary>
    /// Shared picker entry with a null Item; it is appended last to AvailiableNodes and used when
    /// no stored destination matches, and its null Item counts as unassigned in Save's checks.
    /// </summary>
    private static readonly PickerOption<string> NoneItem = new(null, "None");
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    private bool _isEdit = default;
    [ObservableProperty]
    private ObservableCollection<PickerOption<int>>? _availiableModes;
    [ObservableProperty]
    private ObservableCollection<PickerOption<string>>? _availiableNodes;
    private PickerOption<int>? _assignedMode;
    public PickerOption<int>? AssignedMode
    {
        get => _assignedMode;
        // SetProperty runs this callback only when the new value differs, so re-selecting the same
        // mode does not rebuild Endpoints; setting null stores it but leaves the old rows in
        // place.
        set => SetProperty(_assignedMode, value, newValue =>
        {
            _assignedMode = newValue;
            if (_assignedMode != null) UpdateEndpoints().FireAndForgetSafeAsync(this);
        });
    }
    public string WindowTitle => IsEdit ? $"Edit {Name} videowall" : "New videowall";
    [ObservableProperty]
    private ObservableCollection<DeviceInCascadeViewModel> _endpoints = [];
    private CancellationTokenSource? _saveCts;
    [ObservableProperty]
    private bool _showEndpoints;
    /// <summary>
    /// Creates AvailiableNodes on first use and returns that same collection, so every endpoint row
    /// shares one device list.
    /// </summary>
    private readonly Func<ObservableCollection<PickerOption<string>>> _getAvailableDevices;
    public VwEditVideowallPopupViewModel(ICloudTable<VwGroups> cp,
        ICloudTable<VwParameters> cpt,
        ILogger<VwEditVideowallPopupViewModel> logger, IDispatcher dispatcher) : base(cpt)
    {
        Guard.IsNotNull(cp, nameof(cp));
        Guard.IsNotNull(logger, nameof(logger));
        _configProvider = cp;
        _dispatcher = dispatcher;
        Logger = logger;
        _getAvailableDevices = () =>
        {
            AvailiableNodes ??= [];
            return AvailiableNodes;
        };
        // A Name change also raises a change notification for IsEdit, so bindings on IsEdit
        // re-read it.
        PropertyChanged += (s,a)=>
        {
            if (a.PropertyName == nameof(Name)) OnPropertyChanged(nameof(IsEdit));
        };
        AvailiableModes = [];
    }

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        _cascadeId = parameters.GetModel<VwGroups>()?.GroupId;
        _devices = parameters.GetValue<Func<IEnumerable<VwDevice>>?>("Devices");
        _deviceModel = parameters.GetDeviceModel<eDeviceModels>();
        // Checked after all three reads, so a missing model fails here before base initialization
        // runs.
        Guard.IsNotNull(_cascadeId, nameof(_cascadeId));
        await base.InitializeAsync(parameters);
        IsEdit = parameters.GetEditFlag();
        AvailiableModes.Clear();
        // Each enum value becomes a picker option labelled with its Display name or, without one,
        // the member name; Distinct drops repeated values, and any other device model gives an
        // empty list.
        IEnumerable<PickerOption<int>> combinations = _deviceModel switch
        {
            eDeviceModels.eVw => Enum.GetValues(typeof(eVwModeGroups)).Cast<eVwModeGroups>().Distinct().Select(e =>
            {
                var displayAttribute = e.GetAttributeOfType<DisplayAttribute>();
                return new PickerOption<int>((int)e, displayAttribute?.Name ?? e.ToString());
            }),
            eDeviceModels.eVw3x3 => Enum.GetValues(typeof(eVwModeGroups3x3)).Cast<eVwModeGroups3x3>().Distinct().Select(e =>
            {
                var displayAttribute = e.GetAttributeOfType<DisplayAttribute>();
                return new PickerOption<int>((int)e, displayAttribute?.Name ?? e.ToString());
            }),
            _ => []
        };

        foreach (var mode in combinations)
        {
            AvailiableModes.Add(mode);
        }
        // Editing selects the stored Model.Mode, a new group gets the model's default; First
        // throws if no option matches, and the setter starts UpdateEndpoints.
        AssignedMode = AvailiableModes.First(x => IsEdit ? x.Item == Model.Mode : _deviceModel switch
        {
            eDeviceModels.eVw => x.Item == (int)eVwModeGroups.Single_Extended,
            eDeviceModels.eVw3x3 => x.Item == (int)eVwModeGroups3x3.Single,
            _ => x.Item == 0
        });
    }
    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        parameters.AddLastRoute("EditVideowallModal");
    }

    /// <summary>
    /// Needs more than one endpoint and more than two node options, NoneItem included: one device
    /// plus NoneItem is two options, so the rows stay hidden.
    /// </summary>
    private void CheckIfNeedToHideEndpoints()
    {
        //There is no sense in showing only one(dummy) endpoint, that dictate full mode already set
        ShowEndpoints = Endpoints.Count > 1 && AvailiableNodes.Count > 2;
    }

    /// <summary>
    /// Rebuilds the rows from scratch; each ConstructNode awaits a stored-parameter lookup in turn,
    /// so rows appear in position order.
    /// </summary>
    private async Task UpdateEndpoints()
    {
        Endpoints.Clear();
        var mode = AssignedMode?.Item ?? 0;
        switch (_deviceModel)
        {
            case eDeviceModels.eVw:
                // Group modes that span several positions expand into one eVwMode per position;
                // any other group value is cast straight to eVwMode, giving a single row.
                switch ((eVwModeGroups)mode)
                {
                    case eVwModeGroups.Extended_Wide_Left:
                        Endpoints.Add(await ConstructNode(eVwMode.Extended_Wide_Left));
                        Endpoints.Add(await ConstructNode(eVwMode.Extended_Narrow_Right));
                        break;
                    case eVwModeGroups.Extended_Wide_Right:
                        Endpoints.Add(await ConstructNode(eVwMode.Extended_Wide_Right));
                        Endpoints.Add(await ConstructNode(eVwMode.Extended_Narrow_Left));
                        break;
                    case eVwModeGroups.Quadroview:
                        Endpoints.Add(await ConstructNode(eVwMode.Quadrolview));
                        Endpoints.Add(await ConstructNode(eVwMode.Quadrolview_2));
                        Endpoints.Add(await ConstructNode(eVwMode.Quadrolview_3));
                        break;
                    default:
                        Endpoints.Add(await ConstructNode((eVwMode)mode));
                        break;
                }
                break;
            case eDeviceModels.eVw3x3:
                Endpoints.Add(await ConstructNode3x3((eVwMode3x3)mode));
                break;
            default:
                // Device models other than the two known ones cannot produce rows.
                throw new ArgumentOutOfRangeException();
        }
        CheckIfNeedToHideEndpoints();
        // With the rows hidden, the single row gets the first device whose id is not blank, unless
        // a device is already chosen, so Save can pass without user input.
        if (!ShowEndpoints)
        {
            var ep = Endpoints.First();
            if (string.IsNullOrWhiteSpace(ep.SelectedDevice?.Item))
            {
                ep.SelectedDevice = ep.AvailableDevices.Where(x => !string.IsNullOrWhiteSpace(x.Item)).FirstOrDefault();
            }
        }
    }
    /// <summary>
    /// Returns the first stored parameter for this videowall Id and the given position mode, or
    /// null if there is none.
    /// </summary>
    private ValueTask<VwParameters?> getParam(int mode) => _destinationParams.GetItems(x => x.VideowallId == Id && x.Mode == mode).FirstOrDefaultAsync();
    private Task<DeviceInCascadeViewModel> ConstructNode(eVwMode mode) => ConstructNodeBase((int)mode, e => GetModeName<eVwMode>(e));
    private Task<DeviceInCascadeViewModel> ConstructNode3x3(eVwMode3x3 mode) => ConstructNodeBase((int)mode, e => GetModeName<eVwMode3x3>(e));
    /// <summary>
    /// Converts the int back to TEnum and returns its Display name, falling back to the member
    /// name.
    /// </summary>
    private static string GetModeName<TEnum>(int value) where TEnum : Enum
    {
        var enumValue = (TEnum)Enum.ToObject(typeof(TEnum), value);
        var displayAttribute = enumValue.GetAttributeOfType<DisplayAttribute>();
        return displayAttribute?.Name ?? enumValue.ToString();
    }

    /// <summary>
    /// A stored parameter gives a row preselected with the node whose Item equals its
    /// DestinationId; without one, or with no matching node, the row starts on NoneItem.
    /// </summary>
    private async Task<DeviceInCascadeViewModel> ConstructNodeBase(int mode, Func<int, string> fmap)
    {
        VwParameters? p = await getParam(mode);

        if (p is not null)
        {
            var modeValue = p.Mode;
            var modeName = fmap(p.Mode);
            var selectedDevice = AvailiableNodes?.FirstOrDefault(x => x.Item == p.DestinationId) ?? NoneItem;

            return new DeviceInCascadeViewModel(modeValue, modeName, selectedDevice, _getAvailableDevices);
        }

        return new DeviceInCascadeViewModel(mode, fmap(mode), NoneItem, _getAvailableDevices);
    }

    public override void UpdateFromModel(VwGroups model)
    {
        base.UpdateFromModel(model);
        // Device options come first and NoneItem last; if no factory was passed, NoneItem is the
        // only option.
        AvailiableNodes = [..(_devices?.Invoke()
            .Select(x => new PickerOption<string>(x.Id, x.Name)) ?? []), NoneItem];
    }
    /// <summary>
    /// Repeats the mode-to-position expansion of UpdateEndpoints, so each position yields one
    /// parameter built from its row; unknown device models yield nothing.
    /// </summary>
    private async IAsyncEnumerable<VwParameters> PrepareResults()
    {
        var mode = AssignedMode?.Item ?? 0;
        switch (_deviceModel)
        {
            case eDeviceModels.eVw:
                switch ((eVwModeGroups)mode)
                {
                    case eVwModeGroups.Extended_Wide_Left:
                        yield return await GetParam(eVwMode.Extended_Wide_Left);
                        yield return await GetParam(eVwMode.Extended_Narrow_Right);
                        break;
                    case eVwModeGroups.Extended_Wide_Right:
                        yield return await GetParam(eVwMode.Extended_Wide_Right);
                        yield return await GetParam(eVwMode.Extended_Narrow_Left);
                        break;
                    case eVwModeGroups.Quadroview:
                        yield return await GetParam(eVwMode.Quadrolview);
                        yield return await GetParam(eVwMode.Quadrolview_2);
                        yield return await GetParam(eVwMode.Quadrolview_3);
                        break;
                    default:
                        yield return await GetParam((eVwMode)mode);
                        break;
                }
                break;
            case eDeviceModels.eVw3x3:
                yield return await GetParam((eVwMode3x3)mode);
                break;
        }
    }
    private ValueTask<VwParameters> GetParam(eVwMode mode) => GetParam((int)mode);
    private ValueTask<VwParameters> GetParam(eVwMode3x3 mode) => GetParam((int)mode);
    /// <summary>
    /// First throws if no row has this mode. An existing record is reused with its destination and
    /// VideowallId overwritten, otherwise a new record gets a fresh Guid; an unassigned row gives
    /// an empty DestinationId, which Save rejects.
    /// </summary>
    private async ValueTask<VwParameters> GetParam(int mode)
    {
        var ep = Endpoints.First(x => x.Mode == mode);
        var param = await getParam(mode);
        if (param is not null)
        {
            param.DestinationId = ep.SelectedDevice?.Item ?? string.Empty;
            param.VideowallId = Id;
            return param;
        }
        return new VwParameters()
        {
            Id = Guid.NewGuid().ToString(),
            DestinationId = ep.SelectedDevice?.Item ?? string.Empty,
            Mode = mode,
            VideowallId = Id
        };
    }
    /// <summary>
    /// IsBusy notifies SaveCommand, so Save cannot start again while one is running.
    /// </summary>
    private bool CanSave => !IsBusy;
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // A new source for each save; Cancel uses it to stop the upserts below.
        _saveCts = new();
        IsBusy = true;
        try
        {
            Message = "";

            Guard.IsNotNull(_cascadeId, nameof(_cascadeId));
            if (string.IsNullOrWhiteSpace(Name))
            {
                Message = "Name can't be empty";
                return;
            }
            // Item 0 counts as no mode chosen, the same value the fallbacks above use.
            if (AssignedMode is null || AssignedMode.Value.Item == 0)
            {
                Message = "Select a mode first";
                return;
            }
            switch (_deviceModel)
            {
                case eDeviceModels.eVw :
                    // For eVw only group values of 9 and up are checked per position; lower values
                    // skip these checks.
                    if ((AssignedMode?.Item ?? 0) >= 9)
                    {
                        if (Endpoints.Any(x => string.IsNullOrEmpty(x.SelectedDevice?.Item)))
                        {
                            Message = "Not all positions are assigned";
                            return;
                        }
                        // Example: two rows set to the same device id form one group with count
                        // two, which fails here; unset rows were already rejected above.
                        if (Endpoints.Select(x => x.SelectedDevice?.Item).GroupBy(x => x).Any(x => x.Count() > 1))
                        {
                            Message = "You can't assign single node to multiple positions";
                            return;
                        }
                    }
                    break;
                case eDeviceModels.eVw3x3:
                    if (Endpoints.Any(x => string.IsNullOrEmpty(x.SelectedDevice?.Item)))
                    {
                        Message = "Not all positions are assigned";
                        return;
                    }
                    if (Endpoints.Select(x => x.SelectedDevice?.Item).GroupBy(x => x).Any(x => x.Count() > 1))
                    {
                        Message = "You can't assign single node to multiple positions";
                        return;
                    }
                    break;
            }

            var nodesResult = await PrepareResults().ToArrayAsync();
            // Blocks the save if any position, including the auto-filled one, still has a blank
            // destination.
            if (nodesResult.All(x => !string.IsNullOrWhiteSpace(x.DestinationId)))
            {
                Model.GroupId = _cascadeId;
                Model.Name = Name;
                Model.Mode = AssignedMode?.Item ?? 0;
                Model.ButtonColor = ButtonColor ?? Constants.ColorsBase.Default;
                // The group is written first; a null result throws out of the save, leaving IsBusy
                // reset by finally and the parameters unwritten.
                var reqres = await _configProvider.UpsertItem(Model, _saveCts.Token);
                if (reqres is null)
                {
                    throw new ApplicationException("something went wrong!");
                }
                await _destinationParams.UpsertItems(nodesResult, _saveCts.Token);

                // The save stays on the UI thread (as IsBusy's change in finally must), and
                // navigation is dispatched onto it.
                await _dispatcher.DispatchAsync(() => Navigation.GoBackAsync(NavParams.UseModalInstance));
            }
            else
            {
                Message = "Not all nodes are assigned";
            }
        }
        catch (OperationCanceledException) when (_saveCts.IsCancellationRequested)
        {
            // Cancel stopped the save: the popup stays open with the user's edits.
        }
        finally
        {
            IsBusy = false;
        }
    }
    [RelayCommand]
    private async Task Cancel()
    {
        // During a save this only cancels; the catch in Save keeps the popup open.
        if (IsBusy && _saveCts is not null)
        {
            await _saveCts.CancelAsync();
        }
        else
        {
            // Goes back with the Model, which Save changes only on success; when editing,
            // UpdateFromModel is then rerun on it, which also rebuilds AvailiableNodes.
            await Navigation.ReturnToParent(Model);
            if (IsEdit) UpdateFromModel(Model);
        }
    }
    [RelayCommand]
    private async Task Remove(CancellationToken cts)
    {
        // Deletes only the group record by Model.Id, using the command's cancellation token.
        await _configProvider.DeleteItem(Model.Id, cts);
    }
    protected override ILogger Logger { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isBusy;
    #region Property changed handlers
    /// <summary>
    /// Handlers are attached on each OnAppearing, taken off first so they are on once, and removed
    /// in Destroy.
    /// </summary>
    public override void OnAppearing()
    {
        if (this._destinations is not null)
        {
            // _destinations is a factory; its Value is the collection whose events are wired here.
            var dests = _destinations().Value;
            dests.ItemPropertyChanged -= Value_ItemPropertyChanged;
            dests.CollectionChanged -= Value_CollectionChanged;
            dests.ItemPropertyChanged += Value_ItemPropertyChanged;
            dests.CollectionChanged += Value_CollectionChanged;
        }
    }
    public override void Destroy()
    {
        // The base teardown runs before the handlers are detached from the destinations
        // collection.
        base.Destroy();
        if (_destinations is not null)
        {
            var dests = _destinations().Value;
            dests.ItemPropertyChanged -= Value_ItemPropertyChanged;
            dests.CollectionChanged -= Value_CollectionChanged;
        }
    }

    #endregion
}
