// Stand-in for the platform's hosting of the MAUI Application (what a device's platform code attaches
// to it): a handler whose MauiContext gives the services views look up through the application, here
// the animation manager, ticking on a timer as a device's display refresh would.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;

namespace SolbeZo.Platform;

public static class StandInPlatform
{
    public static void Attach(Application application)
    {
        var services = new ServiceCollection()
            .AddSingleton<IAnimationManager>(_ => new AnimationManager(new Ticker()))
            .BuildServiceProvider();
        var handler = new ApplicationHandler();
        handler.SetMauiContext(new MauiContext(services));
        application.Handler = handler;
    }

    private sealed class ApplicationHandler() : ElementHandler<IApplication, object>(new PropertyMapper<IApplication, ApplicationHandler>())
    {
        protected override object CreatePlatformElement() => new();
    }
}
