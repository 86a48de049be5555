/*
 * True when the sequence has no element; null makes Any throw.
 */
namespace SolbeZo.Shared.Types;

public static class EmptyExtensions
{
    public static bool IsEmpty<T>(this IEnumerable<T> items) => !items.Any();
}
