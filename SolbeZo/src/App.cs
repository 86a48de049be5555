using Microsoft.Maui.ApplicationModel;
using Prism.Ioc;
using SolbeZo.Abstractions;
using SolbeZo.Extensions;

namespace SolbeZo;

/// <summary>
/// The application: its resources are the app's styles, it keeps the quick actions service running
/// from the start and recalls the quick action the user chooses, and its devices run while the app is in front.
/// </summary>
public partial class App : Application, IErrorHandler
{
    private readonly IContainerProvider _container;

    public App(IActionsService actions, IContainerProvider container)
    {
        Actions = actions;
        _container = container;
        // The quick action the user chooses on the home screen recalls its preset.
        AppActions.Current.AppActionActivated += (_, e) =>
            actions.ActionHandlers.FirstOrDefault(a => a.AppAction.Id == e.AppAction.Id)?.Handler().FireAndForgetSafeAsync(this);
        Resources.MergedDictionaries.Add(new Styles.Styles());
    }

    internal IActionsService Actions { get; }

    protected override void OnStart() => _container.EnableAll().FireAndForgetSafeAsync(this);

    protected override void OnResume() => _container.EnableAll().FireAndForgetSafeAsync(this);

    protected override void OnSleep() => _container.DisableAll().FireAndForgetSafeAsync(this);

    public void HandleError(Exception ex) => _container.Resolve<IErrorHandler>().HandleError(ex);

    protected override Window CreateWindow(Microsoft.Maui.IActivationState activationState) => new();
}
