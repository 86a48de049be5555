// Stand-in for Prism.Maui's PageNavigationService: navigates real MAUI Page objects in the window
// held by IWindowManager. Each navigated page gets its own container scope (so the scoped
// INavigationService, IPageDialogService and IPageAccessor are per page), its view model is built
// from that scope by route name and set as BindingContext, and the registered page behaviours are
// attached. Segments: "NavigationPage" (a PrismNavigationPage), "TabbedPage", registered routes,
// "__RemovePage" / "../", absolute "/A/B" (replaces the window's root page), "Route?key=value".
// Every segment goes through the virtual ProcessNavigation, so a derived class's override decides.
// Lifecycle: IInitialize / IInitializeAsync (page and view model) before a page is shown; after the
// stack has changed, OnNavigatedFrom on the page left and then OnNavigatedTo on the page(s) shown,
// with the same parameters object; IDestructible on pages that left the stack; IPageLifecycleAware
// from Page.Appearing/Disappearing (held back until the navigation has finished).
using System.Runtime.CompilerServices;
using Prism.AppModel;
using Prism.Common;
using Prism.Controls;
using Prism.Events;
using Prism.Ioc;

namespace Prism.Navigation;

public class PageNavigationService : INavigationService
{
    private const string RemovePageSegmentName = "__RemovePage";
    private const string NavigationPageSegmentName = "NavigationPage";
    private const string TabbedPageSegmentName = "TabbedPage";

    private static readonly AsyncLocal<NavigationRun?> CurrentRun = new();
    private static readonly ConditionalWeakTable<Page, PageState> PageStates = new();

    private readonly IContainerProvider _container;
    private readonly IWindowManager _windowManager;
    private readonly IEventAggregator _eventAggregator;
    private readonly IPageAccessor _pageAccessor;

    public PageNavigationService(IContainerProvider container, IWindowManager windowManager, IEventAggregator eventAggregator, IPageAccessor pageAccessor)
    {
        _container = container;
        _windowManager = windowManager;
        _eventAggregator = eventAggregator;
        _pageAccessor = pageAccessor;
    }

    /// <summary>The route a page was created for (null for a page navigation did not create).</summary>
    public static string? GetRoute(Page page) => PageStates.TryGetValue(page, out var state) ? state.Route : null;

    /// <summary>The navigation service of a page's own scope (null for a page navigation did not create).</summary>
    internal static INavigationService? NavigationOf(Page page) =>
        PageStates.TryGetValue(page, out var state) ? state.Scope?.Resolve<INavigationService>() : null;

    public virtual async Task<INavigationResult> NavigateAsync(Uri uri, INavigationParameters parameters)
    {
        var run = new NavigationRun(NavigationMode.New);
        return await RunAsync(run, async () =>
        {
            parameters ??= new NavigationParameters();
            var segments = UriParsingHelper.GetUriSegments(uri);
            if (segments.Count == 0)
                throw new ArgumentException($"Navigation URI '{uri}' has no segment.", nameof(uri));
            var currentPage = uri.IsAbsoluteUri ? null : GetCurrentPage();
            run.Left = currentPage ?? TopPage();
            await ProcessNavigation(currentPage!, segments, parameters,
                parameters.TryGetValue<bool>("useModalNavigation", out var modal) ? modal : null,
                parameters.TryGetValue<bool>("animated", out var animated) ? animated : null);

            var shownParameters = run.Arrived.Count > 0 ? run.Arrived[^1].Parameters : Segment(parameters, null, run.Mode);
            if (run.Left is not null && !run.Arrived.Any(a => a.Page == run.Left))
                Lifecycle.NavigatedFrom(run.Left, shownParameters);
            foreach (var (page, pageParameters) in run.Arrived)
                Lifecycle.NavigatedTo(page, pageParameters, deep: false);
        });
    }

    public virtual async Task<INavigationResult> GoBackAsync(INavigationParameters parameters)
    {
        var run = new NavigationRun(NavigationMode.Back);
        return await RunAsync(run, async () =>
        {
            var backParameters = Segment(parameters ?? new NavigationParameters(), null, NavigationMode.Back);
            var animated = backParameters.TryGetValue<bool>("animated", out var a) ? a : true;
            var useModal = backParameters.GetValue<bool>("useModalNavigation");
            var window = _windowManager.Current ?? throw new InvalidOperationException("There is no window to go back in.");
            var page = GetCurrentPage() ?? throw new InvalidOperationException("There is no page to go back from.");
            var modalStack = window.Navigation.ModalStack;

            Page leaving;
            if (!useModal && FindNavigationPage(page) is { } navigationPage && navigationPage.Navigation.NavigationStack.Count > 1)
            {
                leaving = navigationPage.CurrentPage;
                await navigationPage.PopAsync(animated);
            }
            else if (modalStack.Count > 0)
            {
                leaving = modalStack[^1];
                await window.Navigation.PopModalAsync(animated);
            }
            else
            {
                throw new InvalidOperationException("There is no page to go back to.");
            }

            run.Left = leaving;
            run.Removed.Add(leaving);
            Lifecycle.NavigatedFrom(leaving, backParameters);
            if (TopPage() is { } shown)
                Lifecycle.NavigatedTo(shown, backParameters, deep: true);
        });
    }

    private async Task<INavigationResult> RunAsync(NavigationRun run, Func<Task> navigation)
    {
        var windows = _windowManager as WindowManager;
        windows?.BeginNavigation();
        CurrentRun.Value = run;
        try
        {
            await navigation();
            foreach (var page in run.Removed.Distinct())
                Lifecycle.Destroy(page);
            return new NavigationResult();
        }
        catch (Exception e)
        {
            // Pages built for this navigation that never reached the screen are dropped.
            foreach (var (page, _) in run.Arrived.Where(a => a.Page.Parent is null))
                Lifecycle.Destroy(page);
            return new NavigationResult(e);
        }
        finally
        {
            CurrentRun.Value = null;
            windows?.EndNavigation();
        }
    }

    private static NavigationRun Run => CurrentRun.Value ?? throw new InvalidOperationException("No navigation is running: call NavigateAsync or GoBackAsync.");

    /// <summary>Handles one segment: dequeues it, decides modal or not, and hands it to the ProcessNavigationForX method.</summary>
    protected virtual Task ProcessNavigation(Page currentPage, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        if (segments.Count == 0)
            return Task.CompletedTask;
        var segment = segments.Dequeue();
        var segmentParameters = UriParsingHelper.GetSegmentParameters(segment);
        if (useModalNavigation is null && segmentParameters.TryGetValue<bool>("useModalNavigation", out var modal))
            useModalNavigation = modal;
        if (animated is null && segmentParameters.TryGetValue<bool>("animated", out var animate))
            animated = animate;

        if (segment == RemovePageSegmentName)
            return ProcessNavigationForRemovePageSegments(currentPage, segment, segments, parameters, useModalNavigation, animated);
        if (currentPage is null)
            return ProcessNavigationForRootPage(segment, segments, parameters, useModalNavigation, animated);
        return currentPage switch
        {
            NavigationPage navigationPage => ProcessNavigationForNavigationPage(navigationPage, segment, segments, parameters, useModalNavigation, animated),
            TabbedPage tabbedPage => ProcessNavigationForTabbedPage(tabbedPage, segment, segments, parameters, useModalNavigation, animated),
            FlyoutPage flyoutPage => ProcessNavigationForFlyoutPage(flyoutPage, segment, segments, parameters, useModalNavigation, animated),
            _ => ProcessNavigationForContentPage(currentPage, segment, segments, parameters, useModalNavigation, animated),
        };
    }

    /// <summary>
    /// "__RemovePage" (or "../"): a run of n such segments removes the current page and the n-1
    /// pages below it in its navigation stack, after the following segments have been navigated
    /// (so "__RemovePage/Devices" replaces the current page with Devices). A modal page is popped.
    /// </summary>
    protected virtual async Task ProcessNavigationForRemovePageSegments(Page currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        if (currentPage is null)
            throw new InvalidOperationException("__RemovePage needs a current page.");
        var count = 1;
        while (segments.Count > 0 && segments.Peek() == RemovePageSegmentName)
        {
            segments.Dequeue();
            count++;
        }

        var stackPage = StackLevelPage(currentPage);
        if (FindNavigationPage(currentPage) is { } navigationPage && navigationPage.Navigation.NavigationStack.Contains(stackPage))
        {
            var stack = navigationPage.Navigation.NavigationStack.ToList();
            var index = stack.IndexOf(stackPage);
            var toRemove = stack.GetRange(Math.Max(0, index - count + 1), Math.Min(count, index + 1));
            if (segments.Count > 0)
                await ProcessNavigation(currentPage, segments, parameters, useModalNavigation, animated);
            foreach (var page in toRemove)
            {
                if (!navigationPage.Navigation.NavigationStack.Contains(page))
                    continue;
                if (navigationPage.CurrentPage == page)
                    await navigationPage.PopAsync(animated ?? true);
                else
                    navigationPage.Navigation.RemovePage(page);
                Run.Removed.Add(page);
            }
            return;
        }

        var window = _windowManager.Current;
        var modalStack = window?.Navigation.ModalStack;
        if (window is null || modalStack!.Count == 0 || modalStack[^1] != ModalLevelPage(currentPage))
            throw new InvalidOperationException($"Cannot remove {currentPage.GetType().Name}: it is neither in a navigation stack nor the top modal page.");
        for (var i = 0; i < count && window.Navigation.ModalStack.Count > 0; i++)
            Run.Removed.Add(await window.Navigation.PopModalAsync(animated ?? true));
        if (segments.Count > 0)
            await ProcessNavigation(TopPage() is { } top ? Displayed(top) : null!, segments, parameters, useModalNavigation, animated);
    }

    /// <summary>Absolute navigation: the new page replaces the window's root page (modal pages are closed).</summary>
    protected virtual async Task ProcessNavigationForRootPage(string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        var window = (_windowManager as WindowManager)?.EnsureWindow() ?? _windowManager.Current
            ?? throw new InvalidOperationException("There is no window to navigate in.");
        var page = await CreatePageAsync(nextSegment, parameters);
        if (IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);

        var old = new List<Page>();
        while (window.Navigation.ModalStack.Count > 0)
            old.Add(await window.Navigation.PopModalAsync(false));
        if (window.Page is { } root)
            old.Add(root);
        window.Page = page;
        Run.Removed.AddRange(old);

        if (!IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
    }

    protected virtual Task ProcessNavigationForContentPage(Page currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated) =>
        PushNewPageAsync(currentPage, nextSegment, segments, parameters, useModalNavigation, animated);

    /// <summary>An empty navigation page gets the segment as its root page; otherwise the page is pushed on it (or shown modally).</summary>
    protected virtual async Task ProcessNavigationForNavigationPage(NavigationPage currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        if (currentPage.Navigation.NavigationStack.Count > 0)
        {
            await PushNewPageAsync(currentPage, nextSegment, segments, parameters, useModalNavigation, animated);
            return;
        }
        var page = await CreatePageAsync(nextSegment, parameters);
        if (IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
        await currentPage.PushAsync(page, false);
        if (!IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
    }

    /// <summary>A segment naming one of the tabs selects it; any other page is pushed from the tabbed page.</summary>
    protected virtual async Task ProcessNavigationForTabbedPage(TabbedPage currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        var registration = FindRoute(UriParsingHelper.GetSegmentName(nextSegment));
        var tab = currentPage.Children.FirstOrDefault(c => GetRoute(c) == registration?.Name)
            ?? currentPage.Children.FirstOrDefault(c => c.GetType() == registration?.View);
        if (tab is not null)
        {
            currentPage.CurrentPage = tab;
            await ProcessNavigation(tab, segments, parameters, useModalNavigation, animated);
            return;
        }
        await PushNewPageAsync(currentPage, nextSegment, segments, parameters, useModalNavigation, animated);
    }

    /// <summary>Shown modally when asked; otherwise the page becomes the flyout page's detail.</summary>
    protected virtual async Task ProcessNavigationForFlyoutPage(FlyoutPage currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        if (useModalNavigation == true)
        {
            await PushNewPageAsync(currentPage, nextSegment, segments, parameters, true, animated);
            return;
        }
        var page = await CreatePageAsync(nextSegment, parameters);
        if (IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
        if (currentPage.Detail is { } oldDetail)
            Run.Removed.Add(oldDetail);
        currentPage.Detail = page;
        currentPage.IsPresented = false;
        if (!IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
    }

    /// <summary>
    /// Creates the segment's page and shows it from currentPage: modally when asked (or when no
    /// navigation page can host a push), otherwise pushed on the nearest navigation page. A
    /// container page (NavigationPage, TabbedPage, FlyoutPage) gets the following segments before it
    /// is shown; any other page takes them once it is shown.
    /// </summary>
    private async Task PushNewPageAsync(Page currentPage, string nextSegment, Queue<string> segments, INavigationParameters parameters, bool? useModalNavigation, bool? animated)
    {
        var page = await CreatePageAsync(nextSegment, parameters);
        if (IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);

        var navigationPage = currentPage as NavigationPage ?? FindNavigationPage(currentPage);
        if (useModalNavigation != true && navigationPage is not null)
            await navigationPage.PushAsync(page, animated ?? true);
        else
            await currentPage.Navigation.PushModalAsync(page, animated ?? true);

        if (!IsContainer(page))
            await ProcessNavigation(page, segments, parameters, useModalNavigation, animated);
    }

    private static bool IsContainer(Page page) => page is NavigationPage or TabbedPage or FlyoutPage;

    /// <summary>The page this service belongs to, or (for a service with no page) the page on screen.</summary>
    private Page? GetCurrentPage() => _pageAccessor.Page ?? (TopPage() is { } top ? Displayed(top) : null);

    /// <summary>The top modal page, or the window's root page.</summary>
    private Page? TopPage()
    {
        var window = _windowManager.Current;
        if (window is null)
            return null;
        var modals = window.Navigation.ModalStack;
        return modals.Count > 0 ? modals[^1] : window.Page;
    }

    private static Page Displayed(Page page) => page switch
    {
        NavigationPage { CurrentPage: { } current } => Displayed(current),
        TabbedPage { CurrentPage: { } current } => Displayed(current),
        FlyoutPage { Detail: { } detail } => Displayed(detail),
        _ => page,
    };

    /// <summary>The navigation page that hosts pushes from page: its parent, or the one around its tabbed page.</summary>
    private static NavigationPage? FindNavigationPage(Page page) => page.Parent switch
    {
        NavigationPage navigationPage => navigationPage,
        TabbedPage { Parent: NavigationPage navigationPage } => navigationPage,
        _ => null,
    };

    /// <summary>The page as it sits in a navigation stack (a tab's tabbed page).</summary>
    private static Page StackLevelPage(Page page) => page.Parent is TabbedPage tabbed && tabbed.Parent is NavigationPage ? tabbed : page;

    /// <summary>The page as it sits in the modal stack (the outermost page below the window).</summary>
    private static Page ModalLevelPage(Page page)
    {
        while (page.Parent is Page parent)
            page = parent;
        return page;
    }

    private ContainerScope RootScope => (_container as ContainerScope)?.Root
        ?? throw new InvalidOperationException("PageNavigationService needs the Prism stand-in's container (PrismContainer).");

    private ViewRegistration? FindRoute(string name) =>
        RootScope.Resolve<IEnumerable<ViewRegistration>>().LastOrDefault(r => r.Name == name)
        ?? name switch
        {
            NavigationPageSegmentName => new ViewRegistration(name, typeof(PrismNavigationPage), null),
            TabbedPageSegmentName => new ViewRegistration(name, typeof(TabbedPage), null),
            _ => null,
        };

    private static NavigationParameters Segment(INavigationParameters parameters, string? segment, NavigationMode mode)
    {
        var result = parameters is NavigationParameters p ? new NavigationParameters(p) : new NavigationParameters();
        if (segment is not null)
            foreach (var entry in (NavigationParameters)UriParsingHelper.GetSegmentParameters(segment))
                result.Add(entry.Key, entry.Value);
        result.Mode = mode;
        return result;
    }

    /// <summary>
    /// Builds the segment's page in a new scope, sets its view model, attaches the behaviours,
    /// creates tabs named by "createTab" query values, and initializes page and view model.
    /// </summary>
    private async Task<Page> CreatePageAsync(string segment, INavigationParameters parameters)
    {
        var run = Run;
        var name = UriParsingHelper.GetSegmentName(segment);
        var registration = FindRoute(name) ?? throw new KeyNotFoundException($"No page is registered for navigation to '{name}'.");
        var segmentParameters = Segment(parameters, segment, run.Mode);
        var page = CreatePage(registration);

        if (page is TabbedPage tabbedPage)
        {
            foreach (var tabName in segmentParameters.Where(e => e.Key == "createTab").Select(e => e.Value?.ToString()))
            {
                var tabRegistration = FindRoute(tabName ?? "") ?? throw new KeyNotFoundException($"No page is registered for the tab '{tabName}'.");
                tabbedPage.Children.Add(CreatePage(tabRegistration));
            }
            foreach (var child in tabbedPage.Children.Where(c => !PageStates.TryGetValue(c, out _)))
                Attach(child, PageStates.GetValue(page, _ => new PageState()).Scope!, null);
            if (segmentParameters.GetValue<string>("selectedTab") is { } selected
                && tabbedPage.Children.FirstOrDefault(c => GetRoute(c) == selected) is { } selectedPage)
                tabbedPage.CurrentPage = selectedPage;
        }

        run.Arrived.Add((page, segmentParameters));
        await Lifecycle.InitializeAsync(page, segmentParameters);
        return page;
    }

    private Page CreatePage(ViewRegistration registration)
    {
        var scope = RootScope.CreateScope();
        var accessor = scope.Resolve<IPageAccessor>();
        var page = (Page)scope.Resolve(registration.View);
        accessor.Page = page;
        if (registration.ViewModel is not null)
            page.BindingContext = scope.Resolve(registration.ViewModel);
        Attach(page, scope, registration.Name);
        return page;
    }

    private void Attach(Page page, ContainerScope scope, string? route)
    {
        var state = PageStates.GetValue(page, _ => new PageState());
        state.Scope = scope;
        state.Route = route;
        page.Behaviors.Add(new PageLifecycleBehavior(_windowManager as WindowManager));
        foreach (var behavior in RootScope.Resolve<IEnumerable<PageBehaviorRegistration>>())
            page.Behaviors.Add((Behavior)scope.Resolve(behavior.Behavior));
    }

    private sealed class PageState
    {
        public ContainerScope? Scope { get; set; }
        public string? Route { get; set; }
        public bool Destroyed { get; set; }
    }

    private sealed class NavigationRun
    {
        public NavigationRun(NavigationMode mode)
        {
            Mode = mode;
        }

        public NavigationMode Mode { get; }
        public Page? Left { get; set; }
        public List<(Page Page, NavigationParameters Parameters)> Arrived { get; } = new();
        public List<Page> Removed { get; } = new();
    }

    /// <summary>Raises IPageLifecycleAware on the page and its view model from Appearing/Disappearing.</summary>
    private sealed class PageLifecycleBehavior : Behavior<Page>
    {
        private readonly WindowManager? _windows;

        public PageLifecycleBehavior(WindowManager? windows)
        {
            _windows = windows;
        }

        protected override void OnAttachedTo(Page page)
        {
            base.OnAttachedTo(page);
            page.Appearing += OnAppearing;
            page.Disappearing += OnDisappearing;
        }

        protected override void OnDetachingFrom(Page page)
        {
            page.Appearing -= OnAppearing;
            page.Disappearing -= OnDisappearing;
            base.OnDetachingFrom(page);
        }

        private void OnAppearing(object? sender, EventArgs e) => Raise((Page)sender!, appearing: true);

        private void OnDisappearing(object? sender, EventArgs e) => Raise((Page)sender!, appearing: false);

        private void Raise(Page page, bool appearing)
        {
            void Invoke()
            {
                if (PageStates.TryGetValue(page, out var state) && state.Destroyed)
                    return;
                // A tab that shares its tabbed page's view model leaves the call to the tabbed page.
                var sharesParentContext = page.Parent is Page parent && ReferenceEquals(parent.BindingContext, page.BindingContext);
                foreach (var target in sharesParentContext ? new object[] { page } : new object?[] { page, page.BindingContext })
                {
                    if (target is IPageLifecycleAware aware)
                    {
                        if (appearing)
                            aware.OnAppearing();
                        else
                            aware.OnDisappearing();
                    }
                }
            }

            if (_windows is null)
                Invoke();
            else
                _windows.RunOrDefer(Invoke);
        }
    }

    private static class Lifecycle
    {
        private static IEnumerable<object> Distinct(IEnumerable<object?> targets) =>
            targets.Where(t => t is not null).Distinct(ReferenceEqualityComparer.Instance)!;

        private static IEnumerable<object?> Own(Page page)
        {
            yield return page;
            // Read only after the page itself was called: a page may set its BindingContext there.
            yield return page.BindingContext;
        }

        /// <summary>A page with its view model, its tabs (all of them or the selected one) and, when deep, what a container shows.</summary>
        private static IEnumerable<object?> Targets(Page page, bool deep, bool allTabs)
        {
            foreach (var target in Own(page))
                yield return target;
            var inner = page switch
            {
                NavigationPage { CurrentPage: { } current } when deep => new[] { current },
                FlyoutPage { Detail: { } detail } when deep => new[] { detail },
                TabbedPage tabbed when allTabs => tabbed.Children.ToArray(),
                TabbedPage { CurrentPage: { } current } => new[] { current },
                _ => Array.Empty<Page>(),
            };
            foreach (var child in inner)
            {
                foreach (var target in Targets(child, deep, allTabs))
                    yield return target;
            }
        }

        public static async Task InitializeAsync(Page page, INavigationParameters parameters)
        {
            foreach (var target in Distinct(Targets(page, deep: false, allTabs: true)))
            {
                if (target is IInitialize initialize)
                    initialize.Initialize(parameters);
                if (target is IInitializeAsync initializeAsync)
                    await initializeAsync.InitializeAsync(parameters);
            }
        }

        public static void NavigatedFrom(Page page, INavigationParameters parameters)
        {
            foreach (var target in Distinct(Targets(page, deep: true, allTabs: false)))
                (target as INavigatedAware)?.OnNavigatedFrom(parameters);
        }

        public static void NavigatedTo(Page page, INavigationParameters parameters, bool deep)
        {
            foreach (var target in Distinct(Targets(page, deep, allTabs: false)))
                (target as INavigatedAware)?.OnNavigatedTo(parameters);
        }

        /// <summary>Destroys a page that left the stack, with everything it contains, and ends its scope.</summary>
        public static void Destroy(Page page)
        {
            var pages = new List<Page>();
            Collect(page, pages);
            var destroyed = new HashSet<object>(ReferenceEqualityComparer.Instance);
            foreach (var p in pages)
            {
                var state = PageStates.GetValue(p, _ => new PageState());
                if (state.Destroyed)
                    continue;
                state.Destroyed = true;
                foreach (var target in Own(p))
                {
                    if (target is IDestructible destructible && destroyed.Add(target))
                        destructible.Destroy();
                }
                p.Behaviors.Clear();
                state.Scope?.Dispose();
            }
        }

        private static void Collect(Page page, List<Page> pages)
        {
            IEnumerable<Page> children = page switch
            {
                NavigationPage navigationPage => navigationPage.Navigation.NavigationStack,
                TabbedPage tabbed => tabbed.Children,
                FlyoutPage flyout => new[] { flyout.Flyout, flyout.Detail }.Where(p => p is not null),
                _ => Array.Empty<Page>(),
            };
            foreach (var child in children.ToList())
                Collect(child, pages);
            pages.Add(page);
        }
    }
}
