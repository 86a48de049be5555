/*
 * Opens each signed-in user's offline Datasync store and keeps it in step with the backend. The
 * authentication events decide the mode. An authorization that happened earlier opens the local
 * SQLite store as Unsynced, while a fresh authorization opens it if needed and switches to Online,
 * which starts a sync. Tables are created on first request and cached, so GetTable only works once
 * the store is open. Syncing pushes the queued local operations under a single lock and then lets
 * every cached table pull. Logout disposes the client and resets the shared state (mode, user id,
 * suffix, first-authorization flag) so the next user starts from scratch.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

using APES.UI.XF;

using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Data;
using SolbeZo.Extensions;
using SolbeZo.Shared;

using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Authentication;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Datasync.Client.Utils;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Services;

internal partial class CloudService : ObservableObject, IConfigProvider, IErrorHandler
{
    private readonly IAuthenticate authenticate;

    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<CloudService> _logger;

    private readonly IPlatformHelper platformHelper;
    private readonly IOnlineResolver _onlineResolver;

    private readonly Prism.Ioc.IContainerProvider _container;
    internal readonly string dbVersionPrefix;
    /// <summary>
    /// Per-user store path built from the platform directory, the user id and the build string, so
    /// each user and build gets its own SQLite file.
    /// </summary>
    private string filename;
    private string userId;
    /// <summary>
    /// True at startup and after Logout; whichever authorization handler sees it set opens the
    /// database and then clears it.
    /// </summary>
    private bool firstTimeauth = true;


    /// <summary>
    /// Cache of created tables, keyed by table name; GetTable looks here first by the explicit
    /// name, then by the lowercased type name.
    /// </summary>
    private readonly Dictionary<string, ICloudTable> Tables = new();
    /// <summary>
    /// One permit, so at most one PushContext talks to the push queue at a time.
    /// </summary>
    private readonly SemaphoreSlim syncOfflineLock = new(1, 1);
    private string _querySuffix;
    public string UserId => userId;

    /// <summary>
    /// Last five characters of the user id, cached on first use; the cache is cleared on logout.
    /// </summary>
    internal string QuerySuffix => _querySuffix ??= string.Join("", UserId.TakeLast(5));

    internal CancellationTokenSource Cts;
    internal event ResetTable ResetTable;
    public IOfflineTable<T> GetOfflineTable<T>(string tableName)
    {
        // Null while no client exists, that is, before a database is opened or after Logout.
        return client?.GetOfflineTable<T>(tableName);
    }
    public event ServiceInitialized ServiceInitialized;
    private readonly Func<Task<AuthenticationToken>> tokenRequestor;
    internal const string ZUMO_AUTH_HEADER = "X-ZUMO-AUTH";

    private DatasyncClient client;

    public CloudService(EnvironmentInfo env, IAuthenticate authProvider, ILoggerFactory loggerFactory, IOnlineResolver onlineResolver, IPlatformHelper platformHelper, Prism.Ioc.IContainerProvider container)
    {
        dbVersionPrefix = env.BuildString;
        Guard.IsNotNull(authProvider);
        Guard.IsNotNull(loggerFactory);
        Guard.IsNotNull(onlineResolver);
        Guard.IsNotNull(platformHelper);
        Guard.IsNotNull(container);
        _loggerFactory = loggerFactory;
        _logger = _loggerFactory.CreateLogger<CloudService>();
        authenticate = authProvider;
        _onlineResolver = onlineResolver;

        authenticate.UserWereAuthorized += Auth_UserWereAuthorized;
        authenticate.UserWereAuthorizedBefore += Auth_UserWereAuthorizedBefore;
        authenticate.UserWentOut += Logout;
        this.platformHelper = platformHelper;
        // Called by the authentication provider whenever a request needs a token. It returns
        // default with no account, the cached token while its expiry is still in the future, and
        // otherwise whatever LoginAsync(true) returns, or default if that is null.
        tokenRequestor = async () =>
        {
            if (authenticate.CurrentAccount == null)
            {
                return default;
            }
            else
            {
                if (authenticate.CurrentToken.HasValue)
                {
                    if (authenticate.CurrentToken.Value.ExpiresOn > DateTimeOffset.Now)
                    {
                        return authenticate.CurrentToken.Value;
                    }
                }
                return await authenticate.LoginAsync(true) ?? default;
            }
        };
        _container = container;
    }
    internal async Task<bool> InitOfflineCache(string userId)
    {
        // Any mode other than Unloaded means a store is already open, so a repeated call returns
        // false instead of opening a second client.
        if (string.IsNullOrWhiteSpace(userId) || DbMode != eDbMode.Unloaded)
        {
            return false;
        }
        await InitUsersDatabase(userId);
        return true;
    }

    /// <summary>
    /// Only the first authorization after startup or logout, or the first after an offline start,
    /// opens the online mode; later token refreshes are ignored. Failures are logged rather than rethrown.
    /// </summary>
    private async Task Auth_UserWereAuthorized(string userId, AuthenticationToken e)
    {
        try
        {
            Guard.IsNotNull(e);
            Guard.IsNotNullOrWhiteSpace(userId);
            if (firstTimeauth || DbMode != eDbMode.Online)
            {
                await InitialiazeOnlineMode(userId, e);
                firstTimeauth = false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cloud Service Authorization failed");
        }
    }
    private async Task Auth_UserWereAuthorizedBefore(string userId)
    {
        Guard.IsNotNull(userId);
        if (firstTimeauth)
        {
            await InitOfflineCache(userId);
            firstTimeauth = false;
        }
    }

    private async Task InitUsersDatabase(string UserId)
    {
        if (string.IsNullOrEmpty(UserId))
        {
            ThrowHelper.ThrowArgumentNullException(UserId);
        }
        // userId must be set before the path is built, because GetConnectionString uses the field
        // rather than the parameter.
        userId = UserId;
        Cts = new CancellationTokenSource();
        filename = CloudServiceHelpers.GetConnectionString(platformHelper, userId, dbVersionPrefix);
        // Every request passes through the two handlers, which force a JSON Accept header and add
        // the API version; the token from tokenRequestor is sent in the X-ZUMO-AUTH header.
        client = new DatasyncClient(AzureConstants.AzureMobileAppURL, new GenericAuthenticationProvider(tokenRequestor, ZUMO_AUTH_HEADER), new DatasyncClientOptions
        {
            HttpPipeline = new HttpMessageHandler[]
                {
                    new EnsureAcceptHeaderHttpHandler(MediaTypeWithQualityHeaderValue.Parse("application/json")),
                    new VersionedHttpHandler(AzureConstants.ApiVersion)
                },
            OfflineStore = new OfflineSQLiteStore(filename).DefineTables()
        });
        // The store must finish initializing before DbMode leaves Unloaded; GetTable relies on
        // that mode to know the tables can be used.
        await client.InitializeOfflineStoreAsync();
        DbMode = eDbMode.Unsynced;
        ServiceInitialized!.Invoke();
    }
    private void ClientOnSynchronizationProgress(object sender, SynchronizationEventArgs e)
    {
        _logger.LogDebug("Sync progress: " + "Table=[{0}]," + "Event=[{1}]," + "Success=[{2}]," + "ItemId=[{3}]," + "Processed=[{4}]," + "Queue=[{5}]", e.TableName, e.EventType, e.IsSuccessful, e.ItemId, e.ItemsProcessed, e.QueueLength);
    }

    /// <summary>
    /// Unloaded until InitUsersDatabase succeeds, Unsynced after it, Online after
    /// InitialiazeOnlineMode, and Unloaded again after Logout.
    /// </summary>
    public eDbMode DbMode { get; private set; }

    /// <summary>
    /// The user's database is open and synced with the backend.
    /// </summary>
    internal bool Online => DbMode == eDbMode.Online;

    internal async Task InitialiazeOnlineMode(string oid, AuthenticationToken token)
    {
        // && binds tighter than ||, so this logs out when oid is blank, or when a different user's
        // store is already open. For example, with "abc" open and oid "xyz", the session ends
        // rather than mixing two users' data.
        if (string.IsNullOrWhiteSpace(oid) || !string.IsNullOrWhiteSpace(userId) && !userId.Equals(oid))
        {
            _logger.LogWarning("InitialiazeOnlineMode: oid is empty or userId is not equal to oid [{0}] [{1}] ", oid, userId);
            await authenticate.LogoutAsync().ConfigureAwait(false);
            return;
        }
        // A store opened earlier by an offline start for the same user is reused; only a missing
        // one is created here.
        if (string.IsNullOrWhiteSpace(userId) || DbMode == eDbMode.Unloaded)
        {
            await InitUsersDatabase(oid);
        }
        DbMode = eDbMode.Online;
        // The first sync starts without being awaited, so the authorization handler returns at
        // once.
        SyncOffline(CancellationToken.None).FireAndForgetOnNewThreadSafeAsync(this);
    }
    public ICloudTable<T> GetTable<T>(string tableName = null) where T : ITableData
    {
        if (DbMode == eDbMode.Unloaded)
        {
            throw new InitializationException(@"Database was not initialized");
        }
        if (!string.IsNullOrEmpty(tableName) && Tables.TryGetValue(tableName!, out ICloudTable byName))
        {
            return (ICloudTable<T>)byName;
        }
        if (Tables.TryGetValue(typeof(T).Name.ToLowerInvariant(), out ICloudTable byType))
        {
            return (ICloudTable<T>)byType;
        }
        // A SetComplexId<T> is passed only when one is registered in the container; otherwise the
        // table gets null.
        var table = CreateTable<T>(tableName, _container.IsRegistered<SetComplexId<T>>() ? _container.Resolve<SetComplexId<T>>() : null);
        // A newly created table pulls right away when the resolver reports a connection; otherwise
        // it waits for a later SyncOffline.
        if (_onlineResolver.IsOnline)
        {
            table.Sync(CancellationToken.None, false).FireAndForgetOnNewThreadSafeAsync(this);
        }
        // Stored under the table's own name, which is the key a later lookup by name or by type
        // will hit.
        Tables[table.TableName] = table;
        return table;
    }

    private ICloudTable<T> CreateTable<T>(string tableName = null, SetComplexId<T> setComplexId = null) where T : ITableData
    {
        return new CloudTable<T>(this, _loggerFactory.CreateLogger<CloudTable<T>>(), tableName, setComplexId);
    }

    public bool IsSyncing
    {
        get => isSyncing;
        set => SetProperty(ref isSyncing, value);
    }
    /// <summary>
    /// Pushes before pulling so local changes reach the server first. Only tables already created
    /// through GetTable are pulled, and they pull concurrently. Any exception is logged and not
    /// rethrown.
    /// </summary>
    public async Task SyncOffline(CancellationToken cts)
    {
        try
        {
            await PushContext(cts);
            await Task.WhenAll(Tables.Values.Select(table => table.Sync(cts, false)));
        }
        catch (Exception e)
        {
            _logger.LogError(e, string.Empty);
        }
    }
    public async Task PushContext(CancellationToken cts)
    {
        // The wait sits outside the try, so a cancelled wait never reaches the Release in finally
        // and the semaphore count stays correct.
        await syncOfflineLock.WaitAsync(cts);
        try
        {
            IsSyncing = true;
            // Pushes when the service is in Online mode or the resolver reports a connection;
            // otherwise the lock is taken and released with nothing sent.
            if (DbMode == eDbMode.Online || _onlineResolver.IsOnline)
            {
                await client.PushTablesAsync(cts);
            }
        }
        catch (DatasyncInvalidOperationException e)
        {
            _logger.LogError(EventIds.DatasyncFailed, e, e.Message);
            await LoggingHandler.Request(_logger, EventIds.DatasyncFailed, LogLevel.Error, e.Request, "");
            await LoggingHandler.Response(_logger, EventIds.DatasyncFailed, LogLevel.Error, e.Response, "");
        }
        catch (PushFailedException pushEx)
        {
            if (pushEx.PushResult?.Errors is { } collection)
            {
                foreach (var error in collection)
                {
                    // A failed update that has a server copy replaces the local item with that
                    // copy. If that throws, or for any other kind of operation, the local change
                    // is discarded, so the queue never keeps a failing operation.
                    if (error.OperationKind == TableOperationKind.Update && error.Result is not null)
                    {
                        try
                        {
                            await error.CancelAndUpdateItemAsync(error.Result, cts);
                        }
                        catch (InvalidOperationException ex)
                        {
                            _logger.LogError(ex, "Failed to cancel");
                            await error.CancelAndDiscardItemAsync(cts);
                        }
                    }
                    else
                    {
                        await error.CancelAndDiscardItemAsync(cts);
                    }
                    _logger.LogError("{0} failed for table {1} Item: [{2}] Result: [{3}]", error.OperationKind, error.TableName, error.Item, error.RawResult);
                }
            }
        }
        finally
        {
            syncOfflineLock.Release();
            IsSyncing = false;
        }
    }

    private bool isSyncing;

    /// <summary>
    /// Cancels pending work before the client is disposed, and raises ResetTable while the client
    /// still exists. It clears the cached suffix and resets firstTimeauth so the next sign-in opens
    /// a fresh store.
    /// </summary>
    public Task Logout()
    {
        Cts?.Cancel();
        ResetTable?.Invoke();
        client?.Dispose();
        client = null;
        DbMode = eDbMode.Unloaded;
        userId = string.Empty;
        _querySuffix = null;
        firstTimeauth = true;
        Cts?.Dispose();
        Cts = null;
        return Task.CompletedTask;
    }

    public void HandleError(Exception ex)
    {
        _logger.LogError(ex, "");
    }

    /// <summary>
    /// The server's map is fetched once and then cached. A model missing from it, or any failure,
    /// answers true, so a serial number is asked for when in doubt.
    /// </summary>
    public async Task<bool> DeviceShouldHaveSerialNumber(eDeviceModels Model)
    {
        try
        {
            if (_deviceNeedsSerialNumber == null)
            {
                // A non-success reply caches an empty map, so every model then answers true.
                _deviceNeedsSerialNumber = await GetDeviceNeedsSerialNumber();
            }
            return _deviceNeedsSerialNumber.GetValueOrDefault(Model, true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get device needs serial number {0}", Model);
            return true;
        }
    }
    private Dictionary<eDeviceModels, bool> _deviceNeedsSerialNumber;
    public async Task<Dictionary<eDeviceModels, bool>> GetDeviceNeedsSerialNumber()
    {
        var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Get, "api/DeviceNeedsSerialNumber"));
        if (!response.IsSuccessStatusCode)
        {
            // Non-success status gives an empty map rather than an exception.
            return new();
        }
        return await response.Content.ReadFromJsonAsync<Dictionary<eDeviceModels, bool>>();
    }
    public async Task<bool> DeleteAccount()
    {
        var response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "api/DeleteAccount"));
        // True only for a success status code; the body is not read.
        return response.IsSuccessStatusCode;
    }
}
