namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with sequences, including comparisons that handle null references gracefully.
/// </summary>
/// <remarks>This class extends IEnumerable&lt;T&gt; to allow for safe sequence comparisons when either sequence
/// may be null. The null-tolerant comparison methods are useful in scenarios where business rules require that null
/// values be treated as equal, or where defensive programming practices are needed to avoid NullReferenceException
/// errors.</remarks>
public static class EnumerableExtensions
{
    /// <summary>
    /// Determines whether two enumerable sequences are equal, treating both as equal when they are both null or both
    /// represent the same sequence of elements.
    /// </summary>
    /// <remarks>This method returns true if both sequences are null, or if they contain the same elements
    /// in the same order. If one sequence is null and the other is not, the method returns false.</remarks>
    /// <typeparam name="T">The type of the elements in the sequences.</typeparam>
    /// <param name="a">The first sequence to compare. Can be null.</param>
    /// <param name="b">The second sequence to compare. Can be null.</param>
    /// <returns>true if both sequences are null, or if the sequences are non-null and contain the same elements in the same
    /// order; otherwise, false.</returns>
    public static bool NullableSequenceEquals<T>(this IEnumerable<T>? a, IEnumerable<T>? b)
    {
        // Two null sequences count as equal. Exactly one null counts as unequal.
        if (a == null && b == null)
            return true;
        if (a == null && b != null)
            return false;
        if (a != null && b == null)
            return false;
        // Both sequences are non-null here. Elements are compared in order with the default
        // equality comparer, so the same items in a different order are unequal.
        return a!.SequenceEqual(b!);
    }
}
