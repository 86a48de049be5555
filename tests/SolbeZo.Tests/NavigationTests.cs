/*
 * Drives the app's navigation through real Prism pages in a started window. Each test builds a
 * fresh container and uses the root navigation service for one absolute route that sets up a
 * starting stack. It then navigates again from the current page's view model. The assertions then
 * read the window's navigation and modal stacks.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Prism;
using Prism.Controls;
using Prism.Ioc;
using Prism.Navigation;
using SolbeZo.Behaviors;
using SolbeZo.Services;
using SolbeZo.ViewModel;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// The app's own navigation rules (CustomPageNavigationService) and the page scope handed to view
/// models (ScopedServiceInjector), through real pages in a window.
/// </summary>
public class NavigationTests
{
    public class PageA : ContentPage { }
    public class PageB : ContentPage { }
    public class PageC : ContentPage { }

    /// <summary>
    /// One view model type serves all three routes, so any page's BindingContext can be cast to it.
    /// </summary>
    public class Vm : SolbeZo.ViewModel.ViewModelBase
    {
        public override string Id => GetType().Name;
        protected override ILogger Logger => NullLogger.Instance;
        public Task<INavigationResult> Go(string route, params (string, object)[] args) => Navigation.NavigateAsync(route, args);
    }

    /// <summary>
    /// Returns the started window and the container's root navigation service, which the tests use
    /// only for their first absolute route.
    /// </summary>
    private static async Task<(Window window, INavigationService root)> StartAsync()
    {
        var container = PrismAppHost.CreateContainer();
        container.RegisterScoped<INavigationService, CustomPageNavigationService>();
        container.RegisterPageBehavior<ScopedServiceInjector>();
        container.RegisterForNavigation<PrismNavigationPage>("NavigationPage");
        container.RegisterForNavigation<PageA, Vm>("A");
        container.RegisterForNavigation<PageB, Vm>("B");
        container.RegisterForNavigation<PageC, Vm>("C");
        var window = await OnUi(() => PrismAppHost.StartAsync(container));
        return (window, container.Resolve<INavigationService>());
    }

    private static Vm ViewModelOf(Page page) => (Vm)page.BindingContext;

    [Fact]
    public async Task A_navigated_view_model_navigates_from_its_own_page()
    {
        var (window, root) = await StartAsync();
        // The leading slash makes the route absolute: the window's page becomes a NavigationPage
        // holding A.
        await OnUi(() => root.NavigateAsync("/NavigationPage/A"));
        var stack = (NavigationPage)window.Page;

        var result = await OnUi(() => ViewModelOf(stack.CurrentPage).Go("B"));

        Assert.True(result.Success, result.Exception?.ToString());
        Assert.Equal(new[] { typeof(PageA), typeof(PageB) }, stack.Navigation.NavigationStack.Select(p => p.GetType()));
    }

    [Fact]
    public async Task The_remove_page_segment_replaces_the_current_page()
    {
        var (window, root) = await StartAsync();
        await OnUi(() => root.NavigateAsync("/NavigationPage/A/B"));
        var stack = (NavigationPage)window.Page;

        // The segment before C drops B, the current page, and then pushes C, so the stack ends as
        // A then C.
        await OnUi(() => ViewModelOf(stack.CurrentPage).Go("__RemovePage/C"));

        Assert.Equal(new[] { typeof(PageA), typeof(PageC) }, stack.Navigation.NavigationStack.Select(p => p.GetType()));
    }

    [Fact]
    public async Task A_push_with_no_navigation_page_to_host_it_becomes_modal()
    {
        var (window, root) = await StartAsync();
        // A is the window's page itself, with no NavigationPage around it.
        await OnUi(() => root.NavigateAsync("/A"));

        await OnUi(() => ViewModelOf(window.Page).Go("B"));

        Assert.IsType<PageA>(window.Page);
        Assert.IsType<PageB>(Assert.Single(window.Page.Navigation.ModalStack));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(null, true)]
    public async Task A_parameter_overrides_the_modal_flag_of_the_segment(bool? parameter, bool modal)
    {
        var (window, root) = await StartAsync();
        await OnUi(() => root.NavigateAsync("/NavigationPage/A"));
        var stack = (NavigationPage)window.Page;
        // Null sends no parameter, so the route's own useModalNavigation=true applies. A false
        // parameter overrides the query, and B is pushed instead.
        var args = parameter is null ? Array.Empty<(string, object)>() : new[] { ("useModalNavigation", (object)parameter.Value) };

        await OnUi(() => ViewModelOf(stack.CurrentPage).Go("B?useModalNavigation=true", args));

        // Modal: B is the one modal page, and the NavigationPage keeps only A. Pushed: the stack
        // holds A and B.
        Assert.Equal(modal, stack.Navigation.ModalStack.Count == 1);
        Assert.Equal(modal ? 1 : 2, stack.Navigation.NavigationStack.Count);
    }
}
