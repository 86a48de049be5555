/*
 * A view model for one video wall that gathers its display parts from a destination collection,
 * matching them against parameter records whose VideowallId equals the wall's Id. From those parts
 * it derives its wall mode, current source, online state and busy state. InitializeAsync reads the
 * model, route delegate and destinations provider from navigation parameters and passes them to
 * Init, which stores them and updates from the model. That update reloads the parameter records in
 * the background, then re-checks wall mode and source on a dispatcher. Part property changes are
 * forwarded only for parts that belong to this wall, and the cached part array is dropped whenever
 * the collection changes or the records reload.
 */
using APES.UI.XF;
using SolbeZo.Abstractions;
using SolbeZo.Devices.AST;
using SolbeZo.Extensions;
using SolbeZo.Helpers;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SolbeZo.ViewModel.VideoWall;

internal abstract partial class BaseVideowallViewModel<TData, TParams> :
    BaseConnectorViewModel<TData>, IVwDestination<TData, TParams>
    where TData : class, IVwGroup
    where TParams : IVideoWallDestinationParameters
{
    /// <summary>
    /// Changing this also raises CurrentSourceName, which shows a source name only while the wall
    /// is in wall mode.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSourceName))]
    private bool inVideoWallMode;

    [ObservableProperty]
    private bool selected;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSourceName))]
    private ISource currentSource;
    protected RouteDelegate<ISource, IVwDestination> _routeDelegate;
    protected Func<Lazy<TrulyObservableCollection<IDestination>>> _destinations;
    private IVwDesinationPart[] _dest;
    /// <summary>
    /// This is evaluated once, on the first read of HasOnlineProperty, and the result is kept. It
    /// is false when the first destination is not IWithOnline or no provider is set.
    /// </summary>
    private readonly Lazy<bool> _hasOnline;

    /// <summary>
    /// updateParams replaces the whole set. CheckIfItBelongs and Online both match parts against
    /// it.
    /// </summary>
    public ICollection<TParams> DestinationParameters { get; } = new List<TParams>();
    
    protected readonly ICloudTable<TParams> _destinationParams;

    public BaseVideowallViewModel(ICloudTable<TParams> destinationParams)
    {
        Guard.IsNotNull(destinationParams, nameof(destinationParams));
        _destinationParams = destinationParams;
        // Updates and removals share one handler, which reloads the full record set rather than
        // patching a single entry.
        _destinationParams.ItemUpdated += _destinationParams_ItemUpdated;
        _destinationParams.ItemRemoved += _destinationParams_ItemUpdated;

        _hasOnline = new Lazy<bool>(() =>
        {
            if (_destinations?.InvokeLazy().FirstOrDefault() is IWithOnline w)
            {
                return w.HasOnlineProperty;
            };

            return false;
        });
    }

    private void _destinationParams_ItemUpdated(TParams item)
    {
        // Records for other walls are ignored.
        if (item.VideowallId == Id)
        {
            updateParams().FireAndForgetSafeAsync(this);
        }
    }

    public override Task InitializeAsync(INavigationParameters parameters)
    {
        TData model = parameters.GetModel<TData>();
        Guard.IsNotNull(model, nameof(model));
        RouteDelegate<ISource, IVwDestination> routeDelegate = parameters.GetRouteDelegate<ISource, IVwDestination>();
        Func<Lazy<TrulyObservableCollection<IDestination>>> destinations = parameters.GetDestinations();
        Init(model, routeDelegate, destinations);

        return Task.CompletedTask;
    }

    protected void Init(TData model, RouteDelegate<ISource, IVwDestination> routeDelegate, Func<Lazy<TrulyObservableCollection<IDestination>>> destinations)
    {
        Guard.IsNotNull(routeDelegate, nameof(routeDelegate));
        Guard.IsNotNull(destinations, nameof(destinations));
        _routeDelegate = routeDelegate;
        _destinations = destinations;
        UpdateFromModel(model);
    }
    protected void Value_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // With the cache cleared, the next GetDest rebuilds it from the current destination
        // collection.
        if (_dest != null)
        {
            _dest = null;
        }
    }

    /// <summary>
    /// A part belongs by its own id (an AST node) or by its device's (an output of a cascade device).
    /// </summary>
    private bool CheckIfItBelongs(IConnectorBase dest)
    {
        return DestinationParameters.Any(p => p.DestinationId == dest.Id || p.DestinationId == dest.GroupId);
    }

    protected void Value_ItemPropertyChanged(object sender, PropertyChangedEventArgs obj)
    {
        // Only parts that pass CheckIfItBelongs are acted on, and property names not listed here
        // are ignored. An IsBusy change is re-raised under the same name.
        if (sender is IVwDesinationPart part)
        {
            switch (obj.PropertyName)
            {
                case nameof(part.Online):
                    if (CheckIfItBelongs(part))
                    {
                        OnPropertyChanged(nameof(Online));
                    }
                    break;
                case nameof(part.CurrentSource):
                    if (CheckIfItBelongs(part))
                    {
                        CheckCurrentSource();
                    }
                    break;
                case nameof(part.IsBusy):
                    if (CheckIfItBelongs(part))
                    {
                        OnPropertyChanged(obj.PropertyName);
                    }
                    break;
                case nameof(part.VideowallId):
                    if (CheckIfItBelongs(part))
                    {
                        CheckIfInVideoWall();
                    }

                    break;
            }
        }
    }

    private IEnumerable<IVwDesinationPart> GetDest()
    {
        if (_dest == null)
        {
            // Built once and reused until Value_CollectionChanged or a reload of the parameters
            // clears it.
            _dest = _destinations.Invoke().Value.Where(CheckIfItBelongs).OfType<IVwDesinationPart>().ToArray();
        }

        return _dest;
    }
    
    /// <summary>
    /// The wall's source is set only when every part agrees on it, and the wall is kept in that
    /// source's CurrentDestinations at most once.
    /// </summary>
    private void CheckCurrentSource()
    {
        // Keying on the source Id treats null as an empty Id, so a part with no source counts as
        // one distinct value. Two displays on source A plus one on none gives two entries, and the
        // wall shows no source. The devices of a cascade wall each take the wall's source by its
        // number, so their own inputs of one number count as one source.
        var uniqueSources = GetDest().Select(x => x.CurrentSource)
            .DistinctBy(x => x is null ? string.Empty : CheckIfItBelongs(x) ? x.Number.ToString() : x.Id)
            .ToArray();


        if (uniqueSources.Length == 1)
        {
            //single source in every destination:
            var newSource = uniqueSources[0];
            // The wall leaves the old source's list only when the source actually changes, so an
            // unchanged source keeps its single entry.
            if(CurrentSource != null && CurrentSource != newSource && CurrentSource.CurrentDestinations.Contains(this))
            {
                CurrentSource.CurrentDestinations.Remove(this);
            }

            CurrentSource = newSource;
        }
        else
        {
            // no sources or different sources in various destinations: the wall leaves its old
            // source's destination list too
            CurrentSource?.CurrentDestinations.Remove(this);
            CurrentSource = null;
        }

        // The wall is added after the assignment, and only if it is absent, so it never appears
        // twice in the list.
        if (CurrentSource != null && !CurrentSource.CurrentDestinations.Contains(this))
        {
            CurrentSource.CurrentDestinations.Add(this);
        }
    }
    
    private void CheckIfInVideoWall()
    {
        // All over an empty set is true, so a wall with no matched parts counts as in wall mode.
        // For example, parts with VideowallIds of Id, Id and another wall give false.
        InVideoWallMode = GetDest().Select(x => x.VideowallId).All(x => x.Equals(Id));
    }
    
    public string CurrentSourceName => (InVideoWallMode && CurrentSource != null) ? CurrentSource.Name : "Not in videowall mode";
    
    public bool HasDisplay { get; set; }

    public bool DisplayState { get; set; }


    public override void UpdateFromModel(TData model)
    {
        base.UpdateFromModel(model);
        updateParams().FireAndForgetSafeAsync(this);
    }


    public bool HasOnlineProperty
    {
        get => _hasOnline.Value;
    }

    private async Task updateParams()
    {
        DestinationParameters.Clear();
        // The set is cleared first, so until this loop finishes CheckIfItBelongs and Online see
        // only the records read so far.
        await foreach (var item in _destinationParams.GetItems(x => x.VideowallId == Id))
        {
            DestinationParameters.Add(item);
        }
        // Once its parts are known, the wall shows their current wall mode and source: queued, so
        // that a wall built with the destination list finds the list in place.
        void check()
        {
            _dest = null;
            CheckIfInVideoWall();
            CheckCurrentSource();
        }
        // The check runs on the current thread's dispatcher when there is one, and otherwise
        // through the view model's own Dispatch.
        if (DispatcherProvider.GetForCurrentThread() is { } dispatcher) dispatcher.Dispatch(check);
        else Dispatch(check);
    }


    public override void HandleError(Exception ex)
    {
        // The user sees a short message, while the full exception goes to the log.
        Message = "Sorry, something went wrong: " + ex.Message;
        Logger.LogError(ex, "");
    }

    public bool Equals(IDestination other)
    {
        // Identity is by Id alone.
        return other is not null && other.Id.Equals(Id);
    }

    public bool Equals(IVwDestination other)
    {
        return Equals((IDestination)other);
    }
    [RelayCommand]
    public Task Route(ISource source)
    {
        // Routing always uses the video signal type and passes this wall to the delegate as the
        // destination.
        return _routeDelegate.Invoke(eSignalType.Video, source, this);
    }

    [ObservableProperty]
    private bool isBusy;

    public bool Online
    {
        get
        {
            // This is false when no provider is set. Otherwise every destination looked up by the
            // records' DestinationIds must be online.
            return _destinations is not null && _destinations.Invoke().Value.GetByIds(DestinationParameters.Select(p => p.DestinationId).ToArray()).All(d => d.Online);;
        }
    }
}
