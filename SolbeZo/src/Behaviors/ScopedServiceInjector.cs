using Microsoft.Maui.Dispatching;
using Prism.Navigation;
using Prism.Services;
using SolbeZo.ViewModel;

namespace SolbeZo.Behaviors;

/// <summary>
/// Page behaviour that hands the page's own navigation, dialog and dispatcher services to its view
/// model: when it is attached, before the page appears, and whenever the page's binding context
/// changes (device view models are made elsewhere and set on the page later).
/// </summary>
internal class ScopedServiceInjector : Behavior<Page>
{
    private readonly Lazy<INavigationService> _navigation;
    private readonly Lazy<IPageDialogService> _dialog;
    private readonly Lazy<IDispatcherProvider> _dispatcherProvider;

    public ScopedServiceInjector(Lazy<INavigationService> navigation, Lazy<IPageDialogService> dialog, Lazy<IDispatcherProvider> dispatcherProvider)
    {
        _navigation = navigation;
        _dialog = dialog;
        _dispatcherProvider = dispatcherProvider;
    }

    protected override void OnAttachedTo(Page page)
    {
        base.OnAttachedTo(page);
        page.BindingContextChanged += OnBindingContextChanged;
        Inject(page.BindingContext);
    }

    protected override void OnDetachingFrom(Page page)
    {
        page.BindingContextChanged -= OnBindingContextChanged;
        base.OnDetachingFrom(page);
    }

    private void OnBindingContextChanged(object sender, EventArgs e) => Inject(((Page)sender).BindingContext);

    private void Inject(object bindingContext)
    {
        if (bindingContext is not ViewModelBase viewModel)
            return;
        viewModel.ScopedNavigation = _navigation;
        viewModel.ScopedDialog = _dialog;
        viewModel.ScopedDispatcherProvider = _dispatcherProvider;
    }
}
