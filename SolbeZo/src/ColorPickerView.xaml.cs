/*
 * Page code-behind that loads its XAML-defined layout.
 */
using SolbeZo.ViewModel;

namespace SolbeZo;

public partial class ColorPickerView : ContentPage
{
    public ColorPickerView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Yields null when BindingContext is unset or of another type.
    /// </summary>
    public ColorPickerViewModel ViewModel => BindingContext as ColorPickerViewModel;
}
