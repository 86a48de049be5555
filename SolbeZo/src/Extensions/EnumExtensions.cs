using System.ComponentModel.DataAnnotations;
using System.Reflection;

using SolbeZo.Shared;


namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with enum values, including attribute retrieval, list conversion, version
/// mapping, and display name lookup.
/// </summary>
/// <remarks>These extension methods enable advanced scenarios with enums, such as obtaining custom attributes,
/// converting enum types to lists, mapping application versions to enum values, and retrieving display names for UI
/// purposes. The methods are useful for applications that require metadata-driven behavior or user-friendly enum
/// representations.</remarks>
public static class EnumExtensions
{
    /// <summary>
    /// Retrieves a custom attribute of the specified type that is applied to the member corresponding to the enum
    /// value.
    /// </summary>
    /// <typeparam name="TAttribute">The type of the custom attribute to retrieve. Must derive from <see cref="Attribute"/>.</typeparam>
    /// <param name="enumValue">The enum value whose associated member is examined for the specified attribute.</param>
    /// <returns>An instance of the specified attribute type if it is applied to the enum value; otherwise, null.</returns>
    public static TAttribute? GetAttribute<TAttribute>(this Enum enumValue) where TAttribute : Attribute
        => enumValue.GetMembers().Any()
            ? enumValue.GetAttributeOfType<TAttribute>()
            : throw new InvalidOperationException($"{enumValue} is no member of {enumValue.GetType().Name}.");
    /// <summary>
    /// Returns a list containing all values of the specified enumeration type.
    /// </summary>
    /// <typeparam name="TEnum">The enumeration type from which to retrieve values. Must be a valid enum type.</typeparam>
    /// <returns>A list of all values defined in the specified enumeration type.</returns>
    public static List<TEnum> GetEnumList<TEnum>() where TEnum : Enum
        => ((TEnum[])Enum.GetValues(typeof(TEnum))).ToList();
    /// <summary>
    /// Retrieves the API version associated with the specified enum value.
    /// </summary>
    /// <remarks>If the enum value is decorated with an ApiVersionAttribute, the version specified in the
    /// attribute is returned. If no attribute is present, the method returns version 1.0 by default.</remarks>
    /// <param name="value">The enum value for which to obtain the API version. Must be annotated with an ApiVersionAttribute to specify a
    /// non-default version.</param>
    /// <returns>A Version object representing the API version associated with the specified enum value. Returns version 1.0 if
    /// no version is specified.</returns>
    public static Version GetApiVersion(this Enum value)
    {
        // GetAttribute needs a member with this value (an alias reads its member's attributes). A
        // value with none, such as an undefined number cast to the enum, therefore throws here
        // instead of reaching the 1.0 default.
        var api = value.GetAttribute<ApiVersionAttribute>();
        // "1.0" is the same default that GetEnumVersionMapping uses, so both agree for unannotated
        // members. The attribute text is parsed by Version, which needs at least major.minor, so a
        // bare "2" throws.
        return new Version(api is null ? "1.0" : api.Version);
    }
    /// <summary>
    /// Creates a sequence that maps each API version to the corresponding enum value of the specified type.
    /// </summary>
    /// <remarks>This method is useful for scenarios where you need to generate code, documentation, or path
    /// mappings that reflect the relationship between API versions and their corresponding enum values. The method
    /// looks for <see cref="ApiVersionAttribute"/> on each enum value to determine its associated version.</remarks>
    /// <typeparam name="TEnum">The enum type to process. Must be an enumeration type.</typeparam>
    /// <returns>An enumerable sequence of tuples, where each tuple contains the API version as a string and the corresponding
    /// enum value. The sequence includes one entry per distinct API version.</returns>
    public static IEnumerable<(string version, TEnum value)> GetEnumVersionMapping<TEnum>() where TEnum : Enum
        => GetEnumVersionMapping(typeof(TEnum)).Select(x => (x.version, (TEnum)x.value));
    /// <summary>
    /// Builds a mapping between API version strings and their corresponding enumeration values for the specified enum
    /// type.
    /// </summary>
    /// <remarks>This method is useful for scenarios where enumeration values are annotated with version
    /// information, and you need to retrieve the mapping programmatically. The method relies on the presence of
    /// ApiVersionAttribute on each enumeration member. If no attribute is present, version '1.0' is assumed.</remarks>
    /// <param name="enumType">The type of enumeration to inspect. Must be a valid enum type.</param>
    /// <returns>An enumerable sequence of tuples, where each tuple contains the API version as a string and the corresponding
    /// enumeration value.</returns>
    public static IEnumerable<(string version, object value)> GetEnumVersionMapping(this Type enumType)
           => enumType.GetFields(BindingFlags.Public | BindingFlags.Static).Where(x => !x.IsAlias()).Select((x) => (Version: x.GetCustomAttribute<ApiVersionAttribute>()?.Version ?? "1.0", value: x.GetValue(null)!)).GroupBy(x => x.Version).Select(x => x.Max());
    /// <summary>
    /// Gets the display name associated with the specified enum value, or returns its string representation if no
    /// display name is defined.
    /// </summary>
    /// <param name="enumValue">The enum value for which to retrieve the display name. Cannot be null.</param>
    /// <returns>The display name provided by a Display attribute if present; otherwise, the string representation of the enum
    /// value.</returns>
    public static string GetDisplayName(this Enum enumValue) =>
        enumValue.GetAttributeOfType<DisplayAttribute>()?.GetName() ?? enumValue.ToString();
}
