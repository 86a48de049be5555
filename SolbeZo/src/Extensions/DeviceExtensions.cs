using SolbeZo.Abstractions;
using SolbeZo.Shared;

namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for working with device objects and device collections, including identification and
/// filtering based on device node types.
/// </summary>
/// <remarks>The methods in this static class operate on device interfaces and collections, supporting scenarios
/// such as filtering for receivers or transmitters within device lists. These extensions are useful for applications
/// managing heterogeneous device collections and enable more expressive and maintainable code when working with device
/// roles in media, networking, or streaming contexts.</remarks>
static class DeviceExtensions
{
    /// <summary>
    /// Determines whether the device is a receiver, as indicated by its node type.
    /// </summary>
    /// <param name="device">The device to evaluate. Cannot be null.</param>
    /// <returns>true if the device is a receiver; otherwise, false.</returns>
    public static bool IsReceiver(this IWithNodeType device) => device.Type == eNodeType.Out;
    /// <summary>
    /// Determines whether the specified device is a transmitter, based on its node type.
    /// </summary>
    /// <param name="device">The device to evaluate for transmitter capability. Must implement IWithNodeType.</param>
    /// <returns>true if the device is a transmitter; otherwise, false.</returns>
    public static bool IsTransmitter(this IWithNodeType device) => device.Type == eNodeType.In;
    /// <summary>
    /// Filters a collection of devices to include only those that are receivers.
    /// </summary>
    /// <remarks>The method uses the IsReceiver extension to determine if a device qualifies as a
    /// receiver.</remarks>
    /// <typeparam name="T">The type of device contained in the collection. Must implement IWithNodeType.</typeparam>
    /// <returns>An enumerable collection of T containing only the devices that are receivers.</returns>
    public static IEnumerable<T> IsReceiver<T>(this IEnumerable<T> device) where T : IWithNodeType => device.Where(d => d.IsReceiver());
    /// <summary>
    /// Filters the specified collection to include only devices that are transmitters.
    /// </summary>
    /// <typeparam name="T">The type of device contained in the collection. Must implement IWithNodeType.</typeparam>
    /// <param name="device">The collection of devices to filter. Cannot be null.</param>
    /// <returns>An enumerable collection containing only the devices that are transmitters.</returns>
    public static IEnumerable<T> IsTransmitter<T>(this IEnumerable<T> device) where T : IWithNodeType => device.Where(d => d.IsTransmitter());
}
