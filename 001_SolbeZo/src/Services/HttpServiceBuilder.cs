using SolbeZo.Abstractions;

namespace SolbeZo.Services;

/// <summary>
/// Makes the HttpClients of the app: the handlers given are chained in order, the first one
/// outermost, in front of a socket handler capped at the given connections per host.
/// </summary>
internal class HttpServiceBuilder : IHttpServiceBuilder
{
    public HttpClient Build(int maxConnectionsPerHost = int.MaxValue, params DelegatingHandler[] handlers)
    {
        HttpMessageHandler handler = new SocketsHttpHandler { MaxConnectionsPerServer = maxConnectionsPerHost };
        foreach (var outer in handlers.Reverse())
        {
            outer.InnerHandler = handler;
            handler = outer;
        }
        return new HttpClient(handler);
    }
}
