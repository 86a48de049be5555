/*
 * Tests CloudService's tables and their sync with a backend. NewCloud and NewAuth build a service
 * and an MSAL client whose HTTP calls go to B2CSignInStandIn. The first test points the backend at
 * an unreachable address and checks the offline table's rules: a table is unavailable until
 * InitOfflineCache runs, upserts raise ItemUpdated, and a delete raises ItemRemoved. The second
 * starts a BackendServer, signs the same user in on two devices, pushes a row from one and pulls
 * it on the other. It also checks the serial-number query and that deleting the account clears the
 * user's rows on the server.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Identity.Client;
using Prism;
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Data;
using SolbeZo.Services;
using SolbeZo.Shared;
using SolbeZo.Stubs.Server;
using SolbeZo.Stubs.SignIn;

namespace SolbeZo.Tests;

/// <summary>
/// The user's configuration in cloud tables: CloudTable's rules on the offline store, and the
/// round trip through the backend once a user has signed in.
/// </summary>
public class CloudTests
{
    private static CloudService NewCloud(IAuthenticate auth, string build) =>
        new(new EnvironmentInfo { BuildString = build }, auth, NullLoggerFactory.Instance, new OnlineResolver(), new LocalPlatformHelper(), PrismAppHost.CreateContainer());

    private static AuthenticationProvider NewAuth(B2CSignInStandIn signIn) =>
        new(PublicClientApplicationBuilder.Create(AzureConstants.ClientId)
                .WithB2CAuthority(AzureConstants.SignUpSignInAuthority)
                .WithRedirectUri(AzureConstants.RedirectUri)
                .WithHttpClientFactory(signIn).Build(),
            NullLoggerFactory.Instance, new HttpServiceBuilder());

    [Fact]
    public async Task Table_rules_on_the_offline_store()
    {
        // Nothing listens on port 1, so backend calls in this test fail, which is the case the
        // miss below relies on.
        AzureConstants.AzureMobileAppURL = "http://127.0.0.1:1/";
        var cloud = NewCloud(NewAuth(new B2CSignInStandIn()), "rules");
        // GetTable throws until InitOfflineCache has run.
        Assert.Throws<InitializationException>(() => cloud.GetTable<MatrixMixer>());
        cloud.ServiceInitialized += () => { };
        // A ServiceInitialized handler is attached before InitOfflineCache, in the same order as
        // the signed-in test.
        Assert.True(await cloud.InitOfflineCache(Guid.NewGuid().ToString()));

        var table = cloud.GetTable<MatrixMixer>();
        var updated = new List<string>();
        var removed = new List<string>();
        table.ItemUpdated += x => updated.Add(x.Name);
        table.ItemRemoved += x => removed.Add(x.Name);

        var row = await table.UpsertItem(new MatrixMixer(eDeviceModels.BL16X164K, "first", hostname: "127.0.0.1", port: 5000));
        row.Name = "renamed";
        await table.UpsertItem(row);
        Assert.Equal("renamed", Assert.Single(await table.GetAllItems().ToListAsync()).Name);

        // A miss pulls once from the backend; the backend being unreachable is logged, not thrown.
        Assert.Null(await table.GetItem(Guid.NewGuid().ToString()));

        await table.DeleteItem(row.Id);
        Assert.Empty(await table.GetAllItems().ToListAsync());
        // ItemUpdated fires on both upserts, the create as well as the rename.
        Assert.Equal(new[] { "first", "renamed" }, updated);
        Assert.Equal(new[] { "renamed" }, removed);
    }

    [Fact]
    public async Task A_signed_in_user_pushes_rows_and_another_device_pulls_them()
    {
        var (server, address) = await BackendServer.StartAsync();
        await using var _ = server;
        AzureConstants.AzureMobileAppURL = address.ToString();
        SolbeZo.Constants.Constants.EasyAuthUrl = address.ToString().TrimEnd('/');
        var signIn = new B2CSignInStandIn();
        var user = $"{Guid.NewGuid():N}@solbezo.test";
        var oid = signIn.AddUser(user, "Passw0rd!", "Tester");

        // Each device gets its own auth and cloud service, and the user signs in with a password
        // before LoginAsync(true) runs. The service must end up in Online mode.
        async Task<CloudService> SignInOnDevice(string device)
        {
            var auth = NewAuth(signIn);
            var cloud = NewCloud(auth, device);
            cloud.ServiceInitialized += () => { };
#pragma warning disable CS0618
            // The username-and-password flow is marked obsolete in MSAL, so CS0618 is silenced
            // around this one call.
            await auth.PublicClient.AcquireTokenByUsernamePassword(AzureConstants.Scopes, user, "Passw0rd!").ExecuteAsync();
#pragma warning restore CS0618
            Assert.NotNull(await auth.LoginAsync(true));
            Assert.Equal(eDbMode.Online, cloud.DbMode);
            return cloud;
        }

        var phone = await SignInOnDevice("phone");
        await phone.GetTable<MatrixMixer>().CreateItem(new MatrixMixer(eDeviceModels.BL16X164K, "Hall") { Authorized = true });
        await phone.PushContext(CancellationToken.None);
        // The pushed row is stored on the server under the signed-in user's object id returned by
        // AddUser.
        Assert.Equal("Hall", (string)Assert.Single(server.State().Rows("matrixmixer", oid))["Name"]);

        var tablet = await SignInOnDevice("tablet");
        var table = tablet.GetTable<MatrixMixer>();
        await table.Sync();
        var pulled = Assert.Single(await table.GetAllItems().ToListAsync());
        Assert.Equal("Hall", pulled.Name);
        // The row arrives on the tablet, but Authorized comes back false even though it was pushed
        // as true.
        Assert.False(pulled.Authorized);

        // The licence server refuses: every model needs a serial number.
        Assert.True(await tablet.DeviceShouldHaveSerialNumber(eDeviceModels.BL16X164K));
        // The answer comes from the backend, as shown by the recorded request to its serial-number
        // endpoint.
        Assert.Contains(server.State().Requests, r => r.PathAndQuery.Contains("api/DeviceNeedsSerialNumber"));

        Assert.True(await tablet.DeleteAccount());
        Assert.Empty(server.State().Rows("matrixmixer", oid));
    }
}
