using Microsoft.Maui.ApplicationModel;

namespace SolbeZo.Abstractions;

/// <summary>
/// Publishes the routing presets chosen as shortcuts as the app's quick actions.
/// </summary>
public interface IActionsService
{
    void Init();
    void UpdateActions();
    Task UpdateActions(CancellationToken cts, bool sync);
    IEnumerable<IAppAction> ActionHandlers { get; }
}

/// <summary>
/// A published quick action, the preset it recalls and the handler that recalls it.
/// </summary>
public interface IAppAction
{
    int ShortcutId { get; }
    string PresetId { get; }
    AppAction AppAction { get; }
    Func<Task> Handler { get; }
}
