using System.Reactive.Linq;
using SolbeZo.Abstractions;

namespace SolbeZo.Data;

internal abstract class CloudTable : ICloudTable
{
	public abstract Type Type { get; }

	public abstract Task Sync(CancellationToken cts, bool pushTables = false);
}

internal static class CloudTableExtensions
{
    /// <summary>
    /// Each subscription attaches its own handler to the event, and disposing the subscription
    /// detaches it.
    /// </summary>
    public static IObservable<T> UpdatedItems<T>( this ICloudTable<T> table ) where T : ITableData =>
        Observable.FromEvent<ItemUpdated<T>, T>(h => table.ItemUpdated += h, h => table.ItemUpdated -= h);

    /// <summary>
    /// Emits each item the table reports as removed, for as long as the subscription lives.
    /// </summary>
    public static IObservable<T> RemovedItems<T>( this ICloudTable<T> table ) where T : ITableData =>
        Observable.FromEvent<ItemRemoved<T>, T>(h => table.ItemRemoved += h, h => table.ItemRemoved -= h);
}
