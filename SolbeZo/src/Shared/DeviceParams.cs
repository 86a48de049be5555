/*
 * Holds fixed values for videowall signal lookups and for connectors that have no route.
 */
namespace SolbeZo.Shared
{
    public class DeviceParams
    {
        public static Dictionary<eSignalType, String> VideowallNodesDoesntHaveSameSignal { get; set; } =
            new()
            {
                [eSignalType.A] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.AV] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.CEC] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.GPIO] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.IR] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.Serial] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.Unknown] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.USB] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
                [eSignalType.V] = DeviceParams.VideowallNodesDoesntHaveSameSignalIp,
            };

        public const String VideowallNodesDoesntHaveSameSignalText = "Not in videowall mode";
        private const String VideowallNodesDoesntHaveSameSignalIp = "0.0.0.0";

        /// <summary>
        /// -1 marks a connector with no route; its name and id are both "None".
        /// </summary>
        public const Int32 NotRoutedConnectorNumber = -1;
        public const String NotRoutedConnectorName = "None";
        public const String NotRoutedConnectorId = "None";
    }
}
