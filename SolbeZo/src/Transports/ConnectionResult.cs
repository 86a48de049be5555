/*
 * Outcome of a connection attempt.
 */
namespace SolbeZo.Transports;

public enum ConnectionResult
{
    Unknown,
    Offline,
    LoginFailed,
    Online,
    Canceled,
    /// <summary>
    /// Success has the same value as Online, so the two compare equal.
    /// </summary>
    Success = Online
}
