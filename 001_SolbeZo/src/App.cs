using SolbeZo.Abstractions;

namespace SolbeZo;

/// <summary>
/// The application: its resources are the app's styles, and it keeps the quick actions service
/// running from the start.
/// </summary>
public partial class App : Application
{
    public App(IActionsService actions)
    {
        Actions = actions;
        Resources.MergedDictionaries.Add(new Styles.Styles());
    }

    internal IActionsService Actions { get; }

    protected override Window CreateWindow(IActivationState activationState) => new();
}
