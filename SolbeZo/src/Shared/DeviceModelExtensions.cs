/*
 * Classifies eDeviceModels values by the DeviceTypeAttribute on their members, and caches, per
 * enum type, a map from version strings to enum values. A model with no attribute matches no
 * device type and has no auth.
 */
using SolbeZo.Extensions;

namespace SolbeZo.Shared
{
    public static class DeviceModelExtensions
    {
        public static Boolean CheckDeviceTypeAttribute(this eDeviceModels model, eDeviceType type) =>
            model.GetAttributeOfType<DeviceTypeAttribute>()?.DeviceType == type;

        public static Boolean HasAuth(this eDeviceModels model) =>
            model.GetAttributeOfType<DeviceTypeAttribute>()?.HasAuth ?? false;

        public static Boolean IsMatrixMixer(this eDeviceModels model) =>
            model.CheckDeviceTypeAttribute(eDeviceType.MatrixMixer);

        public static Boolean IsIpSwarm(this eDeviceModels model) =>
            model.CheckDeviceTypeAttribute(eDeviceType.IpSwarm);

        public static Boolean IsVideowall(this eDeviceModels model) =>
            model.CheckDeviceTypeAttribute(eDeviceType.VideoWall);
    }

    public class ApiVersionAttribute : Attribute
    {
        public String Version = null!;
        static Dictionary<Type, IReadOnlyDictionary<String, Object>> versionMappings = new();

        /// <summary>
        /// Builds the map on the first request for a type and returns the stored one afterwards. A
        /// non-enum type throws before anything is cached, and ToDictionary throws if two entries
        /// give the same version.
        /// </summary>
        public static IReadOnlyDictionary<String, Object> GetVersionMap(Type enumType)
        {
            if (!versionMappings.ContainsKey(enumType))
            {
                if (!enumType.IsEnum)
                    throw new ArgumentOutOfRangeException(nameof(enumType));
                versionMappings[enumType] = enumType
                    .GetEnumVersionMapping()
                    .ToDictionary(x => x.version, x => x.value);
            }

            return versionMappings[enumType];
        }
    }
}
