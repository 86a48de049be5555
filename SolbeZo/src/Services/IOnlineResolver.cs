/*
 * Exposes one read-only flag telling callers whether the app is online.
 */
namespace SolbeZo.Services;

public interface IOnlineResolver
{
    bool IsOnline{ get; }
}
