/*
 * Re-raises the PropertyChanged event of each contained item through ItemPropertyChanged, so a
 * listener learns about edits inside items and not only about adds and removes. Subscriptions
 * follow membership: added items are hooked in the CollectionChanged handler, removed ones are
 * unhooked there, and ClearItems unhooks all items before the base clears them.
 */
using System.Collections.Specialized;
using System.ComponentModel;

namespace SolbeZo.Shared
{
    /// <summary>
    /// Collection built off RangeObservableCollection that will add wires onPropertyChanged
    /// Notifies collection that device properties have changed
    /// </summary>
    public sealed class TrulyObservableCollection<T> : RangeObservableCollection<T>
        where T : INotifyPropertyChanged
    {
        #region "Psuedo Events"
        /// <summary>
        /// Raised with the changed item as sender, not the collection.
        /// </summary>
        public event EventHandler<PropertyChangedEventArgs>? ItemPropertyChanged;
        #endregion

        #region "Constructors"

        /// <summary>
        /// Items passed before the handler is attached raise no CollectionChanged, so they are
        /// subscribed here.
        /// </summary>
        public TrulyObservableCollection()
            : base() => CollectionChanged += FullObservableCollectionCollectionChanged;

        public TrulyObservableCollection(IEnumerable<T> pItems)
            : base(pItems)
        {
            CollectionChanged += FullObservableCollectionCollectionChanged;
            foreach (T item in this)
                item.PropertyChanged += TrulyObservableCollection_PropertyChanged;
        }
        #endregion

        /// <summary>
        /// Clear raises a Reset that carries no removed items, so they are unsubscribed here.
        /// </summary>
        protected override void ClearItems()
        {
            foreach (T item in this)
                item.PropertyChanged -= TrulyObservableCollection_PropertyChanged;
            base.ClearItems();
        }

        private void FullObservableCollectionCollectionChanged(
            Object? sender,
            NotifyCollectionChangedEventArgs e
        )
        {
            // Reset carries no item lists, so every item now present is hooked. After ClearItems
            // the collection is empty and nothing is hooked.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Reset:
                {
                    // sender is this collection, since the handler is attached only to its own
                    // event.
                    foreach (T item in (TrulyObservableCollection<T>)sender!)
                        item.PropertyChanged += TrulyObservableCollection_PropertyChanged;
                    break;
                }
                default:
                {
                    // Replace fills both lists, hooking the new item and unhooking the old one.
                    // Move puts the same item in both lists, so += then -= leaves its single
                    // subscription as it was.
                    if (e.NewItems != null)
                    {
                        // The casts succeed because T is constrained to INotifyPropertyChanged.
                        foreach (Object? item in e.NewItems)
                            ((INotifyPropertyChanged)item!).PropertyChanged +=
                                TrulyObservableCollection_PropertyChanged;
                    }
                    if (e.OldItems != null)
                    {
                        foreach (Object? item in e.OldItems)
                            ((INotifyPropertyChanged)item!).PropertyChanged -=
                                TrulyObservableCollection_PropertyChanged;
                    }

                    break;
                }
            }
        }

        private void TrulyObservableCollection_PropertyChanged(
            Object? sender,
            PropertyChangedEventArgs e
        ) => ItemPropertyChanged?.Invoke(sender, e);
    }
}
