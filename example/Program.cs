// The host's part of the app (what MAUI's platform code does on a phone): the UI dispatcher, the home
// screen's quick actions, the app from MauiProgram.CreateMauiApp(), its window, and, in place of the
// platform's sign-in web view, the test user signed in with MSAL's username/password call. Each page
// the app shows is printed as its route, page type and view model type. Runs until stopped (Ctrl+C
// or end of input).
using Microsoft.Identity.Client;
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using SolbeZo;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Platform;
using SolbeZo.Stubs.SignIn;

var user = Environment.GetEnvironmentVariable("SOLBEZO_TEST_USER") ?? "tester@solbezo.test";
var password = Environment.GetEnvironmentVariable("SOLBEZO_TEST_PASSWORD") ?? "Passw0rd!";

var ui = StandInDispatcher.Install();
StandInAppActions.Install();
var signIn = new B2CSignInStandIn();
signIn.AddUser(user, password, "Test User");

var app = MauiProgram.CreateMauiApp();
app.Services.GetRequiredService<IContainerRegistry>().RegisterInstance<IMsalHttpClientFactory>(signIn);

var auth = app.Services.GetRequiredService<IAuthenticate>();
#pragma warning disable CS0618 // the username/password call stands in for the platform's web view
await auth.PublicClient.AcquireTokenByUsernamePassword(AzureConstants.Scopes, user, password).ExecuteAsync();
#pragma warning restore CS0618
Console.WriteLine($"Signed in {user}");

await ui.DispatchAsync(async () =>
{
    var application = (Application)app.Services.GetRequiredService<IApplication>();
    StandInPlatform.Attach(application);
    application.PageAppearing += (_, page) =>
        Console.WriteLine($"{PageNavigationService.GetRoute(page)}\t{page.GetType().Name}\t{page.BindingContext?.GetType().Name}");
    await PrismAppHost.StartAsync(app.Services);
});

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
_ = Task.Run(() => { while (Console.In.ReadLine() is not null) { } stop.TrySetResult(); });
await stop.Task;
