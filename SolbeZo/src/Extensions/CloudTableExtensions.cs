namespace SolbeZo.Extensions;

using SolbeZo.Abstractions;

/// <summary>
/// Properties to assist with activities with <see cref="ICloudTable{T}"/> objects.
/// </summary>
internal static class CloudTableExtensions
{
    /// <summary>
    /// Extension file that gets all of the instances of a <see cref="ICloudTable"/> item that match a particular
    /// <see cref="IWithGroupId"/> for the purpose of splitting an overall table into multiple "query result" tables
    /// that match groups.
    /// </summary>
    /// <typeparam name="T"><see cref="ITableData"/> and <see cref="IWithGroupId"/>.</typeparam>
    /// <param name="table">The <see cref="ICloudTable{T}"/> object this pertains to and will return from.</param>
    public static IAsyncEnumerable<T> GetByGroupId<T>(this ICloudTable<T> table, string groupId)
        where T : ITableData, IWithGroupId => table.GetAllItems().Where(x => x.GroupId.Equals(groupId));

    /// <summary>
    /// Takes a collection of <typeparamref name="T"/> items and returns them as an array of upserted items that are
    /// returned as an array (with the same content, but a clearer type) of the newly upserted objects.
    /// </summary>
    /// <typeparam name="T"><see cref="ITableData"/></typeparam>
    public static Task<T[]> UpsertItems<T>(
        this ICloudTable<T> table,
        IEnumerable<T> items,
        CancellationToken cts)
        where T : ITableData
        => Task.WhenAll(items.Select(item => table.UpsertItem(item, cts)).ToArray());
}
