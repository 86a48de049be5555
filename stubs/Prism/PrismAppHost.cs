// Stand-in for Prism.Maui's app builder (UsePrism / PrismAppBuilder), kept minimal: it makes the
// stand-in container the MauiApp's service provider, registers the stand-in's own services, runs a
// module's RegisterTypes, and lets the host (the platform's part) open the window and run the first
// navigation. Not Prism's API: only what this app's start and its host need.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Prism.Common;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Navigation;
using Prism.Services;

namespace Prism;

public static class PrismAppHost
{
    /// <summary>
    /// A container holding services' registrations plus the stand-in's own: IWindowManager and
    /// IEventAggregator (singletons); IPageAccessor, INavigationService (PageNavigationService; a later
    /// RegisterScoped of INavigationService replaces it) and IPageDialogService, scoped per page.
    /// IContainerProvider, IContainerRegistry, DryIoc.IContainer and IServiceProvider resolve to the
    /// container (or the page's scope) itself. Logging and the MAUI dispatcher get fallbacks when
    /// services has none.
    /// </summary>
    public static PrismContainer CreateContainer(IServiceCollection? services = null)
    {
        var container = services is null ? new PrismContainer() : new PrismContainer(services);
        container.RegisterInstance<IWindowManager>(new WindowManager(container));
        container.RegisterSingleton<IEventAggregator, EventAggregator>();
        container.RegisterScoped<IPageAccessor, PageAccessor>();
        container.RegisterScoped<INavigationService, PageNavigationService>();
        container.RegisterScoped<IPageDialogService, PageDialogService>();
        if (!container.IsRegistered(typeof(ILoggerFactory)))
            container.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        if (!container.IsRegistered(typeof(ILogger<>)))
            container.Register(typeof(ILogger<>), typeof(Logger<>));
        if (!container.IsRegistered(typeof(IDispatcherProvider)))
            container.RegisterScoped<IDispatcherProvider>(_ => DispatcherProvider.Current);
        if (!container.IsRegistered(typeof(IDispatcher)))
            container.RegisterScoped<IDispatcher>(_ => DispatcherProvider.Current.GetForCurrentThread()!);
        return container;
    }

    /// <summary>
    /// MauiProgram's call: the MauiApp's services become a PrismContainer (CreateContainer with
    /// builder.Services), module.RegisterTypes runs on it, and onStart is kept for StartAsync.
    /// </summary>
    public static MauiAppBuilder UsePrism(this MauiAppBuilder builder, IModule module, Func<INavigationService, Task<INavigationResult>> onStart)
    {
        builder.ConfigureContainer(new ServiceProviderFactory(module, onStart));
        return builder;
    }

    /// <summary>
    /// The platform's part, called by the host once the MauiApp is built: opens the app's window
    /// (through IApplication.CreateWindow), runs the module's OnInitialized and then the start
    /// navigation given to UsePrism from the root INavigationService. Throws when that navigation
    /// fails. With a container made by CreateContainer (no UsePrism) it only opens the window.
    /// </summary>
    public static async Task<Window> StartAsync(IServiceProvider services)
    {
        var container = services as ContainerScope ?? (ContainerScope)services.GetRequiredService<IContainerProvider>();
        var windows = container.Resolve<IWindowManager>();
        var window = (windows as WindowManager)?.EnsureWindow() ?? windows.Current
            ?? throw new InvalidOperationException("The window manager has no window.");
        if (container.IsRegistered(typeof(Startup)))
        {
            var startup = container.Resolve<Startup>();
            startup.Module.OnInitialized(container);
            var result = await startup.OnStart(container.Resolve<INavigationService>());
            if (!result.Success)
                throw new InvalidOperationException($"The start navigation failed: {result.Exception?.Message}", result.Exception);
        }
        return window;
    }

    private sealed record Startup(IModule Module, Func<INavigationService, Task<INavigationResult>> OnStart);

    private sealed class ServiceProviderFactory(IModule module, Func<INavigationService, Task<INavigationResult>> onStart)
        : IServiceProviderFactory<PrismContainer>
    {
        public PrismContainer CreateBuilder(IServiceCollection services)
        {
            var container = CreateContainer(services);
            container.RegisterInstance(new Startup(module, onStart));
            module.RegisterTypes(container);
            return container;
        }

        public IServiceProvider CreateServiceProvider(PrismContainer containerBuilder) => containerBuilder;
    }
}
