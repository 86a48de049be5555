#nullable enable

using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// One connector on the connector editing page; its name, colour and enable flag write through
/// to the stored connector.
/// </summary>
internal partial class ConnectorEditorViewModel<TConnector> : BaseConnectorViewModel<TConnector>, IConnectorEditorViewModel, IEquatable<ConnectorEditorViewModel<TConnector>>
    where TConnector : class, IConnector, IWithNameSetter, IWithEnableSetter
{
    protected override ILogger Logger { get; }

    public ConnectorEditorViewModel(TConnector connector, ILogger<ConnectorEditorViewModel<TConnector>> logger)
    {
        Logger = logger;
        UpdateFromModel(connector);
    }

    [ObservableProperty]
    private eMirrorModes mirrorMode;

    public bool Equals(ConnectorEditorViewModel<TConnector>? other) => other is not null && Id == other.Id;
}
