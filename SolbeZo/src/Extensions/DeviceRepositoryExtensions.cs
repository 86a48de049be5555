/*
 * Picks displays from a display repository whose GroupId equals a link device id, optionally
 * narrowed to those whose ReceiverId is among given destinations.
 */
using System.Collections.Generic;
using SolbeZo.Abstractions;
using SolbeZo.Data;
using SolbeZo.Shared;

namespace SolbeZo.Extensions;

internal static class DeviceRepositoryExtensions
{
    public static IEnumerable<IGenericDisplay> GetAllDisplaysForDevice(
        this IDeviceRepository<eDisplayModel, Display, IGenericDisplay> df, string linkDeviceId) =>
        df.Devices.Where(x => x.GroupId == linkDeviceId);
    
    /// <summary>
    /// Destinations are enumerated again for every display, so a lazy sequence is re-run each time.
    /// </summary>
    public static IEnumerable<IGenericDisplay> GetAllDisplaysForDevice(
        this IDeviceRepository<eDisplayModel, Display, IGenericDisplay> df, string linkDeviceId, IEnumerable<string> destinations) =>
        df.Devices.Where(x => x.GroupId == linkDeviceId && destinations.Any(d => d == x.ReceiverId));

    /// <summary>
    /// Stops at the first matching display.
    /// </summary>
    public static bool DeviceHasDisplays(this IDeviceRepository<eDisplayModel, Display, IGenericDisplay> df, string linkDeviceId) =>
        df.Devices.Any(x => x.GroupId == linkDeviceId);
}
