// Stands in for the Azure AD B2C sign-in service (the tenant's user-flow token endpoint) that MSAL calls.
// MSAL itself is the real package: this is an IMsalHttpClientFactory whose HttpClient answers MSAL's
// requests in-process, for local test users, with JWTs it makes and signs with a key of its own
// (MSAL reads but does not validate id_token signatures). Nothing goes to the network.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SolbeZo.Stubs.SignIn;

public sealed class B2CSignInStandIn : IMsalHttpClientFactory
{
    public const string DefaultTenantId = "5b2c0000-50be-4a0e-9000-000000000001";
    static readonly string[] Reserved = ["openid", "profile", "offline_access"];

    readonly ConcurrentDictionary<string, (string Password, string Name, string Oid)> users = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentQueue<string> requests = new();
    readonly JsonWebTokenHandler jwt = new() { SetDefaultTimesOnTokenCreation = false };
    readonly HttpClient client;

    public B2CSignInStandIn(string tenantId = DefaultTenantId)
    {
        TenantId = tenantId;
        client = new HttpClient(new Handler(this));
    }

    /// <summary>Tenant id (GUID) put in tid, iss and client_info's utid.</summary>
    public string TenantId { get; }

    /// <summary>Lifetime of the access and id tokens it issues.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Key the tokens are signed with (RS256), for a backend stand-in that wants to validate them.</summary>
    public SecurityKey SigningKey { get; } = new RsaSecurityKey(RSA.Create(2048)) { KeyId = "signin-standin" };

    /// <summary>Every request MSAL sent: "METHOD url grant_type".</summary>
    public IReadOnlyCollection<string> Requests => requests;

    /// <summary>Registers a test user; returns its object id (stable for a given username).</summary>
    public string AddUser(string username, string password, string displayName)
    {
        var oid = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(username.ToLowerInvariant()))[..16]).ToString();
        users[username] = (password, displayName, oid);
        return oid;
    }

    public HttpClient GetHttpClient() => client;

    async Task<HttpResponseMessage> AnswerAsync(HttpRequestMessage request)
    {
        var uri = request.RequestUri!;
        var form = HttpUtility.ParseQueryString(request.Content is null ? "" : await request.Content.ReadAsStringAsync());
        requests.Enqueue($"{request.Method} {uri} {form["grant_type"]}".TrimEnd());

        // B2C user-flow token endpoint: /tfp/{tenant}/{policy}/oauth2/v2.0/token (or without tfp).
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        if (request.Method != HttpMethod.Post || segments.Length < 4 || !uri.AbsolutePath.EndsWith("/oauth2/v2.0/token", StringComparison.OrdinalIgnoreCase))
            return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("") };
        var policy = segments[^4];

        string? username;
        switch (form["grant_type"])
        {
            case "password":
                username = form["username"];
                if (username is null || !users.TryGetValue(username, out var u) || u.Password != form["password"])
                    return Error("invalid_grant", "AADB2C90225: The username or password provided in the request are invalid.");
                break;
            case "refresh_token":
                username = ReadRefreshToken(form["refresh_token"]);
                if (username is null || !users.ContainsKey(username))
                    return Error("invalid_grant", "AADB2C90080: The provided grant has expired. Please re-authenticate and try again.");
                break;
            default:
                return Error("unsupported_grant_type", $"AADB2C90086: The supplied grant_type [{form["grant_type"]}] is not supported.");
        }
        var clientId = form["client_id"];
        if (string.IsNullOrEmpty(clientId))
            return Error("invalid_request", "AADB2C90014: The required field 'client_id' is missing from the request.");
        return Tokens(uri.Host, policy, clientId, username, (form["scope"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    HttpResponseMessage Tokens(string host, string policy, string clientId, string username, string[] scopes)
    {
        var user = users[username];
        var now = DateTime.UtcNow;
        var resourceScopes = scopes.Where(s => !Reserved.Contains(s, StringComparer.OrdinalIgnoreCase)).ToArray();

        string Make(string audience, params (string Key, object Value)[] extra)
        {
            var claims = new Dictionary<string, object>
            {
                ["ver"] = "1.0", ["sub"] = user.Oid, ["oid"] = user.Oid, ["tid"] = TenantId, ["tfp"] = policy,
                ["name"] = user.Name, ["emails"] = new[] { username }, ["auth_time"] = EpochTime.GetIntDate(now),
            };
            foreach (var (key, value) in extra) claims[key] = value;
            return jwt.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = $"https://{host}/{TenantId}/v2.0/", Audience = audience, Claims = claims,
                IssuedAt = now, NotBefore = now, Expires = now + TokenLifetime,
                SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.RsaSha256),
            });
        }

        var seconds = (long)TokenLifetime.TotalSeconds;
        var body = new Dictionary<string, object>
        {
            ["token_type"] = "Bearer",
            ["id_token"] = Make(clientId),
            ["id_token_expires_in"] = seconds,
            ["refresh_token"] = "rt." + Base64UrlEncoder.Encode(JsonSerializer.Serialize(new[] { username, policy, Guid.NewGuid().ToString("N") })),
            ["refresh_token_expires_in"] = 1209600,
            // MSAL builds the account from this: HomeAccountId = "{uid}.{utid}".
            ["client_info"] = Base64UrlEncoder.Encode(JsonSerializer.Serialize(new { uid = $"{user.Oid}-{policy.ToLowerInvariant()}", utid = TenantId })),
        };
        if (resourceScopes.Length > 0)
        {
            // An access token only for API scopes, as B2C does; aud is the API (scope without its last segment).
            var api = resourceScopes[0].Contains('/') ? resourceScopes[0][..resourceScopes[0].LastIndexOf('/')] : resourceScopes[0];
            body["access_token"] = Make(api, ("azp", clientId), ("scp", string.Join(' ', resourceScopes.Select(s => s[(s.LastIndexOf('/') + 1)..]))));
            body["scope"] = string.Join(' ', resourceScopes);
            body["expires_in"] = seconds;
        }
        return Json(HttpStatusCode.OK, body);
    }

    static string? ReadRefreshToken(string? token)
    {
        try { return token is not null && token.StartsWith("rt.") ? JsonSerializer.Deserialize<string[]>(Base64UrlEncoder.Decode(token[3..]))?[0] : null; }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException) { return null; }
    }

    static HttpResponseMessage Error(string error, string description) => Json(HttpStatusCode.BadRequest, new Dictionary<string, object>
    {
        ["error"] = error,
        ["error_description"] = $"{description}\r\nCorrelation ID: {Guid.NewGuid()}\r\nTimestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ssZ}\r\n",
    });

    static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    sealed class Handler(B2CSignInStandIn owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            owner.AnswerAsync(request);
    }
}
