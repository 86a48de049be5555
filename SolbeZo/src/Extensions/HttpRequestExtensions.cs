/*
 * Copies HTTP requests, optionally masking chosen header values, and attaches headers to outgoing
 * requests. Both request copies follow one path. The body goes through CloneAsync(HttpContent),
 * which reads it fully into memory. Then properties and request headers are copied entry by entry.
 * Each copy owns new content objects, while its property values are the same objects as in the
 * source.
 */
using System.Net.Http.Headers;

namespace SolbeZo.Extensions
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// Returns null for a null request. Otherwise it returns a copy in which each request
        /// header whose name appears in skipHeader keeps its name but carries the single value
        /// "&lt;redacted&gt;". Names are matched with exact, case-sensitive string equality.
        /// </summary>
        public static async Task<HttpRequestMessage?> CloneSanitizedAsync(
            this HttpRequestMessage request,
            params string[] skipHeader
        )
        {
            if (request == null)
            {
                return null;
            }
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = await request.Content.CloneAsync(),
                Version = request.Version,
            };
            foreach (var prop in request.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (var header in request.Headers)
            {
                // TryAddWithoutValidation skips format checks, so values already held by the
                // source copy over as they are.
                clone.Headers.TryAddWithoutValidation(
                    header.Key,
                    skipHeader.Contains(header.Key) ? new[] { "<redacted>" } : header.Value
                );
            }

            return clone;
        }

        public static async Task<HttpRequestMessage?> CloneAsync(this HttpRequestMessage request)
        {
            var clone = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Content = await request.Content.CloneAsync(),
                Version = request.Version,
            };
            foreach (var prop in request.Properties)
            {
                clone.Properties.Add(prop);
            }

            foreach (var header in request.Headers)
            {
                clone.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            return clone;
        }

        /// <summary>
        /// Null content gives null, so a request with no body clones to one with no body.
        /// </summary>
        public static async Task<HttpContent?> CloneAsync(this HttpContent content)
        {
            if (content == null)
                return null;

            var ms = new MemoryStream();
            await content.CopyToAsync(ms);
            // Rewinds the buffer after the copy; otherwise the StreamContent would start reading
            // at the end and send an empty body.
            ms.Position = 0;

            var clone = new StreamContent(ms);
            // Content headers such as Content-Type are carried over with the validating Add,
            // unlike the request headers above.
            foreach (var header in content.Headers)
                clone.Headers.Add(header.Key, header.Value);

            return clone;
        }

        public static void AddApiVersionProperty(this HttpRequestMessage msg, Version ver) =>
            msg.AddApiVersionProperty(ver.ToString());

        /// <summary>
        /// Sets a request header named by MagicStrings.ApiVersion, not an entry in Properties; the
        /// Version overload passes new Version(2, 1) as "2.1".
        /// </summary>
        public static void AddApiVersionProperty(this HttpRequestMessage msg, String ver) =>
            msg.AddHeader(MagicStrings.ApiVersion, ver);

        /// <summary>
        /// Headers.Add validates the value and throws on one it cannot parse.
        /// </summary>
        public static void AddHeader(this HttpRequestMessage msg, String header, String val) =>
            msg.Headers.Add(header, val);

        public static void AddAccept(
            this HttpRequestMessage msg,
            MediaTypeWithQualityHeaderValue v
        ) => msg.Headers.Accept.Add(v);
    }
}
