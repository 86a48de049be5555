/*
 * Two calls: Lock takes the multicast lock, Unlock releases it.
 */
namespace SolbeZo.Services;

interface IMulticastLock
{
    void Lock();
    void Unlock();
}
