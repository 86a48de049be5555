using SolbeZo.Shared;

namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with device model enumerations, including mapping device models to supported
/// display models and determining display support based on device attributes.
/// </summary>
/// <remarks>This static class offers utilities for querying and mapping device model data using enum attributes,
/// enabling efficient lookup and organization of device capabilities in applications that support multiple display and
/// device models. The mappings are defined via custom attributes and cached for optimal performance. These extensions
/// simplify logic for determining supported displays, available device models, and type-safe relationships between
/// enumerated values.</remarks>
public static class EDeviceModelExtension
{
    /// <summary>
    /// Builds a dictionary that maps display model enumeration values to their corresponding device models based on
    /// attribute metadata.
    /// </summary>
    /// <remarks>The dictionary is constructed by inspecting the SupportedDeviceAttribute applied to each
    /// value of the eDisplayModel enumeration. The resulting mapping can be used for efficient lookups of supported
    /// device models for each display model. This method is typically used to initialize a static cache or lookup table
    /// for fast retrieval of device support information.</remarks>
    /// <returns>A dictionary where each key is an eDisplayModel value and each value is an array of eDeviceModels
    /// representing the device models supported by that display model. The dictionary will be empty if no devices are
    /// associated with any display model attributes.</returns>
    public static Dictionary<eDisplayModel, eDeviceModels[]> GetSupportedDeviceAttributes()
        => Enum.GetValues<eDisplayModel>()
        .Distinct()
        .Select(x => new { x, devices = x.GetAttributesOfType<SupportedDeviceAttribute>().SelectMany(a => a.DeviceModel).ToArray() })
        .ToDictionary(x => x.x, x => x.devices);
    /// <summary>
    /// Gets a lazily-initialized, thread-safe cache containing supported device model attributes mapped by display
    /// model.
    /// </summary>
    /// <remarks>The returned lazy instance initializes the device attribute cache only when it is first
    /// accessed. The initialization is performed in a thread-safe manner, ensuring that the same cache instance is
    /// returned to all threads. This property is useful for deferring the cost of loading device attributes until they
    /// are first needed.</remarks>
    public static Lazy<Dictionary<eDisplayModel, eDeviceModels[]>> SupportedDeviceAttributes { get; } = new(GetSupportedDeviceAttributes);
    /// <summary>
    /// Returns a collection of display models that are supported by the specified device model.
    /// </summary>
    /// <param name="model">The device model for which to retrieve supported display models.</param>
    /// <returns>An enumerable collection of eDisplayModel values representing the display models compatible with the specified
    /// device model. The collection will be empty if the device model does not support any display models.</returns>
    public static IEnumerable<eDisplayModel> SupportedDisplays(this eDeviceModels model) => SupportedDeviceAttributes.Value.Where(x => x.Value.Contains(model)).Select(x => x.Key);
    /// <summary>
    /// Determines whether the specified device model supports any display models.
    /// </summary>
    /// <param name="model">The device model to check for supported display models.</param>
    /// <returns>true if the specified device model supports at least one display model; otherwise, false.</returns>
    public static bool SupportsDisplays(this eDeviceModels model) => SupportedDeviceAttributes.Value.Any(x => x.Value.Contains(model));
}
