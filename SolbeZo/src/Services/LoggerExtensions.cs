using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace SolbeZo.Services;

/// <summary>
/// Trace-level logging shorthands: the most detailed messages and method entry and exit.
/// </summary>
public static class LoggerExtensions
{
    public static void LogVerbose(this ILogger logger, string message, params object[] args) =>
        logger.LogTrace(EventIds.Trace, message, args);

    public static void LogEnterMethod(this ILogger logger, [CallerMemberName] string method = "") =>
        logger.LogTrace(EventIds.Trace, "Entering {0}", method);

    public static void LogFinishedMethod(this ILogger logger, [CallerMemberName] string method = "") =>
        logger.LogTrace(EventIds.Trace, "Finished {0}", method);
}
