using System.Reflection;

namespace SolbeZo.Shared
{
    public static class EnumHelper
    {
        /// <summary>
        /// The members that carry enumVal: one, or more where aliases name the same value
        /// (e.g. eDeviceModels.HDBTHD20 = BL8X8HDBTHD20). Empty for a combined flags value or an
        /// undefined number.
        /// </summary>
        public static IEnumerable<FieldInfo> GetMembers(this Enum enumVal) =>
            enumVal.GetType()
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => Equals(f.GetValue(null), enumVal));

        /// <summary>
        /// An alias has no attributes of its own, so they are read from whichever member of the
        /// same value carries them.
        /// </summary>
        public static T[] GetAttributesOfType<T>(this Enum enumVal)
            where T : Attribute =>
            enumVal.GetMembers()
                .Select(m => (T[])m.GetCustomAttributes(typeof(T), false))
                .FirstOrDefault(a => a.Length > 0) ?? Array.Empty<T>();

        public static T? GetAttributeOfType<T>(this Enum enumVal)
            where T : Attribute => enumVal.GetAttributesOfType<T>()?.FirstOrDefault();

        /// <summary>
        /// True for a member that only names the value of a member declared before it.
        /// </summary>
        public static bool IsAlias(this FieldInfo member) =>
            member.DeclaringType!.GetFields(BindingFlags.Public | BindingFlags.Static)
                .TakeWhile(f => f != member)
                .Any(f => Equals(f.GetValue(null), member.GetValue(null)));
    }
}
