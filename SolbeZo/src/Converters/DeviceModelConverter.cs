namespace SolbeZo.Converters
{
    /// <summary>
    /// Shows an eDeviceModels value by its model name (its Display name).
    /// </summary>
    public class DeviceModelConverter : EnumDisplayAttributeConverter { }
}
