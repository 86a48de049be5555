/*
 * Logs HTTP traffic and fills in request headers through DelegatingHandlers placed in a client's
 * chain. LoggingHandler logs the request, passes it on, then logs the response, both at Trace; its
 * static Request and Response can also be called alone with any event id and level. The two header
 * handlers add their header only when the request lacks it.
 */
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using SolbeZo.Extensions;

namespace SolbeZo.Services;

/// <summary>
/// Writes every request and response that passes through it to the log; the dumps are also used
/// on their own when a sync fails.
/// </summary>
public class LoggingHandler : DelegatingHandler
{
    /// <summary>
    /// Header names handed to CloneSanitizedAsync when a request is copied for the log.
    /// </summary>
    private static readonly string[] secretHeaders = { "X-ZUMO-AUTH", "Authorization" };
    private readonly ILogger _logger;
    private readonly string _tag;

    public LoggingHandler(ILogger logger) : this(logger, string.Empty) { }

    public LoggingHandler(ILogger logger, string tag)
    {
        _logger = logger;
        _tag = tag;
    }

    /// <summary>
    /// The request is logged before inner handlers run, so headers added by handlers later in the
    /// chain are not in its log; if the send throws, no response is logged.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        await Request(_logger, EventIds.Trace, LogLevel.Trace, request, _tag).ConfigureAwait(false);
        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await Response(_logger, EventIds.Trace, LogLevel.Trace, response, _tag).ConfigureAwait(false);
        return response;
    }

    public static async Task Request(ILogger logger, EventId eventId, LogLevel level, HttpRequestMessage request, string tag)
    {
        // Checking IsEnabled first skips copying the request and reading bodies when the level is
        // off.
        if (request is null || !logger.IsEnabled(level))
            return;
        var copy = await request.CloneSanitizedAsync(secretHeaders).ConfigureAwait(false);
        var body = copy.Content is null ? string.Empty : await copy.Content.ReadAsStringAsync().ConfigureAwait(false);
        logger.Log(level, eventId, "{0} Request: {1} {2}\n{3}{4}", tag, copy.Method, copy.RequestUri, copy.Headers, body);
    }

    public static async Task Response(ILogger logger, EventId eventId, LogLevel level, HttpResponseMessage response, string tag)
    {
        if (response is null || !logger.IsEnabled(level))
            return;
        var body = response.Content is null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        logger.Log(level, eventId, "{0} Response: {1} {2}\n{3}{4}", tag, (int)response.StatusCode, response.ReasonPhrase, response.Headers, body);
    }
}

/// <summary>
/// Asks for the given media type on every request.
/// </summary>
public class EnsureAcceptHeaderHttpHandler : DelegatingHandler
{
    private readonly MediaTypeWithQualityHeaderValue _mediaType;

    public EnsureAcceptHeaderHttpHandler(MediaTypeWithQualityHeaderValue mediaType) => _mediaType = mediaType;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request that already carries an equal value is left alone, so a resent request gets no
        // second entry.
        if (!request.Headers.Accept.Contains(_mediaType))
            request.AddAccept(_mediaType);
        return base.SendAsync(request, cancellationToken);
    }
}

/// <summary>
/// Sends the backend's API version with every request.
/// </summary>
public class VersionedHttpHandler : DelegatingHandler
{
    private readonly string _version;

    public VersionedHttpHandler(string version) => _version = version;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Only a request with no header of this name gets the version.
        if (!request.Headers.Contains(MagicStrings.ApiVersion))
            request.AddApiVersionProperty(_version);
        return base.SendAsync(request, cancellationToken);
    }
}
