/*
 * Copies edits from templated controls into the IConnectorEditorViewModel in each control's
 * binding context; controls with any other binding context are ignored.
 */
using SolbeZo.Abstractions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace SolbeZo.Styles;

[XamlCompilation(XamlCompilationOptions.Compile)]
public sealed partial class Templates : ResourceDictionary
{
    public Templates()
    {
        // Loads the compiled XAML that wires the templates' events to these handlers.
        InitializeComponent();
    }

    private void InputView_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Identical old and new text is ignored, so Name is not rewritten.
        if (e.OldTextValue == e.NewTextValue) return;
        if (sender is not Element element) return;
        if (element.BindingContext is not IConnectorEditorViewModel vm) return;
        vm.Name = e.NewTextValue;
    }

    private void Switch_OnToggled(object? sender, ToggledEventArgs e)
    {
        if (sender is not Element element) return;
        if (element.BindingContext is not IConnectorEditorViewModel vm) return;
        // Enabled is written only when it differs from the switch value.
        if (vm.Enabled == e.Value) return;
        vm.Enabled = e.Value;
    }
}
