/*
 * Declares a builder producing an HttpClient with a per-host connection limit and a handler chain.
 */
using System.Net.Http;

namespace SolbeZo.Abstractions
{
    internal interface IHttpServiceBuilder
    {
        HttpClient Build(int maxConnectionsPerHost = int.MaxValue, params DelegatingHandler[] handlers);
    }
}
