/*
 * Code-behind for a compiled XAML content view that exposes its binding context as the main view
 * model.
 */
namespace SolbeZo.View;

using SolbeZo.Abstractions;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MultiRoutingDestView : ContentView {
    public MultiRoutingDestView() {
        this.InitializeComponent();
    }

    /// <summary>
    /// Null when the binding context is unset or isn't an IMainViewModel.
    /// </summary>
    public IMainViewModel ViewModel => this.BindingContext as IMainViewModel;
}
