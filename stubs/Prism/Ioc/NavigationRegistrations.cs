// Stand-in for Prism.Maui's navigation registrations: RegisterForNavigation (a route name mapped to a
// page type and, optionally, its view model type) and RegisterPageBehavior (a MAUI Behavior attached to
// every page that navigation creates). Both are stored in the container as instances.
namespace Prism.Ioc;

internal sealed record ViewRegistration(string Name, Type View, Type? ViewModel);

internal sealed record PageBehaviorRegistration(Type Behavior);

public static class ContainerRegistryNavigationExtensions
{
    /// <summary>The page and view model pairing is per route name: one page type may appear under several names.</summary>
    public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        where TView : Page =>
        registry.RegisterInstance(new ViewRegistration(name ?? typeof(TView).Name, typeof(TView), typeof(TViewModel)));

    /// <summary>A page with no view model: it keeps whatever BindingContext it sets itself.</summary>
    public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
        where TView : Page =>
        registry.RegisterInstance(new ViewRegistration(name ?? typeof(TView).Name, typeof(TView), null));

    /// <summary>Built from the page's own scope and added to every page that navigation creates.</summary>
    public static IContainerRegistry RegisterPageBehavior<TBehavior>(this IContainerRegistry registry)
        where TBehavior : Behavior =>
        registry.RegisterInstance(new PageBehaviorRegistration(typeof(TBehavior)));
}
