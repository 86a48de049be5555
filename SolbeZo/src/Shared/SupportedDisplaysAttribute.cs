using SolbeZo.Extensions;

namespace SolbeZo.Shared
{
    /// <summary>
    /// Allows suggestion of devices to the user.
    /// </summary>
    public class SupportedDisplaysAttribute : Attribute, ISupportedDevice<eDisplayModel>
    {
        /// <summary>
        /// Display models the decorated type can drive; an empty list supports none.
        /// </summary>
        public eDisplayModel[] DeviceModel { get; }

        public SupportedDisplaysAttribute(params eDisplayModel[] deviceModels) =>
            DeviceModel = deviceModels;
    }
}
