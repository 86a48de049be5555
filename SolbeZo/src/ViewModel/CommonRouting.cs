#nullable enable

using SolbeZo.Abstractions;
using SolbeZo.Services;
using Prism.Navigation;
using Microsoft.Extensions.Logging;

namespace SolbeZo.ViewModel;

internal sealed class CommonRouting : ICommonRouting
{
	private readonly ILocalAuth _localAuth;
	private readonly ILogger<CommonRouting> _logger;

	public CommonRouting(
		ILocalAuth _localAuth,
		ILogger<CommonRouting> logger)
	{
		this._localAuth = _localAuth;
		this._logger = logger;
	}

    /// <summary>
    /// Authenticated Transition to the DeviceSettings Page
    /// </summary>
    /// <param name="navigationService"></param>
    /// <param name="device"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task OpenSettings(INavigationService navigationService, IMainViewModel device, CancellationToken ct = default)
	{
		var check = await CheckAuth(navigationService, ct);
		if (check)
		{
			await navigationService.NavigateAsync("DeviceSettings",
				("Model", device));
		}
	}

	/// <summary>
	/// Check authentication using <see cref="ILocalAuth"/> if necessary, Show no message if Success
	/// </summary>
	/// <param name="navigationService"></param>
	/// <returns><see langword="true"/> When successfull, else <see langword="false"/></returns>
	public async Task<bool> CheckAuth(INavigationService navigationService, CancellationToken ct = default)
	{
		// With local auth off, every check passes without showing the PIN page.
		if (!_localAuth.Enabled)
		{
			return true;
		}

		var result = new TaskCompletionSource<bool>(ct);
		// Completes only when the page is closed, so callers resume after the modal is gone and
		// not while it is still shown.
		var pageShown = new TaskCompletionSource(ct);
		await navigationService.NavigateAsync("EnterPincode",
			("Name", "Enter pin"),
			("OnClose", new Func<INavigationService, Task>(async (nav) =>
			{
				await nav.GoBackAsync();
				// Set before cancelling, so the wait on pageShown ends even if the user never
				// enters a valid PIN.
				pageShown.SetResult();
				result.TrySetCanceled();
			})),
			("OnEnter", new Func<string, bool>((pin) =>
			{
				var valid = _localAuth.Validate(pin);
				// A wrong PIN returns false and keeps the page open; the result is fixed only by
				// the first valid PIN.
				return valid && result.TrySetResult(valid);
			})),
			("MinPinLength", _localAuth.MinPinLength),
			("CloseOnRemove", true),
			NavParams.UseModalInstance);

		// when canceled or failed, return false

		await pageShown.Task;
		var check = false;
		// Closing the page cancels the result, which ends up as false; other failures are logged
		// and also give false.
		try { check = await result.Task; }
		catch (TaskCanceledException) { }
		catch (Exception ex) { _logger.LogError(ex, "TCS failed"); }

		return check;
	}
}
