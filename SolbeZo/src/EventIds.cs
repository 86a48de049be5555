/*
 * Declares logging event ids: 8000 for tracing, 9000 for failed data sync and 9001 for failed HTTP
 * requests.
 */
using Microsoft.Extensions.Logging;

namespace SolbeZo
{
    internal static class EventIds
    {
        public static EventId Trace = new EventId(8000, nameof(Trace));
        public static EventId HttpRequestFailed = new EventId(9001, nameof(HttpRequestFailed));
        public static EventId DatasyncFailed = new EventId(9000, nameof(DatasyncFailed));
    }
}
