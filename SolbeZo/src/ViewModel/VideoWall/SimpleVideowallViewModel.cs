/*
 * Concrete video wall view model that leaves the wall logic to its base class. The constructor
 * checks the logger, hands the model, route delegate and destination factory to Init, then calls
 * OnAppearing at once, so the instance is loaded as soon as it is built. Two public methods let a
 * parent forward child changes into the base handlers.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using Microsoft.Extensions.Logging;
using Prism.Navigation;
using System.ComponentModel;

namespace SolbeZo.ViewModel.VideoWall;
internal sealed class SimpleVideowallViewModel<TData, TParams> : BaseVideowallViewModel<TData, TParams>,
    IEquatable<SimpleVideowallViewModel<TData, TParams>>
    where TData : class, IVwGroup
    where TParams : IVideoWallDestinationParameters
{
    public SimpleVideowallViewModel(
          TData model
        , RouteDelegate<ISource, IVwDestination> routeDelegate
        , Func<Lazy<TrulyObservableCollection<IDestination>>> destinations
        , ICloudTable<TParams> vwParams
        , ILogger<SimpleVideowallViewModel<TData, TParams>> logger) : base(vwParams)
    {
        Guard.IsNotNull(logger);

        Logger = logger;
        Init(model, routeDelegate, destinations);
        OnAppearing();
    }

    protected override ILogger Logger { get; }
    /// <inheritdoc/>
    public bool Equals(SimpleVideowallViewModel<TData, TParams>? other)
    {
        return base.Equals(other);
    }

    public void OnChildPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        Value_ItemPropertyChanged(sender, e);
    }

    public void OnChildCollectionChanged()
    {
        // The base collection handler gets a null sender and null arguments.
        Value_CollectionChanged(null, null);
    }
}
