/*
 * Code-behind for a MAUI page defined wholly in its XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace SolbeZo.View.AST.Settings;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class NodeSettingsPopup : ContentPage
{
    public NodeSettingsPopup()
    {
        // Builds the page's controls from its compiled XAML.
        InitializeComponent();
    }
}
