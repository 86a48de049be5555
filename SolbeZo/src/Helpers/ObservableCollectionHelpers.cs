using System.Collections.ObjectModel;

namespace SolbeZo.Helpers
{
    /// <summary>
    /// Helper class for ObservableCollections that don't already have a function
    /// </summary>
    internal static class ObservableCollectionHelpers
    {
        /// <summary>
        /// Keeps null as null instead of returning an empty collection.
        /// </summary>
        public static ObservableCollection<T>? ToObservableCollection<T>(
            this IEnumerable<T>? source
        ) => source == null ? null : new ObservableCollection<T>(source);

        /// <summary>
        /// The action must not add or remove items, or the enumeration throws.
        /// </summary>
        public static void ForEach<T>(this ObservableCollection<T> col, Action<T> action)
        {
            foreach (var item in col)
            {
                action(item);
            }
        }
    }
}
