/*
 * Edits one preset: which source each screen or video wall shows, and which of them are switched
 * on. Navigation parameters supply the sources, a factory for the destination list, the edit flag,
 * the return route and the model. UpdateFromModel then rebuilds Destinations with one resolved row
 * per destination. While the user toggles rows, the item-changed handler keeps a screen from being
 * on both alone and inside a wall. Save writes the preset, replaces its stored source-destination
 * pairs with the enabled rows, and returns to the parent page with the saved model.
 */
using SolbeZo.Abstractions;
using SolbeZo.Extensions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Dispatching;
using Prism.Ioc;
using Prism.Navigation;
using System.ComponentModel;

namespace SolbeZo.ViewModel.VideoWall;

internal sealed partial class PresetViewModel<TPresetDestination, TData, TVwDest, TVwData, TVwParams, TDestPairs, TVwPairs> : BasePresetViewModel<TData>, IAddPresetViewModel, IElementEditor, IEquatable<PresetViewModel<TPresetDestination, TData, TVwDest, TVwData, TVwParams, TDestPairs, TVwPairs>>
    where TData : IGenericVwPresetData, IWithNameSetter, IWithGroupIdSetter, new()
    where TPresetDestination : IPresetDestination, IEquatable<TPresetDestination>
    where TVwDest : IVwDestination<TVwData, TVwParams>
    where TVwData : IVwGroup
    where TVwParams : IVideoWallDestinationParameters
    where TDestPairs : IPresetPairById, ITableData, new()
    where TVwPairs : IPresetPairById, ITableData, new()
{
    /// <summary>
    /// Table of presets; Save upserts into it and keeps the returned item.
    /// </summary>
    private readonly ICloudTable<TData> configProvider;
    /// <summary>
    /// Pair tables that link a source to a wall (this one) or to a single screen (next) for a given
    /// preset id; Save rewrites both.
    /// </summary>
    private readonly ICloudTable<TVwPairs> _videowallPairs;
    private readonly ICloudTable<TDestPairs> _destPairs;
    private readonly IContainerProvider _container;
    /// <summary>
    /// Route read from the navigation parameters and handed back as the last route when leaving the
    /// page.
    /// </summary>
    private string _pageRoute;
    /// <summary>
    /// Null until the dispatched update in UpdateFromModel has run; Save and Cancel both read it.
    /// </summary>
    private TData? _model;

    [ObservableProperty]
    private bool isEdit;

    [ObservableProperty]
    private Lazy<TrulyObservableCollection<ISource>> sources;

    public PresetViewModel(
          IConfigProvider          cp
        , IDispatcherProvider      dispatcherProvider
        , IContainerProvider       container
        , ILogger<BasePresetViewModel<TData>> logger)
        : base(dispatcherProvider)
    {
        Guard.IsNotNull(cp);
        Guard.IsNotNull(logger);

        configProvider      = cp.GetTable<TData>();
        _videowallPairs     = cp.GetTable<TVwPairs>();
        _destPairs          = cp.GetTable<TDestPairs>();
        _container          = container;

        // Subscribed once here; UpdateFromModel clears and refills this same collection, so the
        // handler stays attached across reloads.
        Destinations.ItemPropertyChanged += Destinations_ItemPropertyChanged;
        Logger = logger;
    }

    /// <inheritdoc/>
    public override Task InitializeAsync(INavigationParameters parameters)
    {
        Sources = parameters.GetSources();
        // Stored as a factory; the list is only built when UpdateFromModel reads its Value.
        GetDestinations  = parameters.GetDestinations();
        IsEdit      = parameters.GetEditFlag();
        _pageRoute  = parameters.GetPageRoute();

        // A new preset belongs to the device whose page opened it.
        UpdateFromModel(parameters.GetModel<TData>() ?? new TData { GroupId = parameters.GetId() });

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public override TData? Model => _model;


    protected override ILogger Logger { get; }

    [RelayCommand]
    public async Task Cancel()
    {
        await Navigation.ReturnToParent(_model);
    }

    /// <summary>
    /// Save stays disabled while Name is empty or only whitespace, e.g. "  ".
    /// </summary>
    private bool CanSave() => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task Save(CancellationToken cts = default)
    {
        // Both pair tables are read in full before the upsert, and filtering by preset id happens
        // in memory afterwards, so this snapshot is taken before a new preset gets its id.
        var vwPairs = await getVideowallPairs();
        var destPairs = await getPresetPairs();

        var screens = Destinations.Where(x => x.Model is not TVwDest);
        var screensWithSource = screens.Where(x => x.Model.CurrentSource is not null);

        var walls = Destinations.Where(x => x.Model is TVwDest);
        var wallsWithSource = walls.Where(x => x.Model.CurrentSource is not null);

        // Returns and For both end up holding the model of every destination whose live
        // CurrentSource is set, whatever the row's Enabled flag or selected source.
        var returns =   screens
                        .Concat(wallsWithSource)
                        .Where(x => x.Model.CurrentSource is not null)
                        .Select(x => x.Model);

        _model.Returns = returns.ToList();

        var withSource = screensWithSource.Concat(walls
                        .Where(x => x.Model.CurrentSource != null));

        _model.For = withSource.Select(x => x.Model).ToList();

        // The preset is stored, then one pair per screen or wall that is on and has a source; the
        // pairs stored before are replaced.
        _model.Name = Name;
        // The upsert's result replaces _model, so the pair deletion and creation below use the id
        // the table returned.
        _model = await configProvider.UpsertItem(_model, cts);
        foreach (var pair in vwPairs.Where(x => x.PresetId == _model.Id))
            await _videowallPairs.DeleteItem(pair, cts);
        foreach (var pair in destPairs.Where(x => x.PresetId == _model.Id))
            await _destPairs.DeleteItem(pair, cts);
        // Pairs come from the edited rows, not from CurrentSource: a row that is enabled but has
        // no selected source gets no pair.
        foreach (var dest in Destinations.Where(x => x.Enabled && x.SelectedSource is not null))
        {
            if (dest.Model is TVwDest)
                await _videowallPairs.CreateItem(new TVwPairs { Enabled = true, SourceId = dest.SelectedSource.Id, DestinationId = dest.Model.Id, PresetId = _model.Id }, cts);
            else
                await _destPairs.CreateItem(new TDestPairs { Enabled = true, SourceId = dest.SelectedSource.Id, DestinationId = dest.Model.Id, PresetId = _model.Id }, cts);
        }

        await Navigation.ReturnToParent(_model);
    }

    private ValueTask<TVwPairs[]> getVideowallPairs()
    {
        return _videowallPairs.GetItems(_ => true).ToArrayAsync();
    }

    private ValueTask<TDestPairs[]> getPresetPairs()
    {
        return _destPairs.GetItems(_ => true).ToArrayAsync();
    }

    public override void UpdateFromModel(TData presetData)
    {
        void update()
        {
            _model = presetData;
            Name = presetData.Name;

            // Cleared first so repeated calls do not leave rows from an earlier model.
            Destinations.Clear();

            // One row per destination, resolved with the destination, its current source and a
            // starting enabled flag: a wall starts enabled only if it is in wall mode and has a
            // source, a screen whenever it has a source. E.g. a wall with a source but
            // InVideoWallMode false starts disabled.
            var resolved = GetDestinations().Value.Select(x => _container.Resolve<TPresetDestination>(
                  (typeof(IDestination), x)
                , (typeof(ISource), x.CurrentSource)
                , (typeof(bool), x is TVwDest dest ? dest.InVideoWallMode && x.CurrentSource is not null : x.CurrentSource is not null)
                ));

            foreach (var item in resolved)
            {
                Destinations.Add(item);
            }

            OnPropertyChanged(nameof(Model));
        }

        // The rebuild is handed to the dispatcher provider's main-thread helper rather than run
        // inline.
        _dispatcherProvider.BeginInvokeOnMainThreadSafely(() =>
        {
            update();
        }, this);
    }

    private void Destinations_ItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Enabled changes matter. Each switch-off below raises this handler again, but a row
        // being disabled triggers nothing, so the cascade stops after one level.
        if (e.PropertyName == nameof(PresetDestinationViewModel.Enabled))
        {
            var changed = sender as PresetDestinationViewModel;
            var destination = changed.Destination;

            // Enabling a wall switches off its member screens (a cascade's by their device) and any
            // other wall sharing a member, so a screen never stays on under two owners. Disabling
            // anything changes nothing else.
            if (destination is TVwDest vw)
            {
                if (changed.Enabled)
                {
                    foreach (var d in Destinations.Where(x => vw.DestinationParameters.Any(y => y.DestinationId == x.Model.Id || y.DestinationId == x.Model.GroupId)))
                    {
                        d.Enabled = false;
                    }

                    // The wall itself is skipped by id; two walls conflict when any DestinationId
                    // in one's parameters appears in the other's.
                    foreach (var d in Destinations.Where(x => x.Model.Id != vw.Id && x.Model is TVwDest dest && dest.DestinationParameters.Any(node => vw.DestinationParameters.Any(currentNode => currentNode.DestinationId == node.DestinationId))))
                    {
                        d.Enabled = false;
                    }
                }
            }
            else
            {
                if (changed.Destination is { } node)
                {
                    if (changed.Enabled)
                    {
                        // Enabling a single screen switches off every wall that lists that screen,
                        // or its device (a cascade's output), among its DestinationParameters.
                        foreach (var d in Destinations.Where(x => x.Model is TVwDest dest && dest.DestinationParameters.Any(y => y.DestinationId == node.Id || y.DestinationId == node.GroupId)))
                        {
                            d.Enabled = false;
                        }
                    }
                }
            }
        }
    }

    public bool Equals(PresetViewModel<TPresetDestination, TData, TVwDest, TVwData, TVwParams, TDestPairs, TVwPairs>? other)
    {
        // Equality is the base class's, compared as IPresetViewModel.
        return base.Equals((IPresetViewModel)other);
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        base.OnNavigatedFrom(parameters);
        // Adds the stored route to the outgoing parameters so the page being returned to receives
        // it.
        parameters.AddLastRoute(_pageRoute);
    }
}
