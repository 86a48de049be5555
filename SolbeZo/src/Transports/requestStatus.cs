/*
 * Lifecycle states of a request, from creation through queueing and sending to an end state.
 */
namespace SolbeZo.Transports;

public enum requestStatus
{
    created,
    inQueue,
    sent,
    recieved,
    canceled,
    finished,
    failed,
    timeout
}
