/*
 * Declares the attribute that gives each device model member its type, default name, input and
 * output counts, default host and port, and default credentials. It also builds two lookups from
 * those members: model to attribute and model to display name. Each lookup is built once, on first
 * access to its Lazy field.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace SolbeZo.Shared
{
    /// <summary>
    /// AllowMultiple = false keeps GetCustomAttribute below from meeting more than one instance on
    /// a member.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class DeviceTypeAttribute : Attribute
    {
        public eDeviceType DeviceType { get; }
        public String Name { get; }
        public Int32 InputCount { get; }
        public Int32 OutputCount { get; }
        public String Host { get; }
        public UInt16 Port { get; }
        public Boolean HasAuth { get; }
        public String Username { get; }
        public String Password { get; }

        /// <summary>
        /// hasAuth defaults to false and the credentials to empty strings, so models without auth
        /// need only the first six arguments.
        /// </summary>
        public DeviceTypeAttribute(
            eDeviceType deviceType,
            String defaultName,
            Int32 inputCount,
            Int32 outputCount,
            String defaultIP,
            UInt16 defaultPort,
            Boolean hasAuth = default!,
            String user = "",
            String password = ""
        )
        {
            DeviceType = deviceType;
            Name = defaultName;
            InputCount = inputCount;
            OutputCount = outputCount;
            Host = defaultIP;
            Port = defaultPort;
            HasAuth = hasAuth;
            Username = user;
            Password = password;
        }
    }

    public static class eDeviceModelsHelpers
    {
        internal static Dictionary<eDeviceModels, DeviceTypeAttribute> ResolveAttrs()
        {
            var dict = new Dictionary<eDeviceModels, DeviceTypeAttribute>();
            // IsLiteral keeps only the constant members and drops the enum's instance value field.
            // Members without the attribute are left out, and two members of one value that both
            // carry it make Add throw.
            foreach (
                var model in typeof(eDeviceModels).GetFields().Where(x => x.IsLiteral).ToList()
            )
            {
                if (
                    model.GetValue(null) is eDeviceModels eDeviceModel
                    && model.GetCustomAttribute<DeviceTypeAttribute>() is DeviceTypeAttribute attr
                )
                    dict.Add(eDeviceModel, attr);
            }
            return dict;
        }

        internal static Dictionary<eDeviceModels, String> ResolveNames()
        {
            var dict = new Dictionary<eDeviceModels, String>();
            // One entry per value: an alias (a second name for a value) adds none.
            foreach (var eDeviceModel in Enum.GetValues<eDeviceModels>().Distinct())
            {
                // The display name comes from whichever member of this value has a
                // DisplayAttribute, falling back to ToString.
                var attr = eDeviceModel.GetAttributeOfType<DisplayAttribute>();
                dict.Add(eDeviceModel, attr?.Name ?? eDeviceModel.ToString());
            }

            return dict;
        }

        internal static readonly Lazy<Dictionary<eDeviceModels, DeviceTypeAttribute>> LazyAttrs =
            new(ResolveAttrs);
        internal static readonly Lazy<Dictionary<eDeviceModels, String>> LazyNames = new(
            ResolveNames
        );
    }
}
