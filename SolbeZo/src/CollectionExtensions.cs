using SolbeZo.Abstractions;
using SolbeZo.Shared;


namespace SolbeZo;

/// <summary>
/// Provides methods for updating observable collections with new view models,
/// ensuring proper synchronization between source and destination collections.
/// </summary>
/// <remarks>This static class is intended for internal use and offers overloads that support both synchronous and
/// asynchronous enumeration of new collections. These methods are typically used to efficiently update UI
/// collections such as RangeObservableCollection, maintaining order and minimizing unnecessary updates.</remarks>
static class CollectionExtensions
{
    /// <summary>
    /// Updates the specified collection by synchronizing its contents with the items from a new collection. Existing
    /// items that match new entries are updated, missing entries can be removed, and new items are added as needed.
    /// </summary>
    /// <remarks>This method can be used to efficiently synchronize UI collections with underlying data sources
    /// by minimizing unnecessary updates and handling removals or additions as specified. The optional remove handler
    /// enables custom cleanup or UI updates when items are removed.</remarks>
    /// <typeparam name="ViewModel">The type of items contained in the collections. Must implement IEquatable&lt;ViewModel&gt; and IWithId.</typeparam>
    /// <param name="collection">The target collection to update. This collection will be modified to reflect the contents of newCollection.</param>
    /// <param name="newCollection">A sequence of items to synchronize with the target collection. Items are matched by their Id property.</param>
    /// <param name="removeMisingEntries">true to remove items from the target collection that are not present in newCollection; otherwise, false to
    /// leave non-matching items unchanged.</param>
    /// <param name="removeHandler">An optional callback invoked when an item is removed from the target collection. The handler receives the removed
    /// item as its argument. If null, no callback is performed for removals.</param>
    public static void UpdateCollection<ViewModel>(this IList<ViewModel> collection, IEnumerable<ViewModel> newCollection, bool removeMisingEntries = true, Action<ViewModel>? removeHandler = null)
        where ViewModel : IEquatable<ViewModel>, IWithId
    {
        // Passing a removeHandler turns on this removal pass even when removeMisingEntries is
        // false.
        if (removeMisingEntries || removeHandler != null)
        {
            // Stale items are gathered into an array first, because removing from collection while
            // enumerating it would break the enumeration. Items are matched by Id only, not by
            // equality.
            var discard = collection.OfType<ViewModel>().Where(x => !newCollection.Select(y => y.Id).Contains(x.Id)).ToArray();
            foreach (var group in discard)
            {
                // The handler runs while the item is still in the list. Removal and disposal
                // follow it.
                removeHandler?.Invoke(group);
                collection.Remove(group);
                if (group is IDisposable dispose)
                    dispose.Dispose();
            }
        }

        // New Ids are appended at the end. Matched Ids keep their current position.
        foreach (var newVm in newCollection)
        {


            var existingGroup = collection.FirstOrDefault(x => x.Id == newVm.Id);
            if (existingGroup == null)
            {
                collection.Add(newVm);
                continue;
            }
            // IndexOf locates by equality rather than by Id. When it yields -1, the new item is
            // appended instead of being dropped.
            var index = collection.IndexOf(existingGroup);
            if (index == -1)
            {
                collection.Add(newVm);
                continue;
            }
            // The old instance is overwritten in place. It is not passed to the handler or
            // disposed.
            collection[index] = newVm;
        }
    }
    /// <summary>
    /// Updates the specified collection by synchronizing its contents with items from an asynchronous enumerable data
    /// source. Existing items are replaced or added based on unique identifiers, and optionally, items not present in
    /// the new data can be removed.
    /// </summary>
    /// <remarks>This method is useful for efficiently keeping an observable collection in sync with an
    /// asynchronous data source, such as a background operation or streaming API. Existing items are updated in place
    /// if their unique identifiers match new data; otherwise, they are replaced or added as needed. If removal of
    /// missing items is enabled, a provided remove handler can be used to perform cleanup or update UI elements when
    /// items are removed.</remarks>
    /// <typeparam name="ViewModel">The type of items contained in the collections. Must implement IEquatable&lt;ViewModel&gt; and IWithId.</typeparam>
    /// <param name="collection">The collection to update. Existing items not present in the new data may be replaced or removed according to
    /// the specified options.</param>
    /// <param name="newCollection">An asynchronous enumerable containing the new items to synchronize with the collection. Each item is matched
    /// to existing items by its unique identifier.</param>
    /// <param name="removeMisingEntries">If true, items in the existing collection that are not present in the new data are removed. If false, only
    /// updates or additions are performed.</param>
    /// <param name="removeHandler">An optional asynchronous delegate that is called for each item before it is removed from the collection. Can be
    /// used to perform cleanup or update related UI elements.</param>
    public static async Task UpdateCollection<ViewModel>(this IList<ViewModel> collection, IAsyncEnumerable<ViewModel> newCollection, bool removeMisingEntries = true, Func<ViewModel, Task>? removeHandler = null)
        where ViewModel : IEquatable<ViewModel>, IWithId
    {
        // The capacity is only a hint taken from the current count. The set collects the Ids seen
        // in the stream.
        var newCollectionIds = new HashSet<string>(collection.Count);

        // Items are merged as they arrive, so the list shows partial results while the stream is
        // still running.
        await foreach (var newVm in newCollection)
        {
            var existingGroup = collection.FirstOrDefault(x => x.Id == newVm.Id);
            if (existingGroup == null)
            {
                collection.Add(newVm);
                newCollectionIds.Add(newVm.Id);
                continue;
            }
            var index = collection.IndexOf(existingGroup);
            if (index == -1)
            {
                collection.Add(newVm);
                newCollectionIds.Add(newVm.Id);
                continue;
            }
            collection[index] = newVm;
            newCollectionIds.Add(newVm.Id);
        }

        // Removal waits until the stream ends, because only then is the full set of new Ids known.
        // Items added above are in newCollectionIds, so they are never removed here. As in the
        // synchronous overload, a handler alone enables this pass.
        if (removeMisingEntries || removeHandler != null)
        {
            var discard = collection.OfType<ViewModel>().Where(x => !newCollectionIds.Contains(x.Id)).ToArray();
            foreach (var group in discard)
            {
                // The handler is awaited before the item is removed and disposed.
                if (removeHandler != null)
                    await removeHandler.Invoke(group);
                collection.Remove(group);
                if (group is IDisposable dispose)
                    dispose.Dispose();
            }
        }
    }
    /// <summary>
    /// Updates the specified collection by synchronizing its contents with the items from the provided collection,
    /// optionally removing items that are missing from the new collection.
    /// </summary>
    /// <remarks>Items are matched by their Id property. Existing items in the collection are updated to match
    /// the new collection's values, and new items are added as needed. If disposal of items is required, it is only
    /// performed on items that support IDisposable. This method is typically used to keep UI-bound collections in
    /// sync with underlying data models.</remarks>
    /// <typeparam name="Model">The type of items in the source collection. Must implement IWithId.</typeparam>
    /// <typeparam name="ViewModel">The type of items in the target collection. Must implement IWithId and IEquatable&lt;ViewModel&gt;.</typeparam>
    /// <param name="collection">The target collection to update. This collection will be modified to reflect the contents of newCollection.</param>
    /// <param name="newCollection">The source collection containing the new items to synchronize with the target collection.</param>
    /// <param name="viewModelConstructor">A function that creates a view model instance from a source model.</param>
    /// <param name="removeMisingEntries">true to remove items from the target collection that are not present in newCollection; otherwise, false to
    /// leave non-matching items unchanged.</param>
    /// <param name="removeFilter">An optional predicate used to determine whether an item can be removed from the target collection. If specified,
    /// only items that match the filter and are missing from the new collection will be removed.</param>
    public static void UpdateCollection<Model, ViewModel>(this RangeObservableCollection<ViewModel> collection, IEnumerable<Model> newCollection, Func<Model, ViewModel> viewModelConstructor, bool removeMisingEntries = true, Func<ViewModel, bool>? removeFilter = null)
        where Model : IWithId
        where ViewModel : IEquatable<ViewModel>, IWithId
    {

        // Ids are read into an array once, so the filter below does not re-enumerate newCollection
        // for every existing item.
        var newModels = newCollection.Select(x => x.Id).ToArray();
        if (removeMisingEntries)
        {
            // With no removeFilter, every missing item is removed. A filter returning false keeps
            // that item even though its Id is gone.
            var discard = collection.Where(x => newModels.All(m => m != x.Id) && (removeFilter?.Invoke(x) ?? true)).ToArray();
            foreach (var group in discard)
            {
                collection.Remove(group);
                if (group is IDisposable dispose)
                    dispose.Dispose();
            }
        }
        // A view model is constructed for every model, including models already shown. The
        // comparer matches old and new items by Id only.
        collection.ReplaceRangeOrAdd(newCollection.Select(viewModelConstructor), (x, y) => x.Id == y.Id);
    }
    /// <summary>
    /// Updates the specified observable collection by replacing all existing view models with new ones created from the
    /// provided collection of source models.
    /// </summary>
    /// <remarks>All items in the collection that implement IDisposable are disposed before being replaced. This
    /// method is useful for synchronizing a view model collection with an underlying data source, such as when data is
    /// refreshed or reloaded.</remarks>
    /// <typeparam name="Model">The type of the source model objects. Must implement the IWithId interface.</typeparam>
    /// <typeparam name="ViewModel">The type of the view model objects. Must implement IEquatable&lt;ViewModel&gt; and IWithId.</typeparam>
    /// <param name="collection">The observable collection to update with new view models.</param>
    /// <param name="newCollection">The collection of source models from which new view models are constructed.</param>
    /// <param name="viewModelConstructor">A function that creates a new view model instance from a source model.</param>
    public static void UpdateCollection<Model, ViewModel>(this RangeObservableCollection<ViewModel> collection, IEnumerable<Model> newCollection, Func<Model, ViewModel> viewModelConstructor)
        where Model : IWithId
        where ViewModel : IEquatable<ViewModel>, IWithId
    {
        // Every current item that is IDisposable is disposed before the contents are swapped.
        // Nothing should hold on to the old view models after this call.
        foreach (var x in collection.OfType<IDisposable>())
            x.Dispose();
        collection.ReplaceRange(newCollection.Select(viewModelConstructor));
    }
    /// <summary>
    /// Updates the specified collection by synchronizing it with the items from the provided asynchronous
    /// collection, using the specified view model constructor and handling the addition, update, or removal of items as
    /// needed.
    /// </summary>
    /// <remarks>This method is useful for efficiently updating UI collections based on asynchronous data
    /// sources. It preserves item order and only adds, updates, or removes items as necessary. Items that implement
    /// IDisposable will be disposed when removed from the collection. The method does not alter the order of existing
    /// items unless their unique identifiers match items in the new collection.</remarks>
    /// <typeparam name="Model">The type of the items in the asynchronous collection. Must implement IWithId.</typeparam>
    /// <typeparam name="ViewModel">The type of the items in the target collection. Must implement IEquatable&lt;ViewModel&gt; and IWithId.</typeparam>
    /// <param name="collection">The target collection to update with items from the asynchronous collection.</param>
    /// <param name="newCollection">An asynchronous collection of items used to update the target collection.</param>
    /// <param name="viewModelConstructor">A function that creates a new view model instance from an item of the new collection.</param>
    /// <param name="removeMisingEntries">If true, removes items from the target collection that are not present in the new collection; otherwise, leaves
    /// them unchanged.</param>
    /// <param name="removeHandler">An optional action invoked before each item is removed from the collection, allowing for cleanup or custom
    /// handling.</param>
    public static async Task UpdateCollection<Model, ViewModel>(this IList<ViewModel> collection, IAsyncEnumerable<Model> newCollection, Func<Model, ViewModel> viewModelConstructor, bool removeMisingEntries = true, Action<ViewModel>? removeHandler = null)
        where Model : IWithId
        where ViewModel : IEquatable<ViewModel>, IWithId
    {
        // This holds model Ids, while the removal check below compares them with view model Ids.
        // viewModelConstructor must therefore keep the model's Id.
        var newCollectionIds = new HashSet<string>();
        await foreach (var group in newCollection)
        {
            var newVm = viewModelConstructor(group);
            var existingGroup = collection.FirstOrDefault(x => x.Id == newVm.Id);
            if (existingGroup == null)
            {
                collection.Add(newVm);
            }
            else
            {
                var index = collection.IndexOf(existingGroup);
                if (index == -1)
                {
                    collection.Add(newVm);
                }
                else
                {
                    collection[index] = newVm;
                }
            }
            newCollectionIds.Add(group.Id);
        }
        // Unlike the other overloads, a removeHandler alone does not enable removal here.
        if (removeMisingEntries)
        {
            var discard = collection.OfType<ViewModel>().Where(x => !newCollectionIds.Contains(x.Id)).ToArray();
            foreach (var group in discard)
            {
                // Called while the item is still in the list, before removal and disposal.
                removeHandler?.Invoke(group);
                collection.Remove(group);
                if (group is IDisposable dispose)
                    dispose.Dispose();
            }
        }
    }
    /// <summary>
    /// Adds the specified item to the list if it does not already exist, or replaces the existing item with the same
    /// ID.
    /// </summary>
    /// <remarks>This method enables idempotent add-or-update operations for collections where items are
    /// uniquely identified by their Id property. If an item with the same Id exists, it is replaced in place; otherwise,
    /// the item is appended to the end of the list. All reference types are supported.</remarks>
    /// <typeparam name="T">The type of items in the list. Must implement IWithId to provide a unique identifier.</typeparam>
    /// <param name="list">The list to which the item will be added or in which the existing item will be replaced. Cannot be null.</param>
    /// <param name="item">The item to add or update in the list. Its Id property is used to determine whether to add or replace an
    /// existing item.</param>
    public static void AddOrUpdate<T>(this IList<T> list, T item)
        where T : IWithId
    {
        // Items are matched by Id. When a match is found, the new item takes the old one's
        // position instead of being appended.
        var existing = list.FirstOrDefault(x => x.Id == item.Id);
        if (existing == null)
        {
            list.Add(item);
            return;
        }
        var index = list.IndexOf(existing);
        list[index] = item;
    }
    /// <summary>
    /// Removes an item from the list by specified equatability or identifier.
    /// </summary>
    /// <remarks>If the specified item is not found by identity, the method attempts to remove an item with
    /// the same identifier. The list is modified in place.</remarks>
    /// <typeparam name="T">The type of items in the list. Must implement IWithId.</typeparam>
    /// <param name="col">The list from which to remove the item.</param>
    /// <param name="item">The item to remove from the list. If the item is not present by identity, an item with the same identifier
    /// will be removed.</param>
    /// <returns>true if the item was found and removed from the list; otherwise, false.</returns>
    public static bool RemoveByItemOrId<T>(this List<T> col, T item) where T : IWithId
    {
        // Removal is tried first by equality, which covers the exact instance. The Id lookup below
        // handles a different instance carrying the same Id. Only the first item with that Id is
        // removed.
        if (col.Remove(item))
            return true;
        var searchItem = col.FirstOrDefault(x => x.Id == item.Id);
        if (searchItem is null)
            return false;
        return col.Remove(searchItem);
    }
}
