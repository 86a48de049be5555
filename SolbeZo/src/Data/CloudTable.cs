/*
 * Wraps a Datasync offline table for one record type behind a typed interface, and adds logging,
 * change events and pull-based sync. Each operation links the caller's token with the cloud
 * service's token and runs against the local offline store. Create, update and delete raise
 * ItemUpdated or ItemRemoved, so observers built by the extension methods see each change. The
 * offline table is fetched lazily from the service and dropped whenever the service raises
 * ResetTable, so the next access fetches it again. Sync pulls with a fixed query id, then resolves
 * failed pushes by adopting server results or discarding local changes.
 */
using System.Reactive.Linq;
using SolbeZo.Abstractions;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using SolbeZo.Services;
using CommunityToolkit.Diagnostics;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Data;

/// <summary>
/// Non-generic base, so tables of different record types can be held together and synced by their
/// record Type.
/// </summary>
internal abstract class CloudTable : ICloudTable
{
	public abstract Type Type { get; }

	public abstract Task Sync(CancellationToken cts, bool pushTables = false);
}

internal static class CloudTableExtensions
{
    /// <summary>
    /// Each subscription adds a handler to the table's event and disposing it removes the handler,
    /// so the observable emits every item the event passes.
    /// </summary>
    public static IObservable<T> UpdatedItems<T>( this ICloudTable<T> table ) where T : ITableData =>
        Observable.FromEvent<ItemUpdated<T>, T>(h => table.ItemUpdated += h, h => table.ItemUpdated -= h);

    public static IObservable<T> RemovedItems<T>( this ICloudTable<T> table ) where T : ITableData =>
        Observable.FromEvent<ItemRemoved<T>, T>(h => table.ItemRemoved += h, h => table.ItemRemoved -= h);
}

class CloudTable<T> : CloudTable, ICloudTable<T> where T : ITableData
{
    /// <summary>
    /// Cached offline table; it is null until first use and is set back to null by the service's
    /// ResetTable event.
    /// </summary>
    private IOfflineTable<T>? _table;

    private readonly SetComplexId<T>? setComplexId;
    private readonly CloudService client;
    private readonly ILogger<CloudTable<T>> _logger;
    private readonly string _queryIdPull;

    public override Type Type => typeof(T);
    private readonly Func<IOfflineTable<T>> getTable;

    public CloudTable(
        CloudService client,
        ILogger<CloudTable<T>> logger,
        string? tableName = null,
        SetComplexId<T>? setComplexId = null)
    {
        Guard.IsNotNull(client);
        Guard.IsNotNull(logger);
        this.client = client;
        client.ResetTable += () => _table = null;
        _logger = logger;
        // When the service has no offline table for this type yet, the factory throws instead of
        // caching null.
        getTable = () => this.client.GetOfflineTable<T>(tableName) ?? throw new ApplicationException("Database was not initialized yet");
        this.setComplexId = setComplexId;
        // Reading table here runs getTable at once, so construction throws if the database is not
        // yet initialized. For example, table Devices and suffix u1 give pull-Devices-u1.
        _queryIdPull = $"pull-{table.TableName}-{this.client.QuerySuffix}";
    }

    public string TableName => table.TableName;

    private IOfflineTable<T> table => _table ??= getTable();

    public Task<T> CreateItem(T item, CancellationToken cts) => CreateItem(item, cts, true);

    /// <summary>
    /// If the service has no token source, an already cancelled token is linked in, so every
    /// operation is cancelled at once. Otherwise, cancelling either the service's token or the
    /// caller's token cancels the operation.
    /// </summary>
    private CancellationToken LinkTokens(CancellationToken cts) => CancellationTokenSource.CreateLinkedTokenSource(client.Cts?.Token ?? new CancellationToken(true), cts).Token;

    /// <summary>
    /// Writes to the local store only. Events fire only when fireEvents is set, and the public
    /// overload always sets it.
    /// </summary>
    private async Task<T> CreateItem(T item, CancellationToken cts, bool fireEvents = false)
    {
        var ct = LinkTokens(cts);
        _logger.LogDebug("Creating Item {0} in table {1}", item, TableName);
        await table.AddItemAsync(item, ct);
        if (fireEvents)
            ItemUpdated?.Invoke(item);
        return item;
    }

    public Task<T> UpsertItem(T item, CancellationToken cts)
    {
        _logger.LogVerbose("Upserting Item {0} in table {1}", item, TableName);
        // Online, the item is replaced; offline, it is added. Both calls bind to the public
        // two-argument overloads, so ItemUpdated is raised either way.
        return client.Online
            ? UpdateItem(item, cts)
            : CreateItem(item, cts);
    }

    /// <summary>
    /// An id that is not in the local store makes this a no-op.
    /// </summary>
    public async Task DeleteItem(string id, CancellationToken cts)
    {
        var ct = LinkTokens(cts);
        var item = await table.GetItemAsync(id, ct);
        if (item != null)
            await DeleteItem(item, ct);
    }

    public async Task DeleteItem(T item, CancellationToken cts)
    {
        var ct = LinkTokens(cts);
        await table.DeleteItemAsync(item, ct);
        ItemRemoved?.Invoke(item);
        // Pulls after the local delete, without pushing other tables.
        await Sync(ct, false);
    }

    public IAsyncEnumerable<T> GetAllItems()
    {
        _logger.LogVerbose("Getting all items in table {0}", TableName);
        return table.GetAsyncItems();
    }

    public event ItemUpdated<T>? ItemUpdated;
    public event ItemRemoved<T>? ItemRemoved;

    /// <summary>
    /// Filters lazily on the client side, so every local row is read and tested.
    /// </summary>
    public async IAsyncEnumerable<T> GetItems(Func<T, bool> condition)
    {
        var result = table.GetAsyncItems();

        await foreach (var item in result)
        {
            if (condition.Invoke(item))
            {
                yield return item;
            }
        }
    }

    public async Task<T?> GetItem(string id, CancellationToken cts = default, bool sync = false)
    {
        var ct = LinkTokens(cts);
        if (sync)
            await Sync(ct, false);
        var local = await table.GetItemAsync(id, ct);
        // A local miss triggers one retry with sync set. The retry pulls first and then returns
        // whatever the store holds, possibly null, so it never recurses again.
        if (local == null && !sync)
            return await GetItem(id, ct, true);
        return local;
    }

    public Task<T> UpdateItem(T item, CancellationToken ct)
    {
        return UpdateItem(item, ct, true);
    }

    private async Task<T> UpdateItem(T item, CancellationToken ct, bool fireEvents)
    {
        // Replaces only the local copy; the server sees the change when it is pushed.
        await table.ReplaceItemAsync(item, LinkTokens(ct));
        if (fireEvents)
            ItemUpdated?.Invoke(item);
        return item;
    }

    public override async Task Sync(CancellationToken ct, bool pushTables = false)
    {
        var ctl = LinkTokens(ct);
        _logger.LogDebug("Sync called on {0}, push other tables = {1}", table.TableName, pushTables);
        IReadOnlyCollection<TableOperationError>? operations = default;
        // Timeouts, cancellation and disposal are logged at debug and swallowed, and so are HTTP
        // and Datasync errors, at their own levels. Any other exception propagates to the caller.
        try
        {
            await table.PullItemsAsync(new PullOptions
            {
                PushOtherTables = pushTables,
                QueryId = _queryIdPull
            }, ctl);
        }
        catch (TimeoutException e)
        {
            _logger.LogDebug(e, e.Message);
        }
        catch (TaskCanceledException e)
        {
            _logger.LogDebug(e, e.Message);
        }
        catch (ObjectDisposedException e)
        {
            _logger.LogDebug(e, e.Message);
        }
        catch (HttpRequestException e)
        {
            _logger.LogError(EventIds.HttpRequestFailed, e, e.Message);
        }
        catch (DatasyncInvalidOperationException e)
        {
            // Unauthorized failures are logged at debug level together with the request and
            // response; other Datasync failures are logged at error level.
            if (e.Message.Contains("Unauthorized"))
            {
                _logger.LogDebug(EventIds.DatasyncFailed, e, e.Message);
                await LoggingHandler.Request(_logger, EventIds.DatasyncFailed, LogLevel.Debug, e.Request, _queryIdPull).ConfigureAwait(false);
                await LoggingHandler.Response(_logger, EventIds.DatasyncFailed, LogLevel.Debug, e.Response, _queryIdPull).ConfigureAwait(false);
            }
            else
            {
                _logger.LogError(EventIds.DatasyncFailed, e, e.Message);
                await LoggingHandler.Request(_logger, EventIds.DatasyncFailed, LogLevel.Error, e.Request, _queryIdPull).ConfigureAwait(false);
                await LoggingHandler.Response(_logger, EventIds.DatasyncFailed, LogLevel.Error, e.Response, _queryIdPull).ConfigureAwait(false);
            }
        }
        catch (PushFailedException error)
        {
            // Only a push failure leaves operations to resolve below.
            if (error.PushResult != null)
                operations = error.PushResult.Errors;
        }

        if (operations != null)
        {
            foreach (var operation in operations)
            {
                _logger.LogError("{0} failed for table {1} Item: [{2}] Result: [{3}]", operation.OperationKind, operation.TableName, operation.Item, operation.RawResult);
                try
                {
                    // A failed update that has a server result adopts that server copy locally,
                    // while any other failed operation that has an item discards the local change.
                    // Errors are caught per operation, so the remaining operations are still
                    // handled.
                    if (operation is { OperationKind: TableOperationKind.Update, Result: not null })
                        await operation.CancelAndUpdateItemAsync(operation.Result, ctl).ConfigureAwait(false);
                    else if (operation.Item != null)
                        await operation.CancelAndDiscardItemAsync(ctl).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Exception in error processing");
                }
            }
        }
    }
}
