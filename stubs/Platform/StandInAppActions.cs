// Stand-in for the platform's home-screen quick actions (MAUI's IAppActions), which plain net10.0
// lacks: there every AppActions call throws NotImplementedInReferenceAssemblyException. MAUI's
// AppActions.SetCurrent is internal, so Install() sets this one through reflection. It keeps the list
// the app publishes (what the home screen would show), and Choose(id) raises AppActionActivated for
// that action, as the platform does when the user taps it.
using System.Reflection;
using Microsoft.Maui.ApplicationModel;

namespace SolbeZo.Platform;

public sealed class StandInAppActions : IAppActions
{
    private volatile AppAction[] _published = [];

    /// <summary>Makes a new stand-in AppActions.Current, or returns the one installed before.</summary>
    public static StandInAppActions Install()
    {
        if (AppActions.Current is StandInAppActions installed)
            return installed;
        var actions = new StandInAppActions();
        typeof(AppActions).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [actions]);
        return actions;
    }

    /// <summary>The actions the app published last, in its order.</summary>
    public IReadOnlyList<AppAction> Published => _published;

    public bool IsSupported => true;

    public event EventHandler<AppActionEventArgs>? AppActionActivated;

    public Task<IEnumerable<AppAction>> GetAsync() => Task.FromResult<IEnumerable<AppAction>>(_published);

    public Task SetAsync(IEnumerable<AppAction> actions)
    {
        _published = actions.ToArray();
        return Task.CompletedTask;
    }

    /// <summary>The user taps the published action with this id.</summary>
    public void Choose(string id) => AppActionActivated?.Invoke(this, new AppActionEventArgs(_published.Single(a => a.Id == id)));
}
