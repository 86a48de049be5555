/*
 * Defines the routing feedback delegate, which takes MatrixMixerRouteEventArgs, and an event of
 * that type.
 */
using SolbeZo.Devices;

namespace SolbeZo.Abstractions
{
    public delegate void RoutingFeedback(MatrixMixerRouteEventArgs fb);

    internal interface IWithRoutingFeedback
    {
        event RoutingFeedback Feedback;
    }
}
