using CommunityToolkit.Mvvm.ComponentModel;
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.ViewModel;

/// <summary>
/// One row of the connector editor: the connector's name, enable flag, colour and, for cascade
/// outputs, its mirror mode.
/// </summary>
internal partial class ConnectorEditorViewModel<T> : BaseConnectorViewModel<T>, IConnectorEditorViewModel
    where T : class, IConnectorBase
{
    [ObservableProperty]
    private eMirrorModes _mirrorMode;
}
