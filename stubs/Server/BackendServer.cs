// Stand-in for SolbeZo's backend on 127.0.0.1: the cloud tables the Datasync stand-in syncs with (rows kept in memory
// per user), the App Service "Easy Auth" exchange POST /.auth/login/aad, and the licence API (api/DeviceNeedsSerialNumber,
// api/DeleteAccount). As licence server it always refuses: "Authorized" is stored false whatever a client sends, and
// every model needs a serial number.
// Table protocol (shared with stubs/Datasync): GET tables/{table}[?since=<updatedAt>] returns the user's rows changed
// after "since", deleted ones included ("deleted": true); POST tables/{table} and PUT tables/{table}/{id} upsert and
// return the stored row (the server sets id if missing, updatedAt, version, deleted=false); DELETE tables/{table}/{id}
// marks the row deleted (soft delete, so incremental pulls see it). Requests carry the Easy Auth JWT in X-ZUMO-AUTH;
// the api-version / ZUMO-API-VERSION headers (or api-version query) are accepted, never required, and recorded.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SolbeZo.Stubs.Server;

public static class BackendServer
{
    public const string AuthHeader = "X-ZUMO-AUTH";

    /// <summary>Builds the server. A bare number among <paramref name="args"/> is the port on 127.0.0.1 (0 = any free
    /// port); otherwise --urls applies, else port 0. --TokenLifetimeSeconds=N sets the Easy Auth token lifetime (3600).</summary>
    public static WebApplication Build(string[] args)
    {
        var port = args.FirstOrDefault(a => int.TryParse(a, out _));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args.Where(a => a != port).ToArray(),
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (port != null || string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls($"http://127.0.0.1:{port ?? "0"}");
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Services.AddSingleton(new BackendState(TimeSpan.FromSeconds(builder.Configuration.GetValue("TokenLifetimeSeconds", 3600))));
        var app = builder.Build();
        Map(app, app.Services.GetRequiredService<BackendState>());
        return app;
    }

    /// <summary>Starts the server in-process on 127.0.0.1:<paramref name="port"/> and returns it with its base address.</summary>
    public static async Task<(WebApplication App, Uri Address)> StartAsync(int port = 0)
    {
        var app = Build([port.ToString(CultureInfo.InvariantCulture)]);
        await app.StartAsync();
        return (app, AddressOf(app));
    }

    /// <summary>The address a started server listens on, with a trailing slash.</summary>
    public static Uri AddressOf(WebApplication app)
        => new(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/");

    /// <summary>The server's rows and request log, for tests.</summary>
    public static BackendState State(this WebApplication app) => app.Services.GetRequiredService<BackendState>();

    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();
        Console.WriteLine($"SolbeZo backend stand-in listening on {AddressOf(app)}");
        await app.WaitForShutdownAsync();
    }

    private static string? User(HttpContext ctx) => ctx.Items["user"] as string;

    private static async Task<JsonObject?> ReadObject(HttpRequest request)
    {
        try { return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync(), new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static void Map(WebApplication app, BackendState state)
    {
        app.Use(async (ctx, next) =>
        {
            // "{base}/" + "/.auth/login/aad" gives a double slash when the base address ends in '/': collapse it.
            if (ctx.Request.Path.Value is { } p && p.Contains("//")) ctx.Request.Path = Regex.Replace(p, "/{2,}", "/");
            var user = await state.UserFromTokenAsync(ctx.Request.Headers[AuthHeader].FirstOrDefault());
            ctx.Items["user"] = user;
            state.Record(new RecordedRequest(ctx.Request.Method, ctx.Request.Path + ctx.Request.QueryString, user,
                ctx.Request.Headers["api-version"].FirstOrDefault() ?? ctx.Request.Query["api-version"].FirstOrDefault(),
                ctx.Request.Headers["ZUMO-API-VERSION"].FirstOrDefault(), ctx.Request.Headers.Accept.ToString()));
            await next(ctx);
        });
        app.UseRouting(); // after the middleware above, so routes see the collapsed path

        // Easy Auth: {"access_token": "<B2C token>"} -> {"authenticationToken": "<JWT>", "user": {"userId": "sid:..."}}.
        // Stand-in: the B2C token is only decoded, its signature is NOT validated (the sign-in stand-in's keys are its own);
        // it must be a JWT, not expired, with an "oid" (else "sub") claim, which becomes the user.
        app.MapPost("/.auth/login/aad", async (HttpRequest request) =>
        {
            var body = await ReadObject(request);
            var raw = (string?)body?["access_token"] ?? (string?)body?["id_token"];
            JsonWebToken b2c;
            try { b2c = new JsonWebToken(raw); }
            catch (Exception) { return Results.Unauthorized(); } // not a JWT
            if (b2c.ValidTo != DateTime.MinValue && b2c.ValidTo < DateTime.UtcNow) return Results.Unauthorized();
            var user = b2c.TryGetPayloadValue("oid", out string oid) && oid.Length > 0 ? oid
                : b2c.TryGetPayloadValue("sub", out string sub) && sub.Length > 0 ? sub : null;
            if (user is null) return Results.Unauthorized();
            return Results.Json(new { authenticationToken = state.IssueToken(user), user = new { userId = BackendState.StableSid(user) } });
        });

        app.MapGet("/tables/{table}", (string table, string? since, HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Results.Unauthorized();
            DateTimeOffset? after = null;
            if (since != null)
            {
                if (!DateTimeOffset.TryParse(since, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var s)) return Results.BadRequest("bad since");
                after = s;
            }
            return Results.Json(state.Changed(user, table, after));
        });
        app.MapPost("/tables/{table}", async (string table, HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Results.Unauthorized();
            if (await ReadObject(ctx.Request) is not { } row) return Results.BadRequest("a JSON object is required");
            var id = (string?)row["id"];
            var stored = state.Upsert(user, table, string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("N") : id, row);
            return Results.Json(stored, statusCode: StatusCodes.Status201Created);
        });
        app.MapPut("/tables/{table}/{id}", async (string table, string id, HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Results.Unauthorized();
            if (await ReadObject(ctx.Request) is not { } row) return Results.BadRequest("a JSON object is required");
            return Results.Json(state.Upsert(user, table, id, row));
        });
        app.MapDelete("/tables/{table}/{id}", (string table, string id, HttpContext ctx) =>
            User(ctx) is not { } user ? Results.Unauthorized() : state.SoftDelete(user, table, id) ? Results.NoContent() : Results.NotFound());

        // Licence server: every model needs a serial number (the app also treats unknown models as needing one).
        app.MapGet("/api/DeviceNeedsSerialNumber", () => Results.Json(BackendState.Models.ToDictionary(m => m, _ => true)));
        app.MapDelete("/api/DeleteAccount", (HttpContext ctx) =>
        {
            if (User(ctx) is not { } user) return Results.Unauthorized();
            state.DeleteUser(user);
            return Results.NoContent();
        });
    }
}

public sealed record RecordedRequest(string Method, string PathAndQuery, string? User, string? ApiVersion, string? ZumoApiVersion, string Accept);

/// <summary>Rows per (user, table), the token key, and a log of the last requests.</summary>
public sealed class BackendState(TimeSpan tokenLifetime)
{
    /// <summary>The names of SolbeZo's eDeviceModels, all answered "needs a serial number".</summary>
    internal static readonly string[] Models =
    [
        "Unknown", "BL8X8HDBT", "BLPROMIX1818", "BLPROMIX3232", "BL4x4", "BL8x8", "AST", "BL8X8HDBTHD20", "BL16X164K",
        "BLPROMIX1818V2", "BLPROMIX4040V2", "BL16X16", "BL16X16HD20", "BL8X8HD20", "BLMODPROHD201616", "BL4X4VW224K",
        "BL4X4HDBTHD22", "BL9X9VW334K", "BLPROMIX7272",
    ];

    private const string Issuer = "solbezo-backend-standin";
    private readonly SymmetricSecurityKey key = new(RandomNumberGenerator.GetBytes(32));
    private readonly JsonWebTokenHandler handler = new();
    private readonly Dictionary<(string User, string Table), Dictionary<string, JsonObject>> rows = new();
    private readonly ConcurrentQueue<RecordedRequest> requests = new();
    private DateTimeOffset lastStamp = DateTimeOffset.MinValue;

    /// <summary>The Easy Auth token's stable_sid for a user id (the B2C "oid").</summary>
    public static string StableSid(string user) => "sid:" + user;

    /// <summary>The last requests (at most 1000), oldest first.</summary>
    public IReadOnlyList<RecordedRequest> Requests => requests.ToArray();

    internal void Record(RecordedRequest r)
    {
        requests.Enqueue(r);
        while (requests.Count > 1000) requests.TryDequeue(out _);
    }

    /// <summary>Copies of the stored rows of <paramref name="table"/> (deleted ones included) for one user (its B2C
    /// "oid"), or for all users when null.</summary>
    public IReadOnlyList<JsonObject> Rows(string table, string? user = null)
    {
        lock (rows)
            return rows.Where(p => p.Key.Table == table.ToLowerInvariant() && (user is null || p.Key.User == user))
                .SelectMany(p => p.Value.Values).Select(r => r.DeepClone().AsObject()).ToList();
    }

    internal string IssueToken(string user)
    {
        var now = DateTime.UtcNow;
        return handler.CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Issuer,
            IssuedAt = now,
            NotBefore = now,
            Expires = now + tokenLifetime,
            Claims = new Dictionary<string, object> { ["sub"] = user, ["stable_sid"] = StableSid(user), ["idp"] = "aad" },
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
        });
    }

    /// <summary>The user of a valid, unexpired token this server issued, else null.</summary>
    internal async Task<string?> UserFromTokenAsync(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var result = await handler.ValidateTokenAsync(token, new TokenValidationParameters
        {
            ValidIssuer = Issuer, ValidAudience = Issuer, IssuerSigningKey = key, ClockSkew = TimeSpan.Zero,
        });
        return result.IsValid && result.Claims.TryGetValue("sub", out var sub) ? sub as string : null;
    }

    private Dictionary<string, JsonObject> Table(string user, string table)
    {
        var k = (user, table.ToLowerInvariant());
        if (!rows.TryGetValue(k, out var t)) rows[k] = t = new Dictionary<string, JsonObject>();
        return t;
    }

    /// <summary>Strictly increasing, so an incremental pull never misses a row stamped in the same tick.</summary>
    private string Stamp()
    {
        var now = DateTimeOffset.UtcNow;
        lastStamp = now > lastStamp ? now : lastStamp.AddTicks(1);
        return lastStamp.ToString("o", CultureInfo.InvariantCulture);
    }

    internal JsonArray Changed(string user, string table, DateTimeOffset? after)
    {
        lock (rows)
            return new JsonArray(Table(user, table).Values
                .Select(r => (Row: r, At: DateTimeOffset.Parse((string)r["updatedAt"]!, CultureInfo.InvariantCulture)))
                .Where(x => after is null || x.At > after).OrderBy(x => x.At).Select(x => (JsonNode)x.Row.DeepClone()).ToArray());
    }

    internal JsonObject Upsert(string user, string table, string id, JsonObject row)
    {
        lock (rows)
        {
            row["id"] = id;
            row["updatedAt"] = Stamp();
            row["version"] = Guid.NewGuid().ToString("N");
            row["deleted"] = false;
            if (row.ContainsKey("Authorized")) row["Authorized"] = false; // the licence server never authorizes
            Table(user, table)[id] = row;
            return row.DeepClone().AsObject();
        }
    }

    internal bool SoftDelete(string user, string table, string id)
    {
        lock (rows)
        {
            if (!Table(user, table).TryGetValue(id, out var row) || (bool?)row["deleted"] == true) return false;
            row["deleted"] = true;
            row["updatedAt"] = Stamp();
            row["version"] = Guid.NewGuid().ToString("N");
            return true;
        }
    }

    internal void DeleteUser(string user)
    {
        lock (rows)
            foreach (var k in rows.Keys.Where(k => k.User == user).ToList()) rows.Remove(k);
    }
}
