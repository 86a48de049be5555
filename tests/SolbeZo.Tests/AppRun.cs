using Microsoft.AspNetCore.Builder;
using Microsoft.Identity.Client;
using Prism;
using Prism.Ioc;
using Prism.Navigation;
using Prism.Services;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Shared;
using SolbeZo.Stubs.Server;
using SolbeZo.Stubs.SignIn;
using SolbeZo.Platform;
using static SolbeZo.Tests.TestSupport;

namespace SolbeZo.Tests;

/// <summary>
/// The app as the platform runs it: MauiProgram.CreateMauiApp(), its window and first navigation,
/// against the backend stand-in, with a test user signed in where the platform's web view would.
/// </summary>
internal sealed class AppRun : IAsyncDisposable
{
    public const string Password = "Passw0rd!";
    public WebApplication Server { get; private init; }
    public MauiApp App { get; private init; }
    public string User { get; } = $"{Guid.NewGuid():N}@solbezo.test";
    public List<string> Routes { get; } = [];
    public List<string> Alerts { get; } = [];

    public static async Task<AppRun> StartAsync(bool signedIn)
    {
        var (server, address) = await BackendServer.StartAsync();
        AzureConstants.AzureMobileAppURL = address.ToString();
        SolbeZo.Constants.Constants.EasyAuthUrl = address.ToString().TrimEnd('/');
        var run = new AppRun { Server = server, App = MauiProgram.CreateMauiApp() };
        var signIn = new B2CSignInStandIn();
        signIn.AddUser(run.User, Password, "Tester");
        run.Resolve<IContainerRegistry>().RegisterInstance<IMsalHttpClientFactory>(signIn);
        PageDialogService.AlertShown += run.OnAlert;
        if (signedIn)
        {
#pragma warning disable CS0618 // the username/password call stands in for the platform's web view
            await run.Resolve<IAuthenticate>().PublicClient.AcquireTokenByUsernamePassword(AzureConstants.Scopes, run.User, Password).ExecuteAsync();
#pragma warning restore CS0618
        }
        await OnUi(async () =>
        {
            var application = run.Application = (Application)run.App.Services.GetRequiredService<IApplication>();
            StandInPlatform.Attach(application);
            application.PageAppearing += (_, page) => { lock (run.Routes) run.Routes.Add(PageNavigationService.GetRoute(page)); };
            await PrismAppHost.StartAsync(run.App.Services);
        });
        return run;
    }

    private void OnAlert(string title, string message, string[] buttons) { lock (Alerts) Alerts.Add(title); }

    /// <summary>
    /// "Add device" on the device list, the model chosen and Next: the connection page of that model.
    /// </summary>
    public async Task<T> AddDevice<T>(eDeviceModels model, string route)
    {
        await UntilPage("Devices");
        await OnUi(() => ((SolbeZo.ViewModel.AvailableDevicesViewModel)CurrentPage.BindingContext).AddDeviceCommand.ExecuteAsync(null));
        await UntilPage("SelectModel");
        var select = (SolbeZo.ViewModel.SelectModelViewModel)CurrentPage.BindingContext;
        await OnUi(() =>
        {
            select.SelectedModel = model;
            return select.NextCommand.ExecuteAsync(null);
        });
        await UntilPage(route);
        return (T)CurrentPage.BindingContext;
    }

    /// <summary>
    /// The device page's Settings, then the settings page of that title: its view model.
    /// </summary>
    public async Task<T> OpenSettings<T>(IMainViewModel device, string title, string route)
    {
        await OnUi(() => device.OpenSettingsCommand.ExecuteAsync(null));
        await UntilPage("DeviceSettings");
        var settings = (SolbeZo.ViewModel.DeviceSettingsViewModel)CurrentPage.BindingContext;
        await OnUi(() => settings.OpenSettingsPageCommand.ExecuteAsync(settings.Settings.Single(x => x.Title == title)));
        await UntilPage(route);
        return (T)CurrentPage.BindingContext;
    }

    /// <summary>
    /// A switcher's row as "Add device" stores it, with its first inputs and outputs (two of each
    /// unless told): its entry in the device list, once online.
    /// </summary>
    public async Task<IMainViewModel> StoreSwitcher(SolbeZo.Data.MatrixMixer row, int count = 2)
    {
        row = await Resolve<ICloudTable<SolbeZo.Data.MatrixMixer>>().CreateItem(row);
        var connectors = Resolve<ICloudTable<SolbeZo.Data.Connector>>();
        foreach (var type in new[] { eNodeType.Input, eNodeType.Output })
            for (int n = 1; n <= count; n++)
                await connectors.CreateItem(new SolbeZo.Data.Connector { GroupId = row.Id, Name = $"{type} {n}", Number = n, Enabled = true, Type = type, ButtonColor = "#FF2080BF" });
        var devices = Resolve<IAvailableDevices>().Devices;
        await Until(() => devices.Any(d => d.Id == row.Id && d.Online));
        return devices.Single(d => d.Id == row.Id);
    }

    /// <summary>The platform's back button.</summary>
    public Task GoBack() => OnUi(() => Task.FromResult(Application.Windows[0].Page.SendBackButtonPressed()));

    public T Resolve<T>() => App.Services.GetRequiredService<IContainerProvider>().Resolve<T>();

    public Application Application { get; private set; }

    public Page CurrentPage => Application.Windows[0].Page is NavigationPage navigation
        ? navigation.Navigation.ModalStack.LastOrDefault() ?? navigation.CurrentPage
        : Application.Windows[0].Page;

    /// <summary>
    /// The menu items of a destination's row on the shown "Device" page's routing tab, as the
    /// page's row template builds them for that destination (after the one it showed before, as a
    /// list recycles its rows).
    /// </summary>
    public Task<IList<APES.UI.XF.ContextMenuItem>> RowMenu(IDestination destination, IDestination shownBefore = null) => OnUi(() =>
    {
        var device = ((NavigationPage)Application.Windows[0].Page).Navigation.NavigationStack.OfType<SolbeZo.View.MainView>().Single();
        var row = (SolbeZo.View.RoutingDestinationView)device.Children.OfType<SolbeZo.View.RoutingView>().Single()
            .FindByName<CollectionView>("routingList").ItemTemplate.CreateContent();
        row.BindingContext = shownBefore;
        row.BindingContext = destination;
        return Task.FromResult<IList<APES.UI.XF.ContextMenuItem>>(((APES.UI.XF.ContextMenuContainer)row.Content).MenuItems);
    });

    /// <summary>
    /// The menu items of a device's card on the device list, as the list's template builds them
    /// for that device after the one the card showed before.
    /// </summary>
    public Task<IList<APES.UI.XF.ContextMenuItem>> CardMenu(IMainViewModel device, IMainViewModel shownBefore) => OnUi(() =>
    {
        var list = ((NavigationPage)Application.Windows[0].Page).Navigation.NavigationStack.OfType<SolbeZo.View.AvailableDevicesView>().Single();
        var card = (SolbeZo.View.DeviceView)((DataTemplate)list.Resources["deviceTemplate"]).CreateContent();
        card.BindingContext = shownBefore;
        card.BindingContext = device;
        return Task.FromResult<IList<APES.UI.XF.ContextMenuItem>>(card.FindByName<APES.UI.XF.ContextMenuContainer>("contextMenuContainer").MenuItems);
    });

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition reads the app's lists on the UI thread, where the app changes them.
        while (!await OnUi(() => Task.FromResult(condition())).WaitAsync(TimeSpan.FromSeconds(seconds)))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            await Task.Delay(50);
        }
        await Ui.FlushAsync();
    }

    /// <summary>
    /// Until the page of that route is the one on top, and its navigation has settled.
    /// </summary>
    public async Task UntilPage(string route)
    {
        await Until(() => PageNavigationService.GetRoute(CurrentPage) == route);
        // The navigation that showed the page may still be finishing (lifecycle calls, the page it
        // removes): let it settle before the test acts on the page.
        await Task.Delay(500);
        await Ui.FlushAsync();
    }

    public async ValueTask DisposeAsync()
    {
        PageDialogService.AlertShown -= OnAlert;
        await Server.DisposeAsync();
    }
}
