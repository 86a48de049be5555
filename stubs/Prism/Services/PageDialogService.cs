// Stand-in for Prism.Services' IPageDialogService (Prism.Maui): there is no screen, so an alert is
// written to the log (title, message, buttons) and answered from a reply a caller can set.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Prism.Services;

public interface IPageDialogService
{
    Task DisplayAlertAsync(string title, string message, string cancelButton);
    Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);
}

public sealed class PageDialogService : IPageDialogService
{
    private readonly ILogger _logger;

    public PageDialogService(ILogger<PageDialogService>? logger = null)
    {
        _logger = logger ?? NullLogger<PageDialogService>.Instance;
    }

    /// <summary>
    /// The answer to an alert with an accept button (title, message, accept, cancel): true picks the
    /// accept button. Unset, every such alert is cancelled (false).
    /// </summary>
    public static Func<string, string, string, string, bool>? Reply { get; set; }

    /// <summary>Raised for every alert shown: title, message and its buttons.</summary>
    public static event Action<string, string, string[]>? AlertShown;

    public Task DisplayAlertAsync(string title, string message, string cancelButton)
    {
        _logger.LogInformation("Alert \"{Title}\": {Message} [{Cancel}]", title, message, cancelButton);
        AlertShown?.Invoke(title, message, new[] { cancelButton });
        return Task.CompletedTask;
    }

    public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
    {
        var accepted = Reply?.Invoke(title, message, acceptButton, cancelButton) ?? false;
        _logger.LogInformation("Alert \"{Title}\": {Message} [{Accept}] [{Cancel}] -> {Answer}", title, message, acceptButton, cancelButton, accepted ? acceptButton : cancelButton);
        AlertShown?.Invoke(title, message, new[] { acceptButton, cancelButton });
        return Task.FromResult(accepted);
    }
}
