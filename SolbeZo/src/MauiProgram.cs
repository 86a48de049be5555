using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Prism;
using Prism.Navigation;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Services;

namespace SolbeZo;

/// <summary>
/// The app's start, called by the platform: the app, its fonts, logging, the container with the
/// core module and the services of this platform, and the first page.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts => fonts.AddFont(Styles.FontIcons.FontFile, Styles.FontIcons.FontFamily));
        builder.Logging.AddConsole();

        var platform = new LocalPlatformHelper();
        builder.Services
            .AddSingleton<IPlatformHelper>(platform)
            .AddSingleton<IOnlineResolver, OnlineResolver>()
            .AddSingleton<IHttpServiceBuilder, HttpServiceBuilder>()
            .AddSingleton(typeof(EnvironmentInfo), new EnvironmentInfo { BuildString = typeof(App).Assembly.GetName().Version?.ToString() })
            .AddSingleton(new LocalAuthConfig(nameof(SolbeZo), Path.Combine(platform.DirPwd, "pin"), 4, 300_000))
            .AddSingleton<IActionsService, ActionsService>()
            .AddSingleton<IAuthenticate>(services => new AuthenticationProvider(
                CreatePublicClient(services.GetService<IMsalHttpClientFactory>()),
                services.GetRequiredService<ILoggerFactory>(),
                services.GetRequiredService<IHttpServiceBuilder>()));
        builder.UsePrism(new CoreModule(), navigation => navigation.NavigateAsync(NavRoutes.SplashFull));
        return builder.Build();
    }

    /// <summary>
    /// MSAL for the B2C tenant of the settings; an HTTP client factory the container holds is
    /// handed to it.
    /// </summary>
    private static IPublicClientApplication CreatePublicClient(IMsalHttpClientFactory httpClientFactory)
    {
        var builder = PublicClientApplicationBuilder.Create(AzureConstants.ClientId)
            .WithB2CAuthority(AzureConstants.SignUpSignInAuthority)
            .WithRedirectUri(AzureConstants.RedirectUri);
        return (httpClientFactory is null ? builder : builder.WithHttpClientFactory(httpClientFactory)).Build();
    }
}
