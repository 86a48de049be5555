namespace SolbeZo.Shared
{
    public static class CompareDictionaries
    {
        /// <summary>
        /// True when both are null or the same instance, or they hold equal values for the same
        /// keys. Keys use dict2's comparer.
        /// </summary>
        public static Boolean HaveSameEntries<TKey, TValue>(
            Dictionary<TKey, TValue>? dict1,
            Dictionary<TKey, TValue>? dict2
        )
        {
            // Check if both dictionaries are the same or if they are both null
            if (dict1 == dict2)
                return true;

            // If only one dictionary is null, they can't be the same
            if (dict1 == null || dict2 == null)
                return false;

            // Compare the count of elements in both dictionaries
            if (dict1.Count != dict2.Count)
                return false;

            // Use a value equality comparer for the values
            var valueComparer = EqualityComparer<TValue>.Default;

            // Iterate through the first dictionary
            foreach (var kvp in dict1)
            {
                // Try to get the value from the second dictionary using the same key
                if (!dict2.TryGetValue(kvp.Key, out var valueInDict2))
                {
                    return false; // If key is not found in the second dictionary, they're not equal
                }

                // Use the value equality comparer to compare the values
                if (!valueComparer.Equals(kvp.Value, valueInDict2))
                {
                    return false; // If values are not equal, the dictionaries are not equal
                }
            }

            return true; // If all checks passed, the dictionaries are equal
        }

        /// <summary>
        /// Order-insensitive multiset comparison: duplicates must occur the same number of times,
        /// e.g. [1,1,2] matches [2,1,1] but not [1,2,2].
        /// </summary>
        public static bool HaveSameItems<T>(IEnumerable<T>? a, IEnumerable<T>? b)
        {
            if (a == null && b == null)
                return true;

            if (a == null && b != null)
                return false;

            if (a != null && b == null)
                return false;

            // GroupBy throws if the sequence contains a null key, since ToDictionary rejects null
            // keys.
            var groupedA = a.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());

            foreach (var item in b)
            {
                if (!groupedA.TryGetValue(item, out var count))
                    return false;

                // An item in b more often than in a exhausts its count here.
                if (count == 0)
                    return false;

                groupedA[item]--;
            }

            // Any leftover count means a had items b lacks.
            return groupedA.All(x => x.Value == 0);
        }
    }
}
