/*
 * Pairs a value with its display name for pickers. Id returns Name, so two options with the same
 * name share an Id.
 */
using SolbeZo.Abstractions;

namespace SolbeZo.Shared
{
    /// <summary>
    /// Named option for pickers
    /// </summary>
    public struct PickerOption<T> : IEquatable<PickerOption<T>>, IWithId
    {
        public String Id => Name;
        public String Name { get; }
        public T Item { get; }

        public PickerOption(T item, String name)
        {
            Item = item;
            Name = name;
        }

        public Boolean Equals(PickerOption<T> other) =>
            Name == other.Name && EqualityComparer<T>.Default.Equals(Item, other.Item);

        /// <summary>
        /// Mixes both parts as (nameHash * 397) XOR itemHash; unchecked lets the multiplication
        /// wrap instead of throwing.
        /// </summary>
        public override Int32 GetHashCode() =>
            unchecked((Name.GetHashCode() * 397) ^ EqualityComparer<T>.Default.GetHashCode(Item!));
    }
}
