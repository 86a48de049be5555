/*
 * Logs every error and shows the user an alert with the exception message, except for task
 * cancellations. The dialog service is resolved lazily on the first alert, and the alert is not
 * awaited.
 */
using SolbeZo.Abstractions;

using CommunityToolkit.Diagnostics;

using Microsoft.Extensions.Logging;

using Prism.Services;

namespace SolbeZo.Services;
public class DefaultHandler : IErrorHandler
{
    private readonly Lazy<IPageDialogService> _pageDialogService;
    private readonly ILogger _logger;

    public void Debug(string ex)
    {
        _logger.LogDebug("Default handler {0}", ex);
    }
    public void HandleError(Exception ex)
    {
        _logger.LogError(ex, "Default handler");
        if (ex is not TaskCanceledException)
        {
            _pageDialogService.Value.DisplayAlertAsync("Sorry something went wrong and it will be reported", ex.Message, "Dismiss");
        }
    }

    public DefaultHandler(ILogger<DefaultHandler> logger, Lazy<IPageDialogService> pageDialogService)
    {
        _pageDialogService = pageDialogService;
        // A null logger throws ArgumentException at construction.
        _logger = logger ?? ThrowHelper.ThrowArgumentException<ILogger>(nameof(logger));
    }
}
