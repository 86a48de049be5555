/*
 * Unwraps a lazily built destination collection for binding; LazyConverter holds the logic.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Converters
{
    public class LazyDestinationsConverter : LazyConverter<TrulyObservableCollection<IDestination>> { }
}
