// Stand-in for Microsoft.Datasync.Client.SQLiteStore.OfflineSQLiteStore: rows, the operations queue and the pull
// positions in one SQLite file, through Microsoft.Data.Sqlite. Rows are kept as Newtonsoft JSON text.
using Microsoft.Data.Sqlite;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Offline.Queue;

namespace Microsoft.Datasync.Client.SQLiteStore;

public class OfflineSQLiteStore : AbstractOfflineStore
{
    private readonly string connectionString;
    private SqliteConnection? connection;
    private SqliteTransaction? transaction;

    /// <summary>Takes a SQLite URI (<c>file:///dir/name.db?mode=rwc</c>, as SolbeZo passes it), a Microsoft.Data.Sqlite
    /// connection string, or a plain file name.</summary>
    public OfflineSQLiteStore(string connectionString) => this.connectionString = ToConnectionString(connectionString);

    private static string ToConnectionString(string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(value);
        if (!value.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            var b = value.Contains('=') ? new SqliteConnectionStringBuilder(value) : new SqliteConnectionStringBuilder { DataSource = value };
            b.Pooling = false;
            return b.ToString();
        }
        var rest = value[5..];
        var q = rest.IndexOf('?');
        var path = q < 0 ? rest : rest[..q];
        var query = q < 0 ? "" : rest[(q + 1)..];
        if (path.StartsWith("//")) path = path.IndexOf('/', 2) is var slash and >= 0 ? path[slash..] : ""; // drop the (empty) authority
        var mode = query.Split('&').Select(p => p.Split('=', 2)).FirstOrDefault(p => p[0] == "mode" && p.Length == 2)?[1];
        return new SqliteConnectionStringBuilder
        {
            DataSource = Uri.UnescapeDataString(path),
            Pooling = false,
            Mode = mode switch { "ro" => SqliteOpenMode.ReadOnly, "rw" => SqliteOpenMode.ReadWrite, "memory" => SqliteOpenMode.Memory, _ => SqliteOpenMode.ReadWriteCreate },
        }.ToString();
    }

    private SqliteConnection Connection => connection ?? throw new InvalidOperationException("The offline store is not initialized.");

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = transaction;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    private int Execute(string sql, params (string, object?)[] args) { using var c = Command(sql, args); return c.ExecuteNonQuery(); }

    private List<TR> Query<TR>(string sql, Func<SqliteDataReader, TR> read, params (string, object?)[] args)
    {
        using var c = Command(sql, args);
        using var r = c.ExecuteReader();
        var list = new List<TR>();
        while (r.Read()) list.Add(read(r));
        return list;
    }

    internal override void Initialize()
    {
        connection = new SqliteConnection(connectionString);
        connection.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS rows (tableName TEXT NOT NULL, id TEXT NOT NULL, data TEXT NOT NULL, PRIMARY KEY (tableName, id));
            CREATE TABLE IF NOT EXISTS operations (seq INTEGER PRIMARY KEY AUTOINCREMENT, tableName TEXT NOT NULL, itemId TEXT NOT NULL,
                kind INTEGER NOT NULL, item TEXT, version INTEGER NOT NULL, UNIQUE (tableName, itemId));
            CREATE TABLE IF NOT EXISTS deltatokens (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);
    }

    internal override string? Get(string table, string id)
        => Query("SELECT data FROM rows WHERE tableName=$t AND id=$i", r => r.GetString(0), ("$t", table), ("$i", id)).FirstOrDefault();

    internal override List<string> GetAll(string table) => Query("SELECT data FROM rows WHERE tableName=$t ORDER BY rowid", r => r.GetString(0), ("$t", table));

    internal override void Upsert(string table, string id, string json)
        => Execute("INSERT INTO rows (tableName, id, data) VALUES ($t,$i,$d) ON CONFLICT (tableName, id) DO UPDATE SET data=excluded.data", ("$t", table), ("$i", id), ("$d", json));

    internal override void Delete(string table, string id) => Execute("DELETE FROM rows WHERE tableName=$t AND id=$i", ("$t", table), ("$i", id));

    private const string OpColumns = "SELECT seq, tableName, itemId, kind, item, version FROM operations";
    private static Op ReadOp(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.GetString(2), (TableOperationKind)r.GetInt32(3), r.IsDBNull(4) ? null : r.GetString(4), r.GetInt64(5));

    internal override List<Op> GetOps(string? table)
        => table is null ? Query($"{OpColumns} ORDER BY seq", ReadOp) : Query($"{OpColumns} WHERE tableName=$t ORDER BY seq", ReadOp, ("$t", table));

    internal override Op? FindOp(string table, string id) => Query($"{OpColumns} WHERE tableName=$t AND itemId=$i", ReadOp, ("$t", table), ("$i", id)).FirstOrDefault();

    internal override void PutOp(string table, string id, TableOperationKind kind, string? item)
        => Execute("""
            INSERT INTO operations (tableName, itemId, kind, item, version) VALUES ($t,$i,$k,$item,1)
            ON CONFLICT (tableName, itemId) DO UPDATE SET kind=excluded.kind, item=excluded.item, version=version+1
            """, ("$t", table), ("$i", id), ("$k", (int)kind), ("$item", item));

    internal override bool RemoveOp(Op op) => Execute("DELETE FROM operations WHERE seq=$s AND version=$v", ("$s", op.Seq), ("$v", op.Version)) == 1;

    internal override string? GetDelta(string key) => Query("SELECT value FROM deltatokens WHERE key=$k", r => r.GetString(0), ("$k", key)).FirstOrDefault();

    internal override void SetDelta(string key, string value)
        => Execute("INSERT INTO deltatokens (key, value) VALUES ($k,$v) ON CONFLICT (key) DO UPDATE SET value=excluded.value", ("$k", key), ("$v", value));

    internal override void InTransaction(Action action)
    {
        if (transaction != null) { action(); return; }
        transaction = Connection.BeginTransaction();
        try { action(); transaction.Commit(); }
        finally { transaction.Dispose(); transaction = null; }
    }

    protected override void Close()
    {
        connection?.Dispose();
        connection = null;
    }
}
