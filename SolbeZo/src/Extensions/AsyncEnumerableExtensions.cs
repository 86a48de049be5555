namespace SolbeZo.Extensions;

using System.Collections.Generic;
using System.ComponentModel;

using SolbeZo.Shared;

/// <summary>
/// Extensions for any <see cref="IAsyncEnumerable{}"/> object.
/// </summary>
public static class AsyncEnumerableExtensions {
    /// <summary>
    /// Populates the target/base collection from all of the upstream <see cref="IAsyncEnumerable{}"/> objects.
    /// </summary>
    public static async Task UpdateList<T>(this ICollection<T> target, params IAsyncEnumerable<T>[] upstream) {
        // Clearing first means the collection ends up holding only items from the given streams;
        // with no streams it is left empty.
        target.Clear();
        // All streams are drained at the same time into one target, so items from different
        // streams can interleave and arrive in no fixed order.
        await Task.WhenAll(upstream.Select(bit => FillCollection<T>(bit, target)));
    }

    /// <summary>
    /// Converts the <see cref="IAsyncEnumerable{}"/> into a <see cref="TrulyObservableCollection{}"/>.
    /// </summary>
    public static async Task<TrulyObservableCollection<T>> ToTrulyObservableCollection<T>(
        this IAsyncEnumerable<T> pItems) where T : INotifyPropertyChanged {
        TrulyObservableCollection<T> result = new();
        await FillCollection(pItems, result);
        return result;
    }

    /// <summary>
    /// Fills a given <see cref="ICollection{}"/> with the items from the target <see cref="IAsyncEnumerable{}"/>.
    /// </summary>
    public static async Task FillCollection<T>(
        this IAsyncEnumerable<T> pItems,
        ICollection<T> collection) {
        // Items are added one at a time as the stream yields them, so the collection can be seen
        // partly filled before the task ends.
        await foreach (T item in pItems)
            lock (collection)
                collection.Add(item);
    }

    /// <summary>
    /// Puts the results of a full resolution of the target <see cref="IAsyncEnumerable{}"/> into the given collections
    /// based on the given list of Function Tuples consisting of
    /// (<c><see cref="Func{T, Boolean}"/>, <see cref="ICollection{T}"/></c>).
    /// <para>
    /// These Function Tuples tell the
    /// extension which condition each given collection should be fed, unconnected with all other conditions and
    /// collecitons.
    /// </para>
    /// </summary>
    /// <param name="collectionsWithConditions">The list of Function Tuples (see above): (<c><see cref="Func{T, Boolean}"
    /// />, <see cref="ICollection{T}"/></c>).</param>
    public static async Task FillCollections<T>(
        this IAsyncEnumerable<T> pItems,
        params (Func<T, bool>, List<T>)[] collectionsWithConditions) {
        // The stream is read fully once, so every condition sees the same snapshot and the source
        // is never enumerated again per collection.
        T[] items = await pItems.ToArrayAsync();
        // Conditions are independent: an item matching several goes into each of those lists, and
        // one matching none is dropped.
        foreach ((Func<T, bool> condition, List<T> collection) in collectionsWithConditions)
            collection.AddRange(items.Where(x => condition(x)));
    }
}
