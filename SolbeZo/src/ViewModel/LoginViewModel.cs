/*
 * Drives the login page. On appearing it tries a silent sign-in and goes to the devices screen if
 * that succeeds, or if the app is offline in local-only database mode. The Login command signs in
 * interactively when online and reports failures through alerts. Both commands share IsBusy, which
 * is set for the whole run and turns off both commands through CanExecute, so neither can start
 * from its command while a login is in progress.
 */
using SolbeZo.Abstractions;
using SolbeZo.Helpers;
using SolbeZo.Services;
using SolbeZo.Shared;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Prism.Navigation;


namespace SolbeZo.ViewModel;

public sealed partial class LoginViewModel : ViewModelBase
{
    private readonly IConfigProvider _configProvider;
    private readonly IAuthenticate _authenticate;
    private readonly IOnlineResolver _onlineResolver;
    private const string _id = "LoginViewModel";

    /// <summary>
    /// Constructs LoginPage ViewModel
    /// </summary>
    /// <param name="cp"></param>
    /// <param name="auth">Authentication Handler</param>
    /// <param name="onlineResolver"></param>
    /// <param name="logger">Logger</param>
    public LoginViewModel(IConfigProvider cp, IAuthenticate auth,
        IOnlineResolver onlineResolver, 
        ILogger<LoginViewModel> logger)
    {
        Guard.IsNotNull(logger);
        Guard.IsNotNull(auth);
        Guard.IsNotNull(onlineResolver);
        Guard.IsNotNull(logger);
        Logger        = logger;
        _authenticate = auth;
        _configProvider = cp;
        _onlineResolver = onlineResolver;
    }

    public override void OnAppearing()
    {
        // Checking CanExecute first means appearing again during a running login does not start
        // another one.
        if (LoginOnStartCommand.CanExecute(null))
            LoginOnStartCommand.Execute(null);
    }

    public override void OnNavigatedFrom(INavigationParameters parameters)
    {
        // Adds Login as the last route to the parameters passed on by this navigation.
        parameters.AddLastRoute("Login");
    }

    public override string Id => _id;
    protected override ILogger<LoginViewModel> Logger { get; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoginOnStartCommand), nameof(LoginCommand))]
    private bool isBusy;

    /// <summary>
    /// The NotifyCanExecuteChangedFor attribute makes both commands query this again each time
    /// IsBusy changes.
    /// </summary>
    private bool CanExecute => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanExecute))]
    internal async Task LoginOnStart()
    {
        Logger.LogEnterMethod();
        IsBusy = true;
        try
        {
            //If offline, just go to the Devices screen and see if the previous offline data is available...
            if (_onlineResolver.IsOnline)
            {
                //We are online, so try to login...
                AuthenticationToken? alreadySignedIn = default;
                // Authentication, cancellation and MSAL failures are dropped without logging, and
                // any other exception is logged. In every failing case alreadySignedIn stays null,
                // so no navigation happens and the user stays on this page.
                try
                {
                    //Try silent token refresh. Will throw if fails...
                    alreadySignedIn = await _authenticate.LoginAsync(true);
                }
                catch (AuthenticationException)
                {
                }
                catch (TaskCanceledException)
                {
                }
                catch (MsalException)
                {
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Couldn't login on start");
                }

                Logger.LogDebug("We are online and token is {0}", alreadySignedIn);

                //Since this is a login on start, not worried if a login is returned...
                if (alreadySignedIn != null)
                {
                    await Navigate(NavRoutes.DevicesFull);
                }

            }
            else if (_configProvider.DbMode == eDbMode.LocalOnly)
            {
                // Offline in local-only mode still goes to the devices screen, while offline in
                // any other mode stays on the login page.
                await Navigate(NavRoutes.DevicesFull);
            }
        }
        finally
        {
            // Resetting in finally keeps a navigation exception from leaving both commands
            // disabled.
            IsBusy = false;
        }

        Logger.LogFinishedMethod();
    }

    [RelayCommand(CanExecute = nameof(CanExecute))]
    internal async Task Login()
    {
        Logger.LogEnterMethod();
        IsBusy = true;
        try
        {
            if (_onlineResolver.IsOnline)
            {
                try
                {
                    // Passing false asks for an interactive login, unlike the silent attempt made
                    // in LoginOnStart.
                    var r = await _authenticate.LoginAsync(false);

                    if (r is not null)
                    {
                        // Absolute navigation replaces the page stack with a navigation page
                        // hosting Devices, so going back does not return to login.
                        await Prism.Navigation.NavigationBuilderExtensions.CreateBuilder(Navigation)
                            .UseAbsoluteNavigation(true)
                            .AddNavigationPage()
                            .AddSegment("Devices")
                            .NavigateAsync();
                    }
                    else
                    {
                        //Shouldn't happen, but if we get here.
                        await DisplayAlert("Authentication failed", "Please try again", "Dismiss");
                    }
                }
                catch (MsalException e)
                {
                    // A user who closes the MSAL prompt raises this error code, and that is not
                    // shown as an error.
                    if (e.ErrorCode != "authentication_canceled")
                        await DisplayAlert("An error has occurred", "Exception message: " + e.Message, "OK");
                }
                catch (HttpRequestException e)
                {
                    await DisplayAlert("An error has occurred", "Exception message: " + e.Message, "OK");
                }
            }
            else
            {
                await DisplayAlert("You are offline", "You need an Internet connection to login", "OK");
            }
        }
        catch (Exception e)
        {
            // Any other exception, including one thrown while showing an alert, is only logged.
            Logger.LogError(e, "Couldn't login");
        }
        finally
        {
            IsBusy = false;
        }

        Logger.LogFinishedMethod();
    }

    private async Task DisplayAlert(string header, string message, string action)
    {
        Logger.LogEnterMethod();
        // The base class shows the alert, and this wrapper only adds entry and exit logging around
        // it.
        await DisplayAlertAsync(header, message, action);
        Logger.LogFinishedMethod();
    }
}
