/*
 * Backs a device's main page, where the user picks a source and toggles destinations, then routes,
 * manages presets, and controls attached displays and device power. InitializeAsync looks up the
 * device by the navigation id and passes it to UpdateFromModel, which subscribes to the device and
 * to the display repository so that changes are mirrored into this view model's properties and
 * into each destination row. Sources and Destinations are built lazily on first access through the
 * abstract UpdateSources and UpdateDestinations hooks, and derived classes supply routing, preset
 * storage and the preset page route. Preset pages get the same Sources lazy and a delegate to the
 * Destinations lazy, so they work on the lists shown here.
 */
#nullable enable
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Services;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;

namespace SolbeZo.ViewModel
{
    internal abstract partial class MainViewModelBase<TData, TDeviceClass, TConnector, TSource, TDestination, TPreset, TPresetData, TPresetDestination>
        : UpdatableViewModelBase<TDeviceClass>, IMainViewModel<TData, TDeviceClass>
        where TData : ITableData, IAlbetixDevice<eDeviceModels>
        where TDeviceClass : IGenericDevice<eDeviceModels, TData>, IWithAuthorization, IWithName, IWithOnline
        where TConnector : IConnectorBase, ITableData
        where TSource : ISource
        where TDestination : IDestination
        where TPreset : IPresetViewModel<TPresetData>
        where TPresetData : IGenericPresetData, new()
        where TPresetDestination : IPresetDestination
    {
        /// <summary>
        /// Repository that InitializeAsync uses to resolve the device id taken from the navigation
        /// parameters.
        /// </summary>
        protected readonly IDeviceRepository<eDeviceModels, TData, TDeviceClass> DeviceFactory;

        /// <summary>
        /// Wrapped in Lazy, so the display repository is only resolved on first use: by
        /// UpdateFromModel, CheckIfHasDisplays or the display commands.
        /// </summary>
        protected readonly Lazy<IDeviceRepository<eDisplayModel, Display, IGenericDisplay>>
            displayFactory;

        protected readonly ICloudTable<TPresetData> presetData;
        protected readonly ICloudTable<TConnector> connectors;

        protected readonly ILoggerFactory LoggerFactory;
        protected readonly IContainerProvider Container;
        protected readonly IOnlineResolver OnlineResolver;
        protected readonly ICommonRouting _routing;
        /// <summary>
        /// Set only through UpdateFromModel, which also moves the PropertyChanged subscription to
        /// the new device.
        /// </summary>
        protected virtual TDeviceClass _model { get; set; }
        public override TDeviceClass Model => _model;

        public MainViewModelBase(
            IDeviceRepository<eDeviceModels, TData, TDeviceClass> df,
            Lazy<IDeviceRepository<eDisplayModel, Display, IGenericDisplay>> displayFactory,
            ICloudTable<TPresetData> presetData,
            ICloudTable<TConnector> connectors,
            ICloudTable<Display> displays,
            IOnlineResolver or,
            ICommonRouting routing,
            ILoggerFactory loggerFactory,
            IContainerProvider container)
        {
            // The routing argument is stored without a null check, and the displays table is
            // checked but not kept.
            Guard.IsNotNull(df);
            Guard.IsNotNull(displayFactory);
            Guard.IsNotNull(presetData);
            Guard.IsNotNull(connectors);
            Guard.IsNotNull(displays);
            Guard.IsNotNull(or);
            Guard.IsNotNull(loggerFactory);
            Guard.IsNotNull(container);
            // Every field is assigned before the lazies are created, so CreateSources and
            // CreateDestinations can rely on them once first accessed.
            DeviceFactory = df;
            this.displayFactory = displayFactory;
            this.presetData = presetData;
            this.connectors = connectors;
            OnlineResolver = or;
            _routing = routing;
            LoggerFactory = loggerFactory;
            Container = container;
            Sources = new Lazy<TrulyObservableCollection<ISource>>(CreateSources);
            Destinations = new Lazy<TrulyObservableCollection<IDestination>>(CreateDestinations);
            // Hands out the Destinations lazy itself, so a page that receives it sees the same
            // rows, whether or not they are built yet.
            GetDestinations = () => Destinations;
        }

        [ObservableProperty] private bool isRefreshingPresets;

        /// <summary>
        /// The generated SelectedSource setter also raises IsSourceSelected and re-queries
        /// SelectSourceCommand's CanExecute.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSourceSelected))]
        [NotifyCanExecuteChangedFor(nameof(SelectSourceCommand))]
        private ISource selectedSource;

        [ObservableProperty] private bool isDestinationSelected;

        [ObservableProperty] private bool supportsDisplays;

        [ObservableProperty] private bool hasDisplays;

        [ObservableProperty] private bool isBusy;

        public TrulyObservableCollection<IPresetViewModel> Presets { get; } = [];

        public override Task InitializeAsync(INavigationParameters parameters)
        {
            // Runs synchronously; the device must exist, because UpdateFromModel rejects null.
            UpdateFromModel(DeviceFactory.Get(parameters.GetId()));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Maps device property names onto this view model's names, so bindings to Online, Name and
        /// PowerState refresh when the device changes; any other name is ignored.
        /// </summary>
        internal virtual void Model_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IGenericDevice<eDeviceModels, TData>.Online):
                    OnPropertyChanged(nameof(Online));
                    break;
                case nameof(IGenericDevice<eDeviceModels, TData>.Name):
                    OnPropertyChanged(nameof(Name));
                    break;
                // The standby state is surfaced as PowerState, which stays false when the device
                // has no standby.
                case nameof(IWithStandby.State):
                    OnPropertyChanged(nameof(PowerState));
                    break;
            }
        }

        #region Displays

        /// <summary>
        /// The rows are marked once they exist, or when a display is linked; with no display left,
        /// each row's HasDisplay is reset.
        /// </summary>
        private void CheckIfHasDisplays()
        {
            // The display list is read once and reused by HasDisplays and by every row check
            // below.
            var displays = displayFactory.Value.GetAllDisplaysForDevice(Id);
            HasDisplays = displays.Any();
            // With no displays and the list not yet built, nothing is done, so the destinations
            // are not created early; if displays exist, reading Value builds the list.
            if (HasDisplays || Destinations.IsValueCreated)
            {
                foreach (var dest in Destinations.Value)
                {
                    // A row has a display when any display's ReceiverId equals the row's Id; its
                    // DisplayState is true only if such a display's State is true. With no
                    // displays left, each row gets false for both.
                    dest.HasDisplay = displays.Any(d => d.ReceiverId == dest.Id);
                    dest.DisplayState = displays.Any(d => d.ReceiverId == dest.Id && d.State);
                }
            }
        }

        /// <summary>
        /// Once a list is built (or rebuilt, with new view models), its rows take the device's
        /// current state from the replay, as the device's feedback would show it, and their
        /// displays' power. Queued, so that the list being built is in place first.
        /// </summary>
        protected void ShowRoutingState(Action replay)
        {
            void show()
            {
                replay();
                // Checked again here because replay may run before the list is ever built.
                if (Destinations.IsValueCreated) CheckIfHasDisplays();
            }
            // Queued on the current thread's dispatcher when there is one, so the rows being built
            // are in place before replay runs; with no dispatcher it runs at once.
            if (DispatcherProvider.GetForCurrentThread() is { } dispatcher) dispatcher.Dispatch(show);
            else show();
        }

        private void DisplaysOnCollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Adding or removing a display recomputes HasDisplays and each row's flags.
            CheckIfHasDisplays();
        }

        /// <summary>
        /// A display's power, however it was switched, reaches its destination's DisplayState.
        /// </summary>
        private void DisplaysOnItemPropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            CheckIfHasDisplays();
        }

        #endregion Displays

        #region Shared Properties

        public override string Id => Model?.Id;

        public eDeviceModels DeviceModel => Model?.Model ?? eDeviceModels.Unknown;

        public bool Enabled => Model?.Enabled ?? false;

        /// <summary>
        /// The token reaches the device's Enable; Disable takes none.
        /// </summary>
        [RelayCommand]
        public Task Enable(CancellationToken ct = default) => Model.Enable(ct);

        [RelayCommand]
        public Task Disable() => Model.Disable();

        /// <summary>
        /// Follows the new device's changes instead of the old one's.
        /// </summary>
        public override void UpdateFromModel(TDeviceClass model)
        {
            // A null model throws before the old subscription is touched.
            Guard.IsNotNull(model);
            // Unhooking the old device first keeps the previous device's changes from reaching
            // this view model.
            if (_model is not null)
                _model.PropertyChanged -= Model_PropertyChanged;
            _model = model;
            _model.PropertyChanged += Model_PropertyChanged;
            SupportsDisplays = model.Model.SupportsDisplays();
            // Removing before adding keeps one handler per event when UpdateFromModel is called
            // more than once.
            displayFactory.Value.Devices.CollectionChanged -= DisplaysOnCollectionChanged;
            displayFactory.Value.Devices.CollectionChanged += DisplaysOnCollectionChanged;
            displayFactory.Value.Devices.ItemPropertyChanged -= DisplaysOnItemPropertyChanged;
            displayFactory.Value.Devices.ItemPropertyChanged += DisplaysOnItemPropertyChanged;
            CheckIfHasDisplays();
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        }

        public string Name => Model?.Name ?? string.Empty;

        public bool Online => Model?.Online ?? false;

        /// <summary>
        /// True whenever a device is set, regardless of whether it is online.
        /// </summary>
        public bool HasOnlineProperty => Model is not null;

        public bool Authorized => Model?.Authorized ?? false;

        #endregion Shared Properties

        #region Sources & Destinations

        public virtual Lazy<TrulyObservableCollection<ISource>> Sources { get; }

        public virtual Lazy<TrulyObservableCollection<IDestination>> Destinations { get; }

        /// <summary>
        /// Called once by the Sources lazy; the derived class fills the new collection.
        /// </summary>
        protected virtual TrulyObservableCollection<ISource> CreateSources()
        {
            var src = new TrulyObservableCollection<ISource>();
            UpdateSources(in src);
            return src;
        }

        protected abstract void UpdateSources(in TrulyObservableCollection<ISource> col);

        protected virtual TrulyObservableCollection<IDestination> CreateDestinations()
        {
            var dst = new TrulyObservableCollection<IDestination>();
            // The handlers are attached before UpdateDestinations fills the list, so the fill
            // itself raises collection events.
            dst.ItemPropertyChanged += Destinations_ItemPropertyChanged;
            dst.CollectionChanged += Destinations_CollectionChanged;
            UpdateDestinations(in dst);
            return dst;
        }

        protected abstract void UpdateDestinations(in TrulyObservableCollection<IDestination> col);

        protected virtual void Destinations_CollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
        }

        protected virtual void Destinations_ItemPropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Selected recomputes IsDestinationSelected from all rows; any other name but Online
            // is ignored.
            switch (e.PropertyName)
            {
                case nameof(IDestination.Selected):
                    IsDestinationSelected = CheckDestinationSelected();
                    break;
                case nameof(IDestination.Online):
                    // The name is Online, so this raises change for this view model's own Online
                    // property.
                    OnPropertyChanged(nameof(IDestination.Online));
                    break;
            }
        }

        #endregion Sources & Destinations

        #region Commands

        [RelayCommand]
        private void ClearSelectedSource()
        {
            // Sets SelectedSource to TSource's default; for a reference type that is null, which
            // makes IsSourceSelected false.
            SelectedSource = default(TSource);
        }

        [RelayCommand]
        public async Task SelectSource(ISource src)
        {
            // Only a source that reports online status and is offline is refused; one without the
            // property is accepted.
            if (src.HasOnlineProperty && !src.Online)
            {
                await DisplayAlertAsync($"{src.Name} seems to be offline",
                    "Please check connectivity settings and try again",
                    "Dismiss");
                return;
            }

            SelectedSource = src;
        }

        [RelayCommand]
        public async Task SelectDestination(IDestination dest)
        {
            if (dest.HasOnlineProperty && !dest.Online)
            {
                await DisplayAlertAsync($"{dest.Name} seems to be offline",
                    "Please check connectivity settings and try again",
                    "Dismiss");
                // An offline destination is forced deselected rather than toggled.
                dest.Selected = false;
                return;
            }

            // Any other destination flips its selection, which reaches IsDestinationSelected
            // through Destinations_ItemPropertyChanged.
            dest.Selected = !dest.Selected;
        }

        [RelayCommand]
        internal abstract Task ApplyRouting();

        [RelayCommand]
        internal abstract void SelectAll();

        #endregion Commands

        #region Other Properties & Functions

        public bool IsSourceSelected => SelectedSource is not null;

        public bool CheckDestinationSelected()
        {
            // False while the list is unbuilt, so asking does not create it.
            return Destinations.IsValueCreated && Destinations.Value.Any(x => x.Selected);
        }

        public bool CanRefreshPresets()
        {
            return !IsRefreshingPresets;
        }

        [RelayCommand(CanExecute = nameof(CanRefreshPresets))]
        internal async Task RefreshPresets()
        {
            // Skips a refresh that is already running, even when called directly and not through
            // the command.
            if (IsRefreshingPresets)
                return;

            IsRefreshingPresets = true;
            try
            {
                // Syncing is asked for only while online; offline the view is updated with sync
                // false.
                var isOnline = OnlineResolver.IsOnline;
                await UpdatePresetsView(sync: isOnline).ConfigureAwait(false);
            }
            finally
            {
                // Runs even if the update throws, so a failure does not leave refreshing blocked.
                IsRefreshingPresets = false;
            }
        }

        internal abstract Task UpdatePresetsView(CancellationToken cts = default, bool sync = false);

        internal bool CanExecuteWithPreset(IPresetViewModel? viewModel)
        {
            // False for null or for a preset of another type, which makes the cast in EditPreset
            // hold.
            return viewModel is TPreset;
        }

        [RelayCommand(CanExecute = nameof(CanExecuteWithPreset))]
        internal abstract Task
            RemovePreset(IPresetViewModel preset, CancellationToken cts = default);

        [RelayCommand(CanExecute = nameof(CanExecuteWithPreset))]
        internal abstract Task RecallPreset(IPresetViewModel preset);

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            // Only a back navigation whose previous route is this class's preset page triggers a
            // refresh; first visits and returns from other pages do not.
            if (parameters.GetNavigationMode() != NavigationMode.Back)
                return;

            if (parameters.GetPreviousRoute() != PresetPageRoute)
                return;

            RefreshPresetsCommand.Execute(null);
        }

        internal abstract string PresetPageRoute { get; }

        [RelayCommand(CanExecute = nameof(CanExecuteWithPreset))]
        protected async Task EditPreset(IPresetViewModel preset)
        {
            // Nothing happens unless the routing check for authorization passes.
            if (await _routing.CheckAuth(Navigation, CancellationToken.None))
            {
                // Sends Sources as the lazy and Destinations as the delegate, plus the edit flag
                // and the preset's Model, so the preset page edits the existing preset against
                // this device's rows.
                await Navigation.NavigateAsync(PresetPageRoute,
                    (NavParams.PageRoute, PresetPageRoute),
                    (nameof(Sources), Sources),
                    (nameof(Destinations), GetDestinations),
                    (NavParams.IsEditInstance.key, NavParams.IsEditInstance.value),
                    ("Model", ((TPreset)preset).Model));
            }
        }

        [RelayCommand]
        private void DeselectAll()
        {
            // Reading Value builds the list if needed; every row is deselected, one change event
            // per row.
            foreach (var dest in Destinations.Value)
                dest.Selected = false;
        }

        #endregion Other Properties & Functions

        #region Errors

        public override void HandleError(Exception ex)
        {
            Logger.LogError(ex, "");
            // The alert task is not awaited, so HandleError returns before the alert is closed.
            DisplayAlertAsync("Something went wrong", ex.Message, "Dismiss");
        }

        #endregion

        #region Displays

        [RelayCommand]
        internal async Task SetDisplaysPower(bool state, CancellationToken cts)
        {
            // Gets this device's displays limited to the destination ids, then switches all of
            // them at once; WhenAll finishes when every SetPower task has, and faults if any does.
            // Reading Destinations.Value builds the list if it is not built yet.
            await Task.WhenAll(displayFactory.Value.GetAllDisplaysForDevice(
                    Id,
                    Destinations.Value.Select(x => x.Id))
                .Select(d => d.SetPower(state, cts)));
        }

        [RelayCommand(CanExecute = nameof(CanToggleDisplay))]
        internal async Task ToggleDisplay(IDestination destination, CancellationToken ct)
        {
            // Toggles the first display whose ReceiverId matches the destination; with none, a
            // finished task stands in, so nothing is toggled.
            await (displayFactory.Value.Devices.FirstOrDefault(x =>
                       x.ReceiverId == destination.Id)
                   ?.TogglePower(ct) ?? Task.FromResult(false));
        }

        private bool CanToggleDisplay(IDestination dst)
        {
            // Only rows flagged by CheckIfHasDisplays can toggle a display.
            return dst.HasDisplay;
        }

        #endregion

        /// <summary>
        /// Assigned once in the constructor and always returns the same Destinations lazy.
        /// </summary>
        public Func<Lazy<TrulyObservableCollection<IDestination>>> GetDestinations { get; }

        #region Presets

        [RelayCommand]
        public async Task AddPreset()
        {
            // Offline, the user gets an alert and no navigation starts.
            if (!OnlineResolver.IsOnline)
            {
                await DisplayAlertAsync("Offline", "AV Presets can only be edited online.", "Dismiss");
                return;
            }

            // Unlike EditPreset, this passes the device Id and no edit flag or model, so the
            // preset page starts a new preset.
            var vmResult = await Navigation.NavigateAsync(PresetPageRoute,
                (NavParams.PageRoute, PresetPageRoute),
                (NavParams.Id, Id),
                (nameof(Sources), Sources),
                (nameof(Destinations), GetDestinations));
            // A failed navigation rethrows the exception it reported.
            if (!vmResult.Success)
                throw vmResult.Exception;
        }

        #endregion

        #region Power

        /// <summary>
        /// Also the Reboot command's CanExecute, so the cast in Reboot holds when it runs through
        /// the command.
        /// </summary>
        public bool HasReboot => Model is IWithReboot;

        [RelayCommand(CanExecute = nameof(HasReboot))]
        private async Task Reboot()
        {
            await ((IWithReboot)Model!).Reboot();
        }

        public bool HasStandby => Model is IWithStandby;

        [RelayCommand(CanExecute = nameof(HasStandby))]
        private async Task Standby()
        {
            await ((IWithStandby)Model!).ToggleStandby();
        }

        /// <summary>
        /// False when the device has no standby; otherwise the device's current standby State.
        /// </summary>
        public bool PowerState => HasStandby && ((IWithStandby)Model!).State;

        #endregion

        [RelayCommand]
        private async Task OpenSettings(CancellationToken ct = default)
        {
            // Passes this view model along with the navigation service, so settings open for this
            // device.
            await _routing.OpenSettings(Navigation,
                this,
                ct);
        }
    }
}
