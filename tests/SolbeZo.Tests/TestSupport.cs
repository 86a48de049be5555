using System.Runtime.CompilerServices;
using SolbeZo.Platform;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolbeZo.Tests;

/// <summary>
/// What the platform gives a running app: the UI dispatcher and the home screen's quick actions,
/// installed once for every test.
/// </summary>
internal static class TestSupport
{
    public static StandInDispatcher Ui { get; private set; }

    /// <summary>The home screen's quick actions.</summary>
    public static StandInAppActions HomeScreen { get; private set; }

    [ModuleInitializer]
    internal static void Init()
    {
        // The app's data folder (stores, the PIN) is a fresh one for each run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("solbezo-").FullName);
        Ui = StandInDispatcher.Install();
        HomeScreen = StandInAppActions.Install();
    }

    /// <summary>
    /// Runs UI work on the dispatcher's thread, as the platform runs page events.
    /// </summary>
    public static Task<T> OnUi<T>(Func<Task<T>> work) => Ui.DispatchAsync(work);

    public static Task OnUi(Func<Task> work) => Ui.DispatchAsync(work);
}
