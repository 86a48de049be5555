// Stand-in for Microsoft.Datasync.Client (namespace Microsoft.Datasync.Client): the client, its options, the row base
// class, the token struct and the HTTP failure exception, with only the members SolbeZo calls.
// Wire protocol (ours, shared with stubs/Server), relative to the endpoint the app passes:
//   GET tables/{table}[?since=<updatedAt>]  -> JSON array of rows (deleted ones too, "deleted": true)
//   POST tables/{table}, PUT tables/{table}/{id} (both upsert; the server stamps updatedAt/version), DELETE tables/{table}/{id}
using Microsoft.Datasync.Client.Authentication;
using Microsoft.Datasync.Client.Offline;
using Newtonsoft.Json;

namespace Microsoft.Datasync.Client;

/// <summary>A token handed to <see cref="GenericAuthenticationProvider"/>; a default value means "no token".</summary>
public struct AuthenticationToken
{
    public string DisplayName { get; set; }
    public DateTimeOffset ExpiresOn { get; set; }
    public string Token { get; set; }
    public string UserId { get; set; }
}

/// <summary>System fields every row carries on the wire and in the offline store.</summary>
public abstract class DatasyncClientData
{
    [JsonProperty("id")] public string Id { get; set; } = null!;
    [JsonProperty("updatedAt")] public DateTimeOffset UpdatedAt { get; set; }
    [JsonProperty("version")] public string? Version { get; set; }
    [JsonProperty("deleted")] public bool Deleted { get; set; }
}

public class DatasyncClientOptions
{
    /// <summary>Delegating handlers, outermost first; the last one may be a non-delegating transport.</summary>
    public IEnumerable<HttpMessageHandler>? HttpPipeline { get; set; }
    public AbstractOfflineStore? OfflineStore { get; set; }
}

/// <summary>The server answered a table or API request with a failure status.</summary>
public class DatasyncInvalidOperationException(string message, HttpRequestMessage request, HttpResponseMessage response)
    : InvalidOperationException(message)
{
    public HttpRequestMessage Request { get; } = request;
    public HttpResponseMessage Response { get; } = response;

    internal static async Task<DatasyncInvalidOperationException> FromAsync(HttpRequestMessage request, HttpResponseMessage response)
    {
        await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
        return new($"The request could not be completed ({(int)response.StatusCode} {response.ReasonPhrase ?? response.StatusCode.ToString()})", request, response);
    }
}

public class DatasyncClient : IDisposable
{
    private readonly HttpClient http;
    private readonly SyncContext? sync;

    public DatasyncClient(string endpoint, GenericAuthenticationProvider? authenticationProvider, DatasyncClientOptions? options = null)
        : this(new Uri(endpoint, UriKind.Absolute), authenticationProvider, options) { }

    public DatasyncClient(Uri endpoint, GenericAuthenticationProvider? authenticationProvider, DatasyncClientOptions? options = null)
    {
        if (!endpoint.IsAbsoluteUri || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps))
            throw new UriFormatException($"'{endpoint}' is not an absolute http(s) address.");
        var handlers = new List<HttpMessageHandler>();
        if (authenticationProvider != null) handlers.Add(authenticationProvider);
        handlers.AddRange(options?.HttpPipeline ?? []);
        http = new HttpClient(Chain(handlers), disposeHandler: true)
        {
            BaseAddress = new Uri(endpoint.AbsoluteUri.EndsWith('/') ? endpoint.AbsoluteUri : endpoint.AbsoluteUri + "/"),
        };
        http.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "3.0.0");
        if (options?.OfflineStore is { } store) sync = new SyncContext(store, http);
    }

    private static HttpMessageHandler Chain(List<HttpMessageHandler> handlers)
    {
        HttpMessageHandler inner = handlers.Count > 0 && handlers[^1] is not DelegatingHandler ? handlers[^1] : new HttpClientHandler();
        for (int i = handlers.Count - (ReferenceEquals(inner, handlers.LastOrDefault()) ? 2 : 1); i >= 0; i--)
        {
            var d = handlers[i] as DelegatingHandler ?? throw new ArgumentException("Only the last handler of the pipeline may be a non-delegating handler.");
            d.InnerHandler = inner;
            inner = d;
        }
        return inner;
    }

    private SyncContext Sync => sync ?? throw new InvalidOperationException("An offline store must be set in DatasyncClientOptions.OfflineStore to use offline tables.");

    /// <summary>An offline table; with no name it is the lower-cased type name.</summary>
    public IOfflineTable<T> GetOfflineTable<T>(string? tableName = null)
        => new OfflineTable<T>(string.IsNullOrEmpty(tableName) ? typeof(T).Name.ToLowerInvariant() : tableName, Sync);

    public Task InitializeOfflineStoreAsync(CancellationToken cancellationToken = default) => Sync.InitializeAsync(cancellationToken);

    /// <summary>Sends every queued local change of every table to the server.</summary>
    public Task PushTablesAsync(CancellationToken cancellationToken = default) => Sync.PushAsync(null, cancellationToken);

    /// <summary>Sends a request through the client's pipeline; relative addresses are resolved against the endpoint.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
        => http.SendAsync(request, cancellationToken);

    public void Dispose()
    {
        http.Dispose();
        sync?.Dispose();
        GC.SuppressFinalize(this);
    }
}
