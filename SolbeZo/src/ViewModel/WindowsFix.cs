/*
 * Navigates to the full devices route each time its page appears, starting the navigation without
 * awaiting it in OnAppearing.
 */
using SolbeZo.Extensions;

namespace SolbeZo.ViewModel;

class WindowsFix : ViewModelBase
{
    public override void OnAppearing() =>
        ResolveNextPage().FireAndForgetSafeAsync(this);

    internal async Task ResolveNextPage()
    {
        await Navigate(NavRoutes.DevicesFull).ConfigureAwait(false);
    }

    public override string Id => nameof(WindowsFix);
}
