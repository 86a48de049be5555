/*
 * Starts the whole app through AppRun, with or without a stored sign-in, and follows its pages,
 * alerts and database mode. Page commands run through OnUi on the dispatcher thread. The Until
 * helpers wait out the asynchronous navigation before each assertion.
 */
using SolbeZo.Abstractions;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.ViewModel;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// The start and sign-in jobs, from MauiProgram.CreateMauiApp().
/// </summary>
public class StartTests
{
    [Theory]
    [InlineData(false, "Login")]
    [InlineData(true, "Devices")]
    public async Task The_app_starts_at_splash_and_goes_on_to_login_or_to_the_devices_of_a_signed_in_user(bool signedIn, string next)
    {
        await using var run = await AppRun.StartAsync(signedIn);
        await run.UntilPage(next);
        // Other routes such as NavigationPage are filtered out, so only the order Splash, then
        // Login or Devices, is checked.
        Assert.Equal(new[] { "Splash", next }, run.Routes.Where(r => r is "Splash" or "Login" or "Devices"));
        // A stored sign-in opens the database offline; the first call to the backend then signs in online.
        await AppRun.Until(() => run.Resolve<IConfigProvider>().DbMode == (signedIn ? eDbMode.Online : eDbMode.Unloaded));
    }

    [Fact]
    public async Task The_login_button_without_a_web_view_ends_in_the_alert()
    {
        await using var run = await AppRun.StartAsync(false);
        await run.UntilPage("Login");
        var login = (LoginViewModel)run.CurrentPage.BindingContext;

        await OnUi(() => login.LoginCommand.ExecuteAsync(null));

        // With no web view the sign-in fails, and the app stays on Login rather than navigating
        // away.
        await AppRun.Until(() => run.Alerts.Contains("Authentication failed"));
        Assert.Equal("Login", run.Routes.Last(r => r != "NavigationPage"));
    }

    [Fact]
    public async Task While_the_login_button_signs_in_the_start_up_sign_in_is_disabled()
    {
        await using var run = await AppRun.StartAsync(false);
        await run.UntilPage("Login");
        var login = (LoginViewModel)run.CurrentPage.BindingContext;
        // As a button does, the start-up sign-in is asked again only when it says it may have changed.
        bool canStart = login.LoginOnStartCommand.CanExecute(null), startAtAlert = true;
        // canStart follows CanExecute only through CanExecuteChanged, so it holds whatever the
        // command last announced.
        login.LoginOnStartCommand.CanExecuteChanged += (_, _) => canStart = login.LoginOnStartCommand.CanExecute(null);
        // The alert handler takes a snapshot of canStart at the moment the failure alert appears.
        void OnAlert(string title, string message, string[] buttons) => startAtAlert = canStart;
        Prism.Services.PageDialogService.AlertShown += OnAlert;
        try
        {
            await OnUi(() => login.LoginCommand.ExecuteAsync(null));
        }
        finally
        {
            // The alert event is static, so the handler is removed even if the command throws,
            // which keeps it out of later tests.
            Prism.Services.PageDialogService.AlertShown -= OnAlert;
        }
        Assert.Contains("Authentication failed", run.Alerts);
        // At the alert the start-up sign-in was disabled, and once the button's work ended it was
        // enabled again.
        Assert.False(startAtAlert);
        Assert.True(canStart);
    }

    [Fact]
    public async Task Signing_out_from_the_menu_closes_the_database_and_shows_login()
    {
        await using var run = await AppRun.StartAsync(true);
        await run.UntilPage("Devices");
        var devices = (AvailableDevicesViewModel)run.CurrentPage.BindingContext;

        await OnUi(() => devices.SignOutCommand.ExecuteAsync(null));

        await run.UntilPage("Login");
        Assert.Equal(eDbMode.Unloaded, run.Resolve<IConfigProvider>().DbMode);
        // Signing out also empties the client's account cache.
        Assert.Empty(await run.Resolve<IAuthenticate>().PublicClient.GetAccountsAsync());
    }
}
