/*
 * Read-only connection details: hostname, port, username and password.
 */
namespace SolbeZo.Abstractions
{
    public interface IWithNetworkDetails
    {
        string Hostname { get; }
        ushort Port { get; }
        string Username { get; }
        string Password { get; }
    }
}
