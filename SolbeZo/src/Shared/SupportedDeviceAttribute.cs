namespace SolbeZo.Shared
{
    /// <summary>
    /// Allows suggestion of devices to the user.
    /// </summary>
    public class SupportedDeviceAttribute : Attribute, ISupportedDevice<eDeviceModels>
    {
        /// <summary>
        /// Models the decorated type can drive; an empty list supports none.
        /// </summary>
        public eDeviceModels[] DeviceModel { get; }

        public SupportedDeviceAttribute(params eDeviceModels[] deviceModels) =>
            DeviceModel = deviceModels;
    }
}
