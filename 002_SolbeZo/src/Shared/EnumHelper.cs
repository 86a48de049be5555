using System.Reflection;

namespace SolbeZo.Shared
{
    public static class EnumHelper
    {
        public static T[] GetAttributesOfType<T>(this Enum enumVal)
            where T : Attribute
        {
            var type = enumVal.GetType();
            // A combined flags value or an undefined number has no matching member, so it returns
            // an empty array. An alias (AstGroupDevice = AST) shares its value with the member that
            // carries the attributes, and ToString may give either name, so the member is found by
            // value among those that carry T.
            var memInfo = type.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => Equals(f.GetValue(null), enumVal) && f.IsDefined(typeof(T), false)).ToArray();
            if (memInfo.Length > 0)
            {
                if (memInfo[0].GetCustomAttributes(typeof(T), false) is T[] attributes)
                    return attributes;
            }

            return Array.Empty<T>();
        }

        public static T? GetAttributeOfType<T>(this Enum enumVal)
            where T : Attribute => enumVal.GetAttributesOfType<T>()?.FirstOrDefault();
    }
}
