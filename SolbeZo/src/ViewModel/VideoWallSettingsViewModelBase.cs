/*
 * Shows the video-wall destinations of a parent model and lets the user add, edit or delete them.
 * InitializeAsync loads the parent model from the navigation parameters and subscribes to its
 * Destinations collection. It then copies every IVwDestination entry into Videowalls, and each
 * later change to that collection repeats the copy. Adding and editing both navigate to
 * popupRoute, passing the group model, a delegate that reads the destinations, a routing delegate
 * built from the parent and an edit flag. Deleting goes straight to the cloud table. The Next
 * command skips its work while IsBusy is set.
 */
using System.ComponentModel.DataAnnotations;
using SolbeZo.Abstractions;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolbeZo.Shared;
using Prism.Navigation;

namespace SolbeZo.ViewModel;

abstract partial class VideoWallSettingsViewModelBase<TParent, TData> : ViewModelBase<TParent>, IGroupsSettingsViewModel
    where TParent : class, IMainViewModel
    where TData : class, IVwGroup, new()
{
    private readonly string popupRoute;
    private readonly Func<TParent, RouteDelegate<ISource, IVwDestination>> vwRouteDelegate;
    private readonly ICloudTable<TData> videowallData;
    private readonly Lazy<IAvailableDevices> availableDevices;
    /// <summary>
    /// Null until InitializeAsync succeeds, and Model throws while it is null.
    /// </summary>
    private TParent? _model;

    /// <summary>
    /// Each change to IsBusy also raises CanExecuteChanged on the Next command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(VideowallSettingsNextCommand))]
    private bool isBusy;

    protected VideoWallSettingsViewModelBase(
        string popupRoute,
        Func<TParent, RouteDelegate<ISource, IVwDestination>> vwRouteDelegate,
        ICloudTable<TData> videowallData,
        Lazy<IAvailableDevices> availableDevices)
    {
        this.popupRoute = popupRoute;
        this.vwRouteDelegate = vwRouteDelegate;
        this.videowallData = videowallData;
        this.availableDevices = availableDevices;
        Videowalls = [];
    }

    public override string Id => Model.Id;
    public override TParent Model => _model ?? throw new ArgumentNullException(nameof(_model));

    public TrulyObservableCollection<IVwDestination> Videowalls { get; }

    public override async Task InitializeAsync(INavigationParameters parameters)
    {
        // On re-initialization this clears the list and detaches from the previous model's
        // destinations, so that model's changes stop reaching this view model.
        if (_model is not null)
        {
            Videowalls.Clear();
            _model.Destinations.Value.CollectionChanged -= Destinations_CollectionChanged;
        }
        // If no model is resolved this throws, and _model keeps the old instance, which is already
        // unsubscribed and whose entries have been cleared.
        _model = await parameters.GetModel<TParent>(availableDevices) ?? throw new ArgumentOutOfRangeException(nameof(parameters), parameters, "Invalid model parameter");
        _model.Destinations.Value.CollectionChanged += Destinations_CollectionChanged;
        _updateVideowalls();
    }

    private void Destinations_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => _updateVideowalls();

    /// <summary>
    /// Keeps only the IVwDestination entries and passes them to UpdateCollection to bring
    /// Videowalls up to date.
    /// </summary>
    private void _updateVideowalls()
        => Videowalls.UpdateCollection(Model.Destinations.Value.OfType<IVwDestination>());

    [RelayCommand]
    internal async Task VideowallSettingsNext()
    {
        // A second call during a navigation returns without doing anything, and finally clears
        // IsBusy even if the navigation fails.
        if (!IsBusy)
        {
            IsBusy = true;
            try
            {
                // The next page receives only the parent's Id, under the key "Id".
                await Navigate(NextUrl,
                    ("Id", Id)!
                    );
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
    [RelayCommand]
    private Task AddVideowall()
    {
        // A new group gets a fresh GUID Id, is linked to the parent through GroupId and starts
        // with the default button color, and isEdit false marks it as a create.
        var model = new TData()
        {
            Id = Guid.NewGuid().ToString(),
            GroupId = Id,
            ButtonColor = Constants.ColorsBase.Default,
        };
        return openVwEditPopup(model, false);
    }

    protected abstract string NextUrl { get; }
    /// <summary>
    /// Subclasses may add popup parameters, and the delegate runs on each popup open, so its values
    /// are read at that moment.
    /// </summary>
    protected virtual Func<(string, object)[]>? AdditionalArgs { get; } = null;
    private (string, object)[] PopupArgs(params (string, object)[] args)
    {
        if (AdditionalArgs is null) { return args; }
        // For example, args (a, b) with AdditionalArgs returning (c) gives [a, b, c], so the
        // caller's pairs come first.
        return [.. args, .. AdditionalArgs()];
    }

    /// <summary>
    /// Destinations is passed as a delegate, so the popup reads Model.Destinations when it calls it
    /// rather than at navigation time.
    /// </summary>
    private Task openVwEditPopup(TData model, bool isEdit)
        => Navigate(popupRoute,
            PopupArgs(
            NavParams.UseModalInstance,
            ("Model", model)!,
            ("Destinations", () => Model.Destinations)!,
            ("RoutingDelegate", vwRouteDelegate(Model))!,
            ("IsEdit", isEdit)!));

    [RelayCommand]
    private async Task RemoveVideowall(IVwDestination? vw, CancellationToken cts)
    {
        // A null argument throws before anything is deleted, and the command's cancellation token
        // is passed on to the delete.
        Guard.IsNotNull(vw);
        await videowallData.DeleteItem(vw.Id, cts);
    }
    /// <summary>
    /// Only connector view models that wrap TData can be edited, and any other value gives a
    /// faulted task instead of a synchronous throw.
    /// </summary>
    [RelayCommand]
    private Task EditVideowall(IVwDestination model)
        => model switch
        {
            BaseConnectorViewModel<TData> connectorVM =>
            openVwEditPopup(connectorVM.Model, true),
            _ => Task.FromException(new ArgumentOutOfRangeException(nameof(model), model, "Unexpected data type")),
        };
}
