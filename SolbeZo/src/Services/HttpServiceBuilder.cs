using CommunityToolkit.Diagnostics;
using SolbeZo.Abstractions;

namespace SolbeZo.Services;

/// <summary>
/// Builds the HTTP clients the web-controlled switchers are driven with.
/// </summary>
internal sealed class HttpServiceBuilder : IHttpServiceBuilder
{
    /// <summary>How long opening a connection to a device may take.</summary>
    public static TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>How long one request may take, answer included.</summary>
    public static TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// handlers[0] sees each request first; the last one hands it to the socket handler. Handlers
    /// join this client's chain, so each instance serves one client only.
    /// </summary>
    public HttpClient Build(int maxConnectionsPerHost = int.MaxValue, params DelegatingHandler[] handlers)
    {
        Guard.IsGreaterThan(maxConnectionsPerHost, 0);
        HttpMessageHandler chain = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = maxConnectionsPerHost,
            ConnectTimeout = ConnectTimeout,
        };
        for (var i = handlers.Length - 1; i >= 0; i--)
        {
            handlers[i].InnerHandler = chain;
            chain = handlers[i];
        }
        return new HttpClient(chain) { Timeout = RequestTimeout };
    }
}
