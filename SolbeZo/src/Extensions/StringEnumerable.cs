/*
 * Concatenates the strings in order, with no separator, through one StringBuilder; an empty
 * sequence yields an empty string.
 */
using System.Text;

namespace SolbeZo.Extensions
{
    public static class StringEnumerable
    {
        public static String Combine(this IEnumerable<String> array)
        {
            var builder = new StringBuilder();
            foreach (var text in array)
                builder.Append(text);
            return builder.ToString();
        }
    }
}
