/*
 * Shows one source connector as a button, holding the destinations it currently feeds and a busy
 * flag.
 */
#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// A source button: the connector and the destinations it now feeds.
/// </summary>
internal partial class SourceConnectorViewModel<TConnector> : BaseConnectorViewModel<TConnector>, ISource, IEquatable<SourceConnectorViewModel<TConnector>>
    where TConnector : class, IConnectorBase
{
    protected override ILogger Logger { get; }

    public SourceConnectorViewModel(TConnector connector, ILogger<SourceConnectorViewModel<TConnector>> logger)
    {
        Logger = logger;
        UpdateFromModel(connector);
    }

    public TrulyObservableCollection<IDestination> CurrentDestinations { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    /// <summary>
    /// Two sources are equal when their Ids match. The typed overload routes here, so both
    /// overloads agree.
    /// </summary>
    public bool Equals(ISource? other) => other is not null && Id.Equals(other.Id);

    public bool Equals(SourceConnectorViewModel<TConnector>? other) => Equals((ISource?)other);
}
