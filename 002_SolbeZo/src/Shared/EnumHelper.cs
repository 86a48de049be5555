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
            // an empty array.
            var memInfo = type.GetMember(enumVal.ToString());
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
