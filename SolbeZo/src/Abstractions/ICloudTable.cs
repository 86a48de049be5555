using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace SolbeZo.Abstractions
{
    /// <summary>
    /// Public representaion of <see cref="CloudTable{T}"/>>
    /// </summary>
    public interface ICloudTable
    {
        Type Type { get; }
        /// <summary>
        /// With pushTables false, the sync is only asked to pull; the flag asks it to push local
        /// tables as well.
        /// </summary>
        Task Sync(CancellationToken cts = default, bool pushTables = false);
    }

    /// <summary>
    /// Has methods to interaction with DB cloud table
    /// </summary>
    /// <typeparam name="T">Type stored in table</typeparam>
    public interface ICloudTable<T> : ICloudTable where T : ITableData
    {
        string TableName { get; }

        /// <summary>
        /// Add item to table, throws if item already exists
        /// </summary>
        Task<T> CreateItem(T item, CancellationToken ct = default);
        /// <summary>
        /// Update item in table, throws if item doesn't exist
        /// </summary>
        Task<T> UpdateItem(T item, CancellationToken ct = default);
        /// <summary>
        /// Add item to table, or updates it if the item already exist
        /// </summary>
        Task<T> UpsertItem(T item, CancellationToken ct = default);
        /// <summary>
        /// Remove item from table
        /// </summary>
        Task DeleteItem(T item, CancellationToken ct = default);

        /// <summary>
        /// Removes by key alone, for when only the id is at hand.
        /// </summary>
        Task DeleteItem(string id, CancellationToken ct = default);
        /// <summary>
        /// Get item from table
        /// </summary>
        Task<T> GetItem(string id, CancellationToken ct = default, bool sync = false);
        /// <summary>
        /// Enumerates over tabla data with condition
        /// </summary>
        IAsyncEnumerable<T> GetItems(Func<T, bool> condition);

        /// <summary>
        /// Streams every row; callers should enumerate rather than expect a list.
        /// </summary>
        IAsyncEnumerable<T> GetAllItems();

        /// <summary>
        /// Raised with the stored item after a create, update or upsert changes it.
        /// </summary>
        event ItemUpdated<T> ItemUpdated;
        event ItemRemoved<T> ItemRemoved;
    }

    public delegate void ItemUpdated<T>(T item);

    public delegate void ItemRemoved<T>(T item);
}
