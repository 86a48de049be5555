/*
 * Calls func for a Lazy<T> and returns its Value.
 */
namespace SolbeZo.Extensions;

internal static class LazyFunc
{
    public static T InvokeLazy<T>(this Func<Lazy<T>> func) => func.Invoke().Value;
}
