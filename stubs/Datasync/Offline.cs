// Stand-in for Microsoft.Datasync.Client.Offline: the offline store base, offline tables, pull options, push failure
// types, and the sync context that keeps the operations queue and pushes/pulls over HTTP.
using System.Globalization;
using System.Net;
using System.Text;
using Microsoft.Datasync.Client.Offline.Queue;
using Microsoft.Datasync.Client.Utils;
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Offline;

/// <summary>A local store for offline tables. Only <see cref="SQLiteStore.OfflineSQLiteStore"/> implements it.</summary>
public abstract class AbstractOfflineStore : IDisposable
{
    private readonly HashSet<string> tables = new(StringComparer.Ordinal);
    internal readonly SemaphoreSlim Gate = new(1, 1);
    internal bool Initialized, Disposed;

    private protected AbstractOfflineStore() { }

    /// <summary>Declares a table; its name is the lower-cased type name unless given.</summary>
    public void DefineTable<T>(string? tableName = null) => tables.Add(string.IsNullOrEmpty(tableName) ? typeof(T).Name.ToLowerInvariant() : tableName);

    internal bool IsDefined(string table) => tables.Contains(table);

    // Everything below runs with Gate held.
    internal abstract void Initialize();
    internal abstract string? Get(string table, string id);
    internal abstract List<string> GetAll(string table);
    internal abstract void Upsert(string table, string id, string json);
    internal abstract void Delete(string table, string id);
    internal abstract List<Op> GetOps(string? table);
    internal abstract Op? FindOp(string table, string id);
    internal abstract void PutOp(string table, string id, TableOperationKind kind, string? item);
    internal abstract bool RemoveOp(Op op);
    internal abstract string? GetDelta(string key);
    internal abstract void SetDelta(string key, string value);
    internal abstract void InTransaction(Action action);
    protected abstract void Close();

    public void Dispose()
    {
        Gate.Wait();
        try { if (!Disposed) { Disposed = true; Close(); } }
        finally { Gate.Release(); }
        GC.SuppressFinalize(this);
    }
}

/// <summary>A queued local change; <see cref="Version"/> grows each time a later change is folded into it.</summary>
internal sealed record Op(long Seq, string Table, string ItemId, TableOperationKind Kind, string? Item, long Version);

public interface IOfflineTable<T>
{
    string TableName { get; }
    /// <summary>Stores the item locally (insert or replace) and queues it for the server.</summary>
    Task AddItemAsync(T item, CancellationToken cancellationToken = default);
    /// <summary>Stores the item locally (replace or insert) and queues it for the server.</summary>
    Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default);
    Task DeleteItemAsync(T item, CancellationToken cancellationToken = default);
    /// <summary>The local row, or null.</summary>
    Task<T> GetItemAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>All local rows of the table.</summary>
    IAsyncEnumerable<T> GetAsyncItems();
    /// <summary>Pushes this table's queued changes (all tables' with PushOtherTables), then pulls the server's rows.</summary>
    Task PullItemsAsync(PullOptions? options = null, CancellationToken cancellationToken = default);
}

public class PullOptions
{
    public bool PushOtherTables { get; set; }
    /// <summary>With a query id the pull is incremental: only rows changed since the last pull under this id.</summary>
    public string? QueryId { get; set; }
}

public class PushResult
{
    internal PushResult(IReadOnlyCollection<TableOperationError> errors) => Errors = errors;
    public IReadOnlyCollection<TableOperationError> Errors { get; }
}

public class PushFailedException(PushResult pushResult)
    : Exception($"Push failed: {pushResult.Errors.Count} operation(s) were rejected by the server.")
{
    public PushResult PushResult { get; } = pushResult;
}

public class SynchronizationEventArgs : EventArgs
{
    public string? TableName { get; init; }
    public string? EventType { get; init; }
    public bool IsSuccessful { get; init; }
    public string? ItemId { get; init; }
    public long ItemsProcessed { get; init; }
    public long QueueLength { get; init; }
}

internal sealed class OfflineTable<T>(string tableName, SyncContext sync) : IOfflineTable<T>
{
    public string TableName { get; } = tableName;
    public Task AddItemAsync(T item, CancellationToken cancellationToken = default) => sync.WriteAsync(TableName, item, cancellationToken);
    public Task ReplaceItemAsync(T item, CancellationToken cancellationToken = default) => sync.WriteAsync(TableName, item, cancellationToken);
    public Task DeleteItemAsync(T item, CancellationToken cancellationToken = default) => sync.DeleteAsync(TableName, item, cancellationToken);

    public async Task<T> GetItemAsync(string id, CancellationToken cancellationToken = default)
    {
        var json = await sync.Locked(TableName, s => s.Get(TableName, id), cancellationToken).ConfigureAwait(false);
        return json is null ? default! : Json.Deserialize<T>(json);
    }

    public async IAsyncEnumerable<T> GetAsyncItems()
    {
        foreach (var json in await sync.Locked(TableName, s => s.GetAll(TableName), default).ConfigureAwait(false))
            yield return Json.Deserialize<T>(json);
    }

    public Task PullItemsAsync(PullOptions? options = null, CancellationToken cancellationToken = default)
        => sync.PullAsync(TableName, options ?? new PullOptions(), cancellationToken);
}

/// <summary>Local writes, the operations queue, push and pull. Store access is serialised by the store's gate,
/// push and pull by the sync lock; no lock is held while an HTTP request runs with the gate.</summary>
internal sealed class SyncContext(AbstractOfflineStore store, HttpClient http) : IDisposable
{
    private readonly SemaphoreSlim syncLock = new(1, 1);

    /// <summary>Runs <paramref name="action"/> with the store gate held, opening the store on first use. A cancelled
    /// token surfaces as TaskCanceledException, a disposed client as ObjectDisposedException.</summary>
    internal async Task<TR> Locked<TR>(string? table, Func<AbstractOfflineStore, TR> action, CancellationToken ct)
    {
        await store.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(store.Disposed, this);
            if (!store.Initialized) { store.Initialize(); store.Initialized = true; }
            if (table != null && !store.IsDefined(table))
                throw new InvalidOperationException($"Table '{table}' is not defined in the offline store.");
            return action(store);
        }
        finally { store.Gate.Release(); }
    }

    internal Task InitializeAsync(CancellationToken ct) => Locked(null, _ => true, ct);

    internal async Task WriteAsync<T>(string table, T item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        var row = Json.ToObject(item);
        var id = Json.IdOf(row);
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString("N");
            Json.SetId(row, id);
            if (item is DatasyncClientData d) d.Id = id;
        }
        await Locked(table, s =>
        {
            var existing = s.FindOp(table, id);
            var kind = existing?.Kind == TableOperationKind.Insert || (existing is null && s.Get(table, id) is null)
                ? TableOperationKind.Insert : TableOperationKind.Update;
            s.InTransaction(() => { s.Upsert(table, id, Json.Text(row)); s.PutOp(table, id, kind, null); });
            return true;
        }, ct).ConfigureAwait(false);
    }

    internal async Task DeleteAsync<T>(string table, T item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        var row = Json.ToObject(item);
        var id = Json.IdOf(row);
        if (string.IsNullOrEmpty(id)) throw new ArgumentException("The item has no id.", nameof(item));
        await Locked(table, s =>
        {
            s.InTransaction(() => { s.Delete(table, id); s.PutOp(table, id, TableOperationKind.Delete, Json.Text(row)); });
            return true;
        }, ct).ConfigureAwait(false);
    }

    internal async Task PushAsync(string? table, CancellationToken ct)
    {
        await syncLock.WaitAsync(ct).ConfigureAwait(false);
        try { await PushCoreAsync(table, ct).ConfigureAwait(false); }
        finally { syncLock.Release(); }
    }

    private async Task PushCoreAsync(string? table, CancellationToken ct)
    {
        var ops = await Locked(table, s => s.GetOps(table), ct).ConfigureAwait(false);
        var errors = new List<TableOperationError>();
        foreach (var op in ops)
        {
            string? body = op.Kind == TableOperationKind.Delete ? null : await Locked(null, s => s.Get(op.Table, op.ItemId), ct).ConfigureAwait(false);
            if (op.Kind != TableOperationKind.Delete && body is null) continue; // deleted meanwhile: its delete op replaced this one
            var path = $"tables/{Uri.EscapeDataString(op.Table)}";
            var request = op.Kind switch
            {
                TableOperationKind.Insert => new HttpRequestMessage(HttpMethod.Post, path),
                TableOperationKind.Update => new HttpRequestMessage(HttpMethod.Put, $"{path}/{Uri.EscapeDataString(op.ItemId)}"),
                _ => new HttpRequestMessage(HttpMethod.Delete, $"{path}/{Uri.EscapeDataString(op.ItemId)}"),
            };
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            var raw = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode || (op.Kind == TableOperationKind.Delete && response.StatusCode == HttpStatusCode.NotFound))
            {
                var serverRow = Json.TryParseObject(raw);
                await Locked(null, s =>
                {
                    // The server's copy replaces the local row unless a newer local change is queued.
                    if (s.RemoveOp(op) && op.Kind != TableOperationKind.Delete && serverRow != null) s.Upsert(op.Table, op.ItemId, Json.Text(serverRow));
                    return true;
                }, ct).ConfigureAwait(false);
            }
            else if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || (int)response.StatusCode >= 500)
                throw await DatasyncInvalidOperationException.FromAsync(request, response).ConfigureAwait(false);
            else
                errors.Add(new TableOperationError(this, op, raw, Json.TryParseObject(raw), Json.TryParseObject(body ?? op.Item)));
        }
        if (errors.Count > 0) throw new PushFailedException(new PushResult(errors));
    }

    internal async Task PullAsync(string table, PullOptions options, CancellationToken ct)
    {
        await syncLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await PushCoreAsync(options.PushOtherTables ? null : table, ct).ConfigureAwait(false);
            var key = string.IsNullOrEmpty(options.QueryId) ? null : $"{table}|{options.QueryId}";
            var since = key is null ? null : await Locked(table, s => s.GetDelta(key), ct).ConfigureAwait(false);
            var request = new HttpRequestMessage(HttpMethod.Get, $"tables/{Uri.EscapeDataString(table)}" + (since is null ? "" : $"?since={Uri.EscapeDataString(since)}"));
            var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw await DatasyncInvalidOperationException.FromAsync(request, response).ConfigureAwait(false);
            var rows = Json.ParseArray(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            await Locked(table, s =>
            {
                s.InTransaction(() =>
                {
                    DateTimeOffset? newest = null;
                    foreach (var row in rows.OfType<JObject>())
                    {
                        var id = Json.IdOf(row);
                        if (string.IsNullOrEmpty(id)) continue;
                        if (DateTimeOffset.TryParse((string?)row["updatedAt"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) && (newest is null || at > newest)) newest = at;
                        if (s.FindOp(table, id) != null) continue; // a local change waits to be pushed
                        if ((bool?)row["deleted"] == true) s.Delete(table, id);
                        else s.Upsert(table, id, Json.Text(row));
                    }
                    if (key != null && newest != null) s.SetDelta(key, newest.Value.ToString("o", CultureInfo.InvariantCulture));
                });
                return true;
            }, ct).ConfigureAwait(false);
        }
        finally { syncLock.Release(); }
    }

    /// <summary>Drops a failed operation and either stores <paramref name="item"/> or discards the local row.</summary>
    internal Task CancelAsync(Op op, JObject? item, CancellationToken ct) => Locked(null, s =>
    {
        s.InTransaction(() =>
        {
            if (!s.RemoveOp(op)) throw new InvalidOperationException("The operation has been changed or removed since the push and cannot be cancelled.");
            if (item is null) s.Delete(op.Table, op.ItemId);
            else s.Upsert(op.Table, op.ItemId, Json.Text(item));
        });
        return true;
    }, ct);

    public void Dispose() => store.Dispose();
}
