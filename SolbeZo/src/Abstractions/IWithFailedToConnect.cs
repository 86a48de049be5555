/*
 * Exposes one event of the FailedToConnect delegate type.
 */
using SolbeZo.Devices;

namespace SolbeZo.Abstractions
{
    internal interface IWithFailedToConnect
    {
        event FailedToConnect FailedToConnect;
    }
}
