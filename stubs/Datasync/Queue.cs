// Stand-in for Microsoft.Datasync.Client.Offline.Queue: the kinds of queued operation and a rejected operation's error.
using Newtonsoft.Json.Linq;

namespace Microsoft.Datasync.Client.Offline.Queue;

public enum TableOperationKind { Insert, Update, Delete }

/// <summary>An operation the server rejected during a push; it stays queued until cancelled.</summary>
public sealed class TableOperationError
{
    private readonly SyncContext sync;
    private readonly Op op;

    internal TableOperationError(SyncContext sync, Op op, string? rawResult, JObject? result, JObject? item)
    {
        this.sync = sync;
        this.op = op;
        RawResult = rawResult;
        Result = result;
        Item = item;
    }

    public TableOperationKind OperationKind => op.Kind;
    public string TableName => op.Table;
    /// <summary>The local item that was sent (for a delete, the deleted item).</summary>
    public JObject? Item { get; }
    /// <summary>The server's answer as an object, when it sent one.</summary>
    public JObject? Result { get; }
    public string? RawResult { get; }

    /// <summary>Removes the operation from the queue and stores <paramref name="item"/> locally.</summary>
    public Task CancelAndUpdateItemAsync(JObject item, CancellationToken cancellationToken = default)
        => sync.CancelAsync(op, item ?? throw new ArgumentNullException(nameof(item)), cancellationToken);

    /// <summary>Removes the operation from the queue and the item from the local store.</summary>
    public Task CancelAndDiscardItemAsync(CancellationToken cancellationToken = default) => sync.CancelAsync(op, null, cancellationToken);
}
