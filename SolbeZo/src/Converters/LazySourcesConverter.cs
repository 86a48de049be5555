/*
 * Unwraps a lazily built source collection for binding; LazyConverter holds the logic.
 */
using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Converters
{
    public class LazySourcesConverter : LazyConverter<TrulyObservableCollection<ISource>> { }
}
