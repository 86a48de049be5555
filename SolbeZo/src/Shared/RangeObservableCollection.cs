using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SolbeZo.Shared
{
    /// <summary>
    /// ObservableCollection that swaps many items with a single change notification.
    /// </summary>
    public class RangeObservableCollection<T> : ObservableCollection<T>
    {
        public RangeObservableCollection()
            : base() { }

        public RangeObservableCollection(IEnumerable<T> collection)
            : base(collection) { }

        /// <summary>
        /// Clears the collection and adds every item, raising one Reset.
        /// </summary>
        public void ReplaceRange(IEnumerable<T> collection)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (var item in collection)
                Items.Add(item);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Replaces the item that the comparer matches with each new item, and adds those that match none.
        /// </summary>
        public void ReplaceRangeOrAdd(IEnumerable<T> collection, Func<T, T, bool> comparer)
        {
            foreach (var item in collection.ToArray())
            {
                var index = Items.ToList().FindIndex(x => comparer(x, item));
                if (index < 0)
                    Add(item);
                else
                    SetItem(index, item);
            }
        }
    }
}
